using System.Text.Json;
using iCleaner.Models;

namespace iCleaner.Services;
