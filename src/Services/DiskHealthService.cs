using System.Management;
using iCleaner.Models;
using Microsoft.Win32;

namespace iCleaner.Services;
