using iCleaner.Models;
using Microsoft.Data.Sqlite;

namespace iCleaner.Services;
