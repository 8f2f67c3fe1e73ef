using System.Management;
using System.Windows;
using iCleaner.Models;
using Microsoft.Win32;

namespace iCleaner.Services;
