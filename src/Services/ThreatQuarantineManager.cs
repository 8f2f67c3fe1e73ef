using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using iCleaner.Models;

namespace iCleaner.Services;
