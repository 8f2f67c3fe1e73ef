using System.Collections.Concurrent;
using System.Security.Cryptography;
using iCleaner.Models;

namespace iCleaner.Services;
