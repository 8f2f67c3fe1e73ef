using iCleaner.Models;

namespace iCleaner.Services;
