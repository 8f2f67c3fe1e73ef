using System.Management;
using iCleaner.Models;
using LibreHardwareMonitor.Hardware;

namespace iCleaner.Services;
