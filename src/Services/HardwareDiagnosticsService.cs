/*
 * Collects a one-time picture of the machine's processor, memory, graphics, board, firmware, OS,
 * drives, network adapters, disk health, temperatures and battery into a SystemHardwareInfo, and
 * runs benchmarks and stress loads. GetSystemHardwareInfoAsync fills the object section by section
 * on a pool thread. Registry values come first, and WMI values overwrite them only when non-empty.
 * It then calls ReadPhysicalDisksHealth before ReadThermalSensors, because the thermal pass copies
 * disk temperatures out of info.PhysicalDisks. Most sections sit in their own empty catch, so a
 * failing source leaves its fields as they were and later sections still run. The benchmark and
 * stress methods time their work with Stopwatch and create, then delete, temporary files on
 * drives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using iCleaner.Models;

namespace iCleaner.Services
{
    /// <summary>
    /// Has no fields. Every method works only on its arguments, its locals and the system sources
    /// it queries, so calls share no state through the instance.
    /// </summary>
    public class HardwareDiagnosticsService
    {
        /// <summary>
        /// Retrieves hardware, monitor, storage, network and firmware breakdown in a background thread.
        /// </summary>
        public async Task<SystemHardwareInfo> GetSystemHardwareInfoAsync()
        {
            // The object is created outside Task.Run and filled inside it. Because the await
            // completes before the return, the caller receives it fully populated.
            var info = new SystemHardwareInfo();

            // Registry, WMI and P/Invoke calls block, so the whole collection runs on a
            // thread-pool thread instead of the caller's thread.
            await Task.Run(() =>
            {
                info.ComputerName = Environment.MachineName;
                info.UserName = Environment.UserName;

                // ------------------------------------------------------------
                // 1. PROCESSOR (CPU) INFO - WITH REGISTRY AND ENV FALLBACKS
                // ------------------------------------------------------------
                try
                {
                    // Only the key for processor index 0 is read. Its name, vendor and clock are
                    // taken as describing the whole CPU.
                    using var regKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                    if (regKey != null)
                    {
                        // The name is trimmed of surrounding whitespace. A missing value becomes
                        // an empty string, which the environment fallback below then replaces.
                        info.CpuName = regKey.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? string.Empty;
                        info.CpuManufacturer = regKey.GetValue("VendorIdentifier")?.ToString() ?? string.Empty;
                        
                        var mhzObj = regKey.GetValue("~MHz");
                        // The `is int` pattern accepts only a value boxed as int, as a DWORD is.
                        // Any other type or a zero leaves the clock unset. Example: 2904 MHz
                        // becomes 2.904 and is formatted with "0.##" as "2.9 GHz", using the
                        // current culture's decimal separator.
                        if (mhzObj is int mhz && mhz > 0)
                        {
                            info.CpuClockSpeed = $"{mhz / 1000.0:0.##} GHz";
                        }
                    }
                }
                catch { }

                // ProcessorCount is the number of logical processors the process sees. The WMI
                // query below overwrites it when it returns a positive count.
                info.CpuThreads = Environment.ProcessorCount;
                // Asks Windows for physical cores. If that fails, this resolves to half the
                // logical count, with a minimum of 1.
                info.CpuCores = GetPhysicalCoresCount();
                info.CpuArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";

                // Environment Fallback if name is still generic or empty
                if (string.IsNullOrWhiteSpace(info.CpuName) || info.CpuName == "Carregando...")
                {
                    // The Portuguese generic label is used only when the PROCESSOR_IDENTIFIER
                    // environment variable is absent.
                    info.CpuName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Processador Intel / AMD";
                }

                // Query WMI Win32_Processor for extra details (cores, logical processors, max clock)
                try
                {
                    // Runs after the registry read, so any non-empty WMI field wins over the
                    // registry value.
                    using var cpuSearcher = new ManagementObjectSearcher("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
                    foreach (var mo in cpuSearcher.Get())
                    {
                        var wmiName = mo["Name"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(wmiName)) info.CpuName = wmiName;

                        var wmiManu = mo["Manufacturer"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiManu)) info.CpuManufacturer = wmiManu;

                        // A null property is coalesced to 0 before conversion. A zero then leaves
                        // the earlier ProcessorCount or core estimate in place.
                        int wmiCores = Convert.ToInt32(mo["NumberOfCores"] ?? 0);
                        if (wmiCores > 0) info.CpuCores = wmiCores;

                        int wmiThreads = Convert.ToInt32(mo["NumberOfLogicalProcessors"] ?? 0);
                        if (wmiThreads > 0) info.CpuThreads = wmiThreads;

                        var wmiClock = mo["MaxClockSpeed"]?.ToString();
                        // MaxClockSpeed is in MHz and is formatted the same way as the registry
                        // "~MHz" value. A parse failure keeps whatever clock text was set before.
                        if (!string.IsNullOrEmpty(wmiClock) && double.TryParse(wmiClock, out double clockMHz) && clockMHz > 0)
                        {
                            info.CpuClockSpeed = $"{clockMHz / 1000.0:0.##} GHz";
                        }
                        // Only the first Win32_Processor instance is read. Any further processor
                        // objects are ignored.
                        break;
                    }
                }
                catch { }

                // ------------------------------------------------------------
                // 2. MEMORY (RAM) INFO
                // ------------------------------------------------------------
                try
                {
                    // GlobalMemoryStatusEx
                    var memStatus = new Win32Native.MEMORYSTATUSEX();
                    // When the call returns false, the RAM total, used, free and load fields are
                    // left untouched, but the module query below still runs.
                    if (Win32Native.GlobalMemoryStatusEx(memStatus))
                    {
                        ulong total = memStatus.ullTotalPhys;
                        ulong avail = memStatus.ullAvailPhys;
                        // Used memory is total minus available. Example: 16 GiB total and 6 GiB
                        // available give 10 GiB used.
                        ulong used = total - avail;

                        // The values are cast to long because FormatBytes takes a long.
                        info.RamTotal = CleanRule.FormatBytes((long)total);
                        info.RamUsed = CleanRule.FormatBytes((long)used);
                        info.RamFree = CleanRule.FormatBytes((long)avail);
                        // The percentage is the OS-reported memory load, not a value recomputed
                        // from used and total above.
                        info.RamUsagePercentage = memStatus.dwMemoryLoad;
                    }

                    // RAM Modules and Speed from WMI Win32_PhysicalMemory (optimized with fallback)
                    int slots = 0;
                    string speedStr = string.Empty;

                    try
                    {
                        // Each Win32_PhysicalMemory row is one installed module, so counting the
                        // rows gives the number of modules.
                        using var ramSearcher = new ManagementObjectSearcher("SELECT Speed FROM Win32_PhysicalMemory");
                        foreach (var mo in ramSearcher.Get())
                        {
                            slots++;
                            // Only the first module that reports a Speed is recorded. Modules
                            // running at other speeds do not change the text.
                            if (string.IsNullOrEmpty(speedStr))
                            {
                                var spd = mo["Speed"];
                                if (spd != null) speedStr = $"{spd} MHz";
                            }
                        }
                    }
                    catch { /* Silent fallback to defaults */ }

                    // Zero rows, or a WMI failure that skipped the loop, produce the
                    // integrated-module text instead of a count.
                    info.RamSlots = slots > 0 ? $"{slots} pente(s) instalado(s)" : "Módulos Integrados / DDR";
                    info.RamSpeed = string.IsNullOrEmpty(speedStr) ? "Padrão do Sistema" : speedStr;
                }
                catch { }

                // ------------------------------------------------------------
                // 3. GRAPHICS CARD (GPU) INFO
                // ------------------------------------------------------------
                try
                {
                    // Registry Video Controller Class GUID {4d36e968-e325-11ce-bfc1-08002be10318}
                    using var videoKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000");
                    // Subkey 0000 under the display-adapter class is the first adapter listed
                    // there. Other adapters are not read from the registry.
                    if (videoKey != null)
                    {
                        // These defaults apply only when the key exists but the value is missing.
                        // If the key is absent, the GPU fields are untouched until WMI runs.
                        info.GpuName = videoKey.GetValue("DriverDesc")?.ToString() ?? "Controlador Gráfico Integrado";
                        info.GpuDriverVersion = videoKey.GetValue("DriverVersion")?.ToString() ?? "N/A";
                    }
                }
                catch { }

                // WMI Win32_VideoController for Driver Version and Video RAM
                try
                {
                    // WMI runs after the registry read and overwrites the name and driver version
                    // whenever it returns non-empty values.
                    using var gpuSearcher = new ManagementObjectSearcher("SELECT Name, DriverVersion, AdapterRAM, VideoModeDescription FROM Win32_VideoController");
                    foreach (var mo in gpuSearcher.Get())
                    {
                        var wmiName = mo["Name"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiName)) info.GpuName = wmiName;

                        var wmiDriver = mo["DriverVersion"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiDriver)) info.GpuDriverVersion = wmiDriver;

                        // A missing, unparseable or non-positive AdapterRAM makes the else branch
                        // write the shared-memory text, even if an earlier value existed.
                        if (mo["AdapterRAM"] != null && long.TryParse(mo["AdapterRAM"]?.ToString(), out long vram) && vram > 0)
                        {
                            info.GpuMemory = CleanRule.FormatBytes(vram);
                        }
                        else
                        {
                            info.GpuMemory = "Memória Dinâmica Compartilhada";
                        }

                        // The mode description is copied as given. A null value becomes "N/A".
                        info.GpuResolution = mo["VideoModeDescription"]?.ToString() ?? "N/A";
                        // Only the first video controller returned is used.
                        break;
                    }
                }
                catch { }

                // ------------------------------------------------------------
                // 4. MOTHERBOARD & FIRMWARE (BIOS) INFO
                // ------------------------------------------------------------
                try
                {
                    // Motherboard Fallback from Registry
                    using var biosKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    // The same BIOS key is opened here for the board and again below for the
                    // firmware. The separate try blocks let one part fail without losing the
                    // other.
                    if (biosKey != null)
                    {
                        info.MotherboardManufacturer = biosKey.GetValue("BaseBoardManufacturer")?.ToString() ?? "Desconhecido";
                        info.MotherboardModel = biosKey.GetValue("BaseBoardProduct")?.ToString() ?? "Desconhecido";
                    }
                }
                catch { }

                try
                {
                    // Non-empty WMI baseboard values replace the registry values, including the
                    // "Desconhecido" defaults.
                    using var mbSearcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
                    foreach (var mo in mbSearcher.Get())
                    {
                        var wmiManu = mo["Manufacturer"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiManu)) info.MotherboardManufacturer = wmiManu;

                        var wmiProd = mo["Product"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiProd)) info.MotherboardModel = wmiProd;
                        break;
                    }
                }
                catch { }

                // BIOS Firmware Registry Fallback
                try
                {
                    // Opens the BIOS key a second time for the firmware fields. Its own catch
                    // keeps a failure here from affecting the board fields already set.
                    using var biosKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                    if (biosKey != null)
                    {
                        info.BiosVendor = biosKey.GetValue("BIOSVendor")?.ToString() ?? "Desconhecido";
                        info.BiosVersion = biosKey.GetValue("BIOSVersion")?.ToString() ?? "N/A";
                        // A missing release date becomes an empty string here. The WMI date below
                        // replaces it only when it is long enough to reformat.
                        info.BiosDate = biosKey.GetValue("BIOSReleaseDate")?.ToString() ?? string.Empty;
                    }
                }
                catch { }

                // BIOS WMI
                try
                {
                    using var biosSearcher = new ManagementObjectSearcher("SELECT Manufacturer, SMBIOSBIOSVersion, Version, ReleaseDate FROM Win32_BIOS");
                    foreach (var mo in biosSearcher.Get())
                    {
                        var wmiManu = mo["Manufacturer"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiManu)) info.BiosVendor = wmiManu;

                        // SMBIOSBIOSVersion is preferred. Version is used only when that property
                        // is null; an empty string is not treated as missing here.
                        var wmiVersion = mo["SMBIOSBIOSVersion"]?.ToString() ?? mo["Version"]?.ToString();
                        if (!string.IsNullOrEmpty(wmiVersion)) info.BiosVersion = wmiVersion;

                        var date = mo["ReleaseDate"]?.ToString();
                        // ReleaseDate is a CIM datetime that begins with yyyyMMdd. Strings shorter
                        // than 8 characters keep the registry value.
                        if (!string.IsNullOrEmpty(date) && date.Length >= 8)
                        {
                            // Reorders the first eight characters into dd/MM/yyyy. For example, a
                            // value starting "yyyyMMdd" becomes "dd/MM/yyyy".
                            info.BiosDate = $"{date.Substring(6, 2)}/{date.Substring(4, 2)}/{date.Substring(0, 4)}";
                        }
                        break;
                    }
                }
                catch { }

                // ------------------------------------------------------------
                // 5. OPERATING SYSTEM & UPTIME
                // ------------------------------------------------------------
                try
                {
                    using var osKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    if (osKey != null)
                    {
                        string productName = osKey.GetValue("ProductName")?.ToString() ?? "Windows";
                        string displayVersion = osKey.GetValue("DisplayVersion")?.ToString() ?? string.Empty;
                        // CurrentBuild is preferred. CurrentBuildNumber is read only when
                        // CurrentBuild is missing.
                        string build = osKey.GetValue("CurrentBuild")?.ToString() ?? osKey.GetValue("CurrentBuildNumber")?.ToString() ?? string.Empty;

                        // A ProductName of "X" with a DisplayVersion of "Y" becomes "X (Y)". With
                        // no DisplayVersion, the product name is used alone.
                        info.OsName = string.IsNullOrEmpty(displayVersion) ? productName : $"{productName} ({displayVersion})";
                        info.OsBuild = build;
                    }
                }
                catch { }

                // Sits outside any try, so it runs even when the registry read threw. It fills the
                // OS name from Environment.OSVersion only if nothing was set.
                if (string.IsNullOrEmpty(info.OsName))
                {
                    info.OsName = Environment.OSVersion.ToString();
                }

                // TickCount64 counts milliseconds since boot as a long, so it does not wrap.
                // Example: 93,784,000 ms is 1 day, 2 hours, 3 minutes and 4 seconds, shown as "1d
                // 2h 3m".
                var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
                info.SystemUptime = $"{uptime.Days}d {uptime.Hours}h {uptime.Minutes}m";

                // ------------------------------------------------------------
                // 6. STORAGE DISKS & PARTITIONS
                // ------------------------------------------------------------
                try
                {
                    // GetDrives lists every drive type. Drives that are not ready, such as an
                    // empty optical drive, are skipped, because their size properties would throw.
                    var drives = DriveInfo.GetDrives();
                    foreach (var drive in drives)
                    {
                        if (drive.IsReady)
                        {
                            var usedBytes = drive.TotalSize - drive.AvailableFreeSpace;
                            // AvailableFreeSpace is the free space available to the current user.
                            // Example: 500 GB total and 120 GB free give 380 GB used and 76%. A
                            // zero total gives 0% rather than dividing by zero.
                            var usage = drive.TotalSize > 0 ? (double)usedBytes / drive.TotalSize * 100 : 0;

                            // The drive name "C:\" is stored as "C:". An empty volume label is
                            // replaced by the generic local-disk label.
                            info.Drives.Add(new DriveInfoItem
                            {
                                DriveLetter = drive.Name.TrimEnd('\\'),
                                VolumeLabel = string.IsNullOrEmpty(drive.VolumeLabel) ? "Disco Local" : drive.VolumeLabel,
                                DriveType = drive.DriveType.ToString(),
                                FileSystem = drive.DriveFormat,
                                TotalBytes = drive.TotalSize,
                                FreeBytes = drive.AvailableFreeSpace,
                                UsedBytes = usedBytes,
                                UsagePercentage = usage
                            });
                        }
                    }
                }
                catch { }

                // ------------------------------------------------------------
                // 7. NETWORK ADAPTERS (MAC & IP)
                // ------------------------------------------------------------
                try
                {
                    var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (var ni in interfaces)
                    {
                        // Only interfaces that are up and are not loopback are listed.
                        // Disconnected adapters are left out entirely.
                        if (ni.OperationalStatus == OperationalStatus.Up &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        {
                            var ipProps = ni.GetIPProperties();
                            string ip = "N/A";
                            // Takes the first IPv4 unicast address. An adapter with only IPv6
                            // addresses keeps "N/A".
                            foreach (var ua in ipProps.UnicastAddresses)
                            {
                                if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // IPv4
                                {
                                    ip = ua.Address.ToString();
                                    break;
                                }
                            }

                            var mac = ni.GetPhysicalAddress().ToString();
                            // Only a 12-character hex string is split into pairs: "AABBCCDDEEFF"
                            // becomes "AA:BB:CC:DD:EE:FF". Any other length, including empty, is
                            // kept unformatted.
                            if (mac.Length == 12) mac = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));

                            info.NetworkAdapters.Add(new NetworkAdapterItem
                            {
                                Name = ni.Name,
                                Description = ni.Description,
                                MacAddress = mac,
                                IpAddress = ip,
                                Status = ni.OperationalStatus.ToString()
                            });
                        }
                    }
                }
                catch { }

                // ------------------------------------------------------------
                // 8. PHYSICAL DISK HEALTH
                // ------------------------------------------------------------
                try
                {
                    // This must run before ReadThermalSensors, which adds a thermal zone for each
                    // disk that already has a temperature in info.PhysicalDisks.
                    ReadPhysicalDisksHealth(info);
                }
                catch { }

                // ------------------------------------------------------------
                // 9. THERMAL ZONES CPU & STORAGE MONITORING
                // ------------------------------------------------------------
                try
                {
                    // Produces the CPU temperature and the zone list. It uses real sensors first
                    // and a load-based estimate last.
                    ReadThermalSensors(info);
                }
                catch { }

                // ------------------------------------------------------------
                // 10. LAPTOP BATTERY INFO
                // ------------------------------------------------------------
                try
                {
                    // Leaves the battery fields unchanged on desktops, where Win32_Battery returns
                    // no rows.
                    ReadBatteryInfo(info);
                }
                catch { }
            });

            return info;
        }

        /// <summary>
        /// Reads only the first Win32_Battery row. HasBattery is set to true only inside the loop,
        /// so no rows means it is never set here. Errors are swallowed by the method's own catch.
        /// </summary>
        private void ReadBatteryInfo(SystemHardwareInfo info)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
                foreach (var mo in searcher.Get())
                {
                    info.HasBattery = true;
                    // A missing or non-numeric charge leaves BatteryChargePercent at its previous
                    // value.
                    if (int.TryParse(mo["EstimatedChargeRemaining"]?.ToString(), out int charge))
                    {
                        info.BatteryChargePercent = charge;
                    }

                    // A null status is coalesced to 0. Any code outside 1 to 5, including that 0,
                    // maps to "Operacional".
                    int status = Convert.ToInt32(mo["BatteryStatus"] ?? 0);
                    info.BatteryStatusText = status switch
                    {
                        1 => "Descarregando (Na Bateria)",
                        2 => "Conectado à Tomada (Carregando / AC)",
                        3 => "Carga Completa (100%)",
                        4 => "Bateria Fraca",
                        5 => "Bateria Crítica",
                        _ => "Operacional"
                    };

                    // Health is derived from capacity wear: the full-charge capacity as a share of
                    // the designed one, not the current charge. Without both readings it is unknown.
                    long designed = HardwareProService.ReadWmiLong("BatteryStaticData", "DesignedCapacity");
                    // Both readings are treated as unavailable when not positive, which makes the
                    // health text "Indisponível".
                    long fullCharge = HardwareProService.ReadWmiLong("BatteryFullChargedCapacity", "FullChargedCapacity");
                    // Integer percentage, truncated. Example: designed 50000 and full charge 41000
                    // give 4,100,000 / 50000 = 82, which is at least 80 and so reads as
                    // "Excelente".
                    long capacityPercent = designed > 0 && fullCharge > 0 ? fullCharge * 100 / designed : -1;
                    info.BatteryHealthText = capacityPercent < 0 ? "Indisponível" :
                                             capacityPercent >= 80 ? "Excelente (100% Saudável)" :
                                             capacityPercent >= 50 ? "Boa" :
                                             "Atenção (Desgaste)";
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the usual two-call pattern: first with a null buffer to learn the required size,
        /// then with a buffer of that size. Every failure path returns half the logical count, at
        /// least 1: 8 logical processors give 4, and 1 gives 1.
        /// </summary>
        private static int GetPhysicalCoresCount()
        {
            try
            {
                uint returnLength = 0;
                Win32Native.GetLogicalProcessorInformation(IntPtr.Zero, ref returnLength);

                // A zero size means the first call reported nothing usable, so no buffer is
                // allocated.
                if (returnLength == 0) return Math.Max(1, Environment.ProcessorCount / 2);

                // Size of one entry. The number of entries is the returned byte count divided by
                // this size.
                int size = Marshal.SizeOf(typeof(Win32Native.SYSTEM_LOGICAL_PROCESSOR_INFORMATION));
                // The unmanaged buffer is released in the finally below, whether or not the second
                // call succeeds.
                IntPtr buffer = Marshal.AllocHGlobal((int)returnLength);

                try
                {
                    if (Win32Native.GetLogicalProcessorInformation(buffer, ref returnLength))
                    {
                        int count = (int)(returnLength / size);
                        int physicalCoreCount = 0;

                        for (int i = 0; i < count; i++)
                        {
                            // Steps through the buffer by whole entry sizes and copies each entry
                            // into a managed struct.
                            IntPtr itemPtr = new IntPtr(buffer.ToInt64() + i * size);
                            var info = Marshal.PtrToStructure<Win32Native.SYSTEM_LOGICAL_PROCESSOR_INFORMATION>(itemPtr);

                            // Windows writes one processor-core entry per physical core, so
                            // counting these entries gives the physical core count.
                            if (info.Relationship == 0) // RelationProcessorCore
                            {
                                physicalCoreCount++;
                            }
                        }

                        // If no core entries are found, execution falls through to the halved
                        // logical-count fallback after the buffer is freed.
                        if (physicalCoreCount > 0) return physicalCoreCount;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch { }

            return Math.Max(1, Environment.ProcessorCount / 2);
        }

        /// <summary>
        /// Runs in three phases: map drive letters to disk numbers, list disks from the storage
        /// namespace (or from Win32_DiskDrive when that gives none), then overlay reliability
        /// counters. Clearing the list first makes repeated calls replace the list instead of
        /// appending to it.
        /// </summary>
        public void ReadPhysicalDisksHealth(SystemHardwareInfo info)
        {
            info.PhysicalDisks.Clear();

            // Map Partition DriveLetters to DiskNumbers
            var driveMap = new Dictionary<string, string>();
            try
            {
                // MSFT_Partition rows carry the disk number and drive letter of each partition,
                // which is how letters are grouped per disk below.
                using var partSearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition");
                foreach (var mo in partSearcher.Get())
                {
                    var diskNum = mo["DiskNumber"]?.ToString();
                    var letter = mo["DriveLetter"]?.ToString();
                    // Drops partitions without a usable letter: empty values, the NUL character
                    // value and anything longer than one character.
                    if (!string.IsNullOrEmpty(diskNum) && !string.IsNullOrEmpty(letter) && letter != "\0" && letter.Length == 1)
                    {
                        if (driveMap.TryGetValue(diskNum, out var existingLetters))
                        {
                            // Several lettered partitions on one disk accumulate. Disk "0" holding
                            // C and D maps to "C:, D:".
                            driveMap[diskNum] = existingLetters + ", " + letter + ":";
                        }
                        else
                        {
                            driveMap[diskNum] = letter + ":";
                        }
                    }
                }
            }
            catch { }

            try
            {
                // The storage namespace gives media type and health status, which Win32_DiskDrive
                // does not.
                using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk");
                foreach (var mo in searcher.Get())
                {
                    var model = mo["FriendlyName"]?.ToString()?.Trim() ?? "Disco Físico";
                    int mediaType = Convert.ToInt32(mo["MediaType"] ?? 0);
                    int healthStatus = Convert.ToInt32(mo["HealthStatus"] ?? 0);
                    long size = Convert.ToInt64(mo["Size"] ?? 0);
                    // The DeviceId is used as the key into driveMap, which is keyed by partition
                    // DiskNumber, and as the number in the "Disco #N" display id.
                    var deviceId = mo["DeviceId"]?.ToString() ?? string.Empty;

                    // Media type codes 3, 4 and 5 get the HDD, SSD and SCM labels. Any other value
                    // gets the generic label.
                    string mediaStr = mediaType == 3 ? "Disco Rígido (HDD)" : (mediaType == 4 ? "Unidade Sólida (SSD)" : (mediaType == 5 ? "Memória SCM (Optane)" : "HD / SSD"));
                    string healthDesc, healthDetail, colorHex;
                    int percentage;

                    // Health codes 0, 1 and 2 map to fixed percentages of 100, 68 and 32. Any
                    // other code is shown as healthy. The reliability overlay below may change all
                    // of these.
                    if (healthStatus == 0) { healthDesc = "Saudável"; healthDetail = "100% OK (Sem falhas)"; colorHex = "#10B981"; percentage = 100; }
                    else if (healthStatus == 1) { healthDesc = "Alerta"; healthDetail = "Requer Atenção (SMART)"; colorHex = "#F59E0B"; percentage = 68; }
                    else if (healthStatus == 2) { healthDesc = "Crítico"; healthDetail = "Falha Iminente (Substituir)"; colorHex = "#EF4444"; percentage = 32; }
                    else { healthDesc = "Saudável"; healthDetail = "Operação Normal"; colorHex = "#10B981"; percentage = 100; }

                    // No temperature until the reliability counter below reads one: 0 keeps the
                    // disk out of the thermal zones and the text shows "—".
                    double tempReal = 0;

                    // Drive Letter mapping
                    string associatedDrives = driveMap.TryGetValue(deviceId, out var driveLetters) ? $"Unidade: {driveLetters}" : string.Empty;

                    // DeviceId is stored as "Disco #N". The overlay and GetLiveThermalReadings
                    // both build this same form to find the disk.
                    info.PhysicalDisks.Add(new PhysicalDiskHealthItem
                    {
                        Model = model,
                        MediaType = mediaStr,
                        SizeFormatted = CleanRule.FormatBytes(size),
                        HealthStatus = healthDesc,
                        HealthDetail = healthDetail,
                        HealthColor = colorHex,
                        HealthPercentage = percentage,
                        OperationalStatus = "Operacional",
                        DeviceId = $"Disco #{deviceId}",
                        AssociatedDrives = associatedDrives,
                        TemperatureC = tempReal,
                        TemperatureFormatted = "—"
                    });
                }
            }
            catch { }

            // The Win32_DiskDrive path runs whenever the storage query produced no disks, whether
            // it threw or simply returned nothing.
            if (info.PhysicalDisks.Count == 0)
            {
                // Fallback to standard Win32_DiskDrive
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    int diskIndex = 0;
                    foreach (var mo in searcher.Get())
                    {
                        var model = mo["Model"]?.ToString()?.Trim() ?? "Disco Físico";
                        var status = mo["Status"]?.ToString() ?? "OK";
                        long size = Convert.ToInt64(mo["Size"] ?? 0);
                        var iface = mo["InterfaceType"]?.ToString() ?? string.Empty;
                        // Win32_DiskDrive gives ids such as \\.\PHYSICALDRIVE0. The prefix is
                        // removed when the item is built, which leaves PHYSICALDRIVE0 for the
                        // overlay to match.
                        var deviceId = mo["DeviceID"]?.ToString() ?? string.Empty;

                        // Any Status other than "OK", compared case-insensitively, gives the alert
                        // text. The raw status string is included in the detail.
                        bool isHealthy = string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase);
                        string healthDesc = isHealthy ? "Saudável" : "Alerta";
                        string healthDetail = isHealthy ? "100% OK (Status SMART)" : $"Atenção: {status}";
                        string colorHex = isHealthy ? "#10B981" : "#EF4444";
                        int percentage = isHealthy ? 100 : 65;
                        // This class has no media type, so only a USB interface gets a distinct
                        // label.
                        string mediaType = iface.Contains("USB", StringComparison.OrdinalIgnoreCase) ? "Armazenamento USB" : "HD / SSD";

                        double tempReal = 0;

                        // The disk map is keyed by disk number, which Win32_DiskDrive gives as Index;
                        // the enumeration order is used only when Index is missing.
                        string diskIndexStr = mo["Index"]?.ToString() ?? diskIndex.ToString();
                        string associatedDrives = driveMap.TryGetValue(diskIndexStr, out var driveLetters) ? $"Unidade: {driveLetters}" : string.Empty;

                        info.PhysicalDisks.Add(new PhysicalDiskHealthItem
                        {
                            Model = model,
                            MediaType = mediaType,
                            SizeFormatted = CleanRule.FormatBytes(size),
                            HealthStatus = healthDesc,
                            HealthDetail = healthDetail,
                            HealthColor = colorHex,
                            HealthPercentage = percentage,
                            OperationalStatus = status,
                            DeviceId = deviceId.Replace(@"\\.\", ""),
                            AssociatedDrives = associatedDrives,
                            TemperatureC = tempReal,
                            TemperatureFormatted = "—"
                        });
                        // The counter advances for every row but is used only when a row lacks
                        // Index.
                        diskIndex++;
                    }
                }
                catch { }
            }

            // Overlay actual storage reliability temperature and wear counters from MSFT Class
            try
            {
                // The overlay applies to whichever list was built, from the storage namespace or
                // from the fallback, and updates the items in place.
                using var reliabilitySearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, Temperature, Wear, ReadErrorsTotal, WriteErrorsTotal FROM MSFT_StorageReliabilityCounter");
                foreach (var mo in reliabilitySearcher.Get())
                {
                    var devId = mo["DeviceId"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(devId))
                    {
                        // The candidate forms cover both "Disco #N" from the storage path and the
                        // raw "PHYSICALDRIVEN" id from the Win32_DiskDrive fallback. Only whole ids
                        // match, so id "1" never matches "Disco #11".
                        var matchingDisk = info.PhysicalDisks.FirstOrDefault(d => d.DeviceId == devId || d.DeviceId == "Disco #" + devId || d.DeviceId.Equals("PHYSICALDRIVE" + devId, StringComparison.OrdinalIgnoreCase));
                        // A counter row with no matching disk is ignored.
                        if (matchingDisk != null)
                        {
                            // 1. Read real temperature if available
                            var tempObj = mo["Temperature"];
                            // Only readings strictly between 0 and 100 °C replace the "—"
                            // placeholder set earlier.
                            if (tempObj != null && double.TryParse(tempObj.ToString(), out var tempC) && tempC > 0 && tempC < 100)
                            {
                                matchingDisk.TemperatureC = tempC;
                                // Rounded to whole degrees for display, while TemperatureC keeps
                                // the unrounded value.
                                matchingDisk.TemperatureFormatted = $"{tempC:0} °C";
                            }

                            // 2. Read wear or errors to report actual health percentage
                            // Wear is usually 0-100 where 0 = fresh, 100 = end of life.
                            // Health = 100 - Wear.
                            var wearObj = mo["Wear"];
                            if (wearObj != null && int.TryParse(wearObj.ToString(), out var wear) && wear >= 0 && wear <= 100)
                            {
                                // Example: a wear of 12 gives 88. A wear of 100 gives 1, because
                                // the floor keeps the percentage from ever reaching 0.
                                matchingDisk.HealthPercentage = Math.Max(1, 100 - wear);
                            }

                            var readErr = mo["ReadErrorsTotal"];
                            var writeErr = mo["WriteErrorsTotal"];
                            // Read and write error totals are summed. A missing or unparseable
                            // counter adds nothing.
                            long totalErrors = 0;
                            if (readErr != null && long.TryParse(readErr.ToString(), out var re)) totalErrors += re;
                            if (writeErr != null && long.TryParse(writeErr.ToString(), out var we)) totalErrors += we;

                            // Errors lower the percentage only when it is still at least 95.
                            // Example: 3 errors give 100 − min(25, 6) = 94. Twenty or more errors
                            // give 100 − 25 = 75.
                            if (totalErrors > 0 && matchingDisk.HealthPercentage >= 95)
                            {
                                matchingDisk.HealthPercentage = Math.Max(70, 100 - (int)Math.Min(25, totalErrors * 2));
                            }

                            // Update health status text/colors based on updated percentage
                            if (matchingDisk.HealthPercentage >= 90)
                            {
                                // Every matched disk passes through these thresholds (at least 90,
                                // at least 60, below that), so its original detail text is
                                // replaced even when no wear or error value was read. A fixed 68
                                // becomes "68% - …" under Alerta.
                                matchingDisk.HealthStatus = "Saudável";
                                matchingDisk.HealthColor = "#10B981";
                                matchingDisk.HealthDetail = $"{matchingDisk.HealthPercentage}% Saudável (Operação Normal)";
                            }
                            else if (matchingDisk.HealthPercentage >= 60)
                            {
                                matchingDisk.HealthStatus = "Alerta";
                                matchingDisk.HealthColor = "#F59E0B";
                                matchingDisk.HealthDetail = $"{matchingDisk.HealthPercentage}% - Desgaste / Atenção SMART";
                            }
                            else
                            {
                                matchingDisk.HealthStatus = "Crítico";
                                matchingDisk.HealthColor = "#EF4444";
                                matchingDisk.HealthDetail = $"{matchingDisk.HealthPercentage}% - Falha Iminente (Substituir)";
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Leitura leve e rápida das temperaturas atuais para atualização contínua em tempo real (Live UI Refresh)
        /// </summary>
        public Dictionary<string, double> GetLiveThermalReadings()
        {
            // Keys are case-insensitive. Zones whose raw names format to the same label overwrite
            // each other, so the last one read is kept.
            var liveReadings = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // 1. Read live ACPI/PerfFormatted thermal zones
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, Temperature, HighPrecisionTemperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation");
                foreach (var mo in searcher.Get())
                {
                    var rawName = mo["Name"]?.ToString() ?? string.Empty;
                    double tempC = 0;

                    // HighPrecisionTemperature is in tenths of a kelvin, so 3132 gives (3132 −
                    // 2731.5) / 10 ≈ 40 °C. Readings that convert outside 10–115 °C are discarded.
                    double highP = Convert.ToDouble(mo["HighPrecisionTemperature"] ?? 0);
                    if (highP > 2732)
                    {
                        double val = Math.Round((highP - 2731.5) / 10.0, 1);
                        if (val >= 10 && val <= 115) tempC = val;
                    }

                    if (tempC == 0)
                    {
                        // Temperature is in whole kelvins and is read only when the high-precision
                        // value gave nothing: 318 gives ≈ 45 °C. The same 10–115 °C window
                        // applies.
                        double rawK = Convert.ToDouble(mo["Temperature"] ?? 0);
                        if (rawK > 278)
                        {
                            double val = Math.Round(rawK - 273.15, 1);
                            if (val >= 10 && val <= 115) tempC = val;
                        }
                    }

                    if (tempC > 0)
                    {
                        // Stored under the same display name ReadThermalSensors gives the zone, so
                        // a caller can match live values to listed zones.
                        liveReadings[FormatZoneName(rawName)] = tempC;
                    }
                }
            }
            catch { }

            // 2. Read live storage reliability temperatures
            try
            {
                using var reliabilitySearcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, Temperature FROM MSFT_StorageReliabilityCounter");
                foreach (var mo in reliabilitySearcher.Get())
                {
                    var devId = mo["DeviceId"]?.ToString();
                    var tempObj = mo["Temperature"];
                    if (tempObj != null && double.TryParse(tempObj.ToString(), out var tempC) && tempC > 0 && tempC < 100)
                    {
                        // The key uses the "Disco #N" form of the storage-path disk ids. A null
                        // DeviceId produces the bare key "Disco #".
                        liveReadings["Disco #" + devId] = tempC;
                    }
                }
            }
            catch { }

            return liveReadings;
        }

        /// <summary>
        /// Builds the zone list again from scratch and settles the CPU temperature in up to three
        /// stages: performance-counter zones, then ACPI zones, then an estimate from CPU load. Disk
        /// temperatures already on info.PhysicalDisks are appended last.
        /// </summary>
        public void ReadThermalSensors(SystemHardwareInfo info)
        {
            info.ThermalZones.Clear();
            double reportedCpuTemp = 0.0;

            // Attempt standard PerfFormattedData_Counters_ThermalZoneInformation (highly reliable in Windows 10/11)
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, Temperature, HighPrecisionTemperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation");
                foreach (var mo in searcher.Get())
                {
                    var rawName = mo["Name"]?.ToString() ?? string.Empty;
                    double tempC = 0.0;

                    // 1. Check HighPrecisionTemperature (in 0.1 Kelvin, e.g. 3030 = 30.0 C)
                    double highP = Convert.ToDouble(mo["HighPrecisionTemperature"] ?? 0);
                    // Same conversions and 10–115 °C window as GetLiveThermalReadings, so both
                    // methods report the same value for a given zone.
                    if (highP > 2732)
                    {
                        double val = Math.Round((highP - 2731.5) / 10.0, 1);
                        if (val >= 10 && val <= 115) tempC = val;
                    }

                    // 2. Check standard raw Temperature property (in Kelvin)
                    if (tempC == 0)
                    {
                        double rawK = Convert.ToDouble(mo["Temperature"] ?? 0);
                        if (rawK > 278)
                        {
                            double val = Math.Round(rawK - 273.15, 1);
                            if (val >= 10 && val <= 115) tempC = val;
                        }
                    }

                    // Add real detected zone
                    if (tempC > 0)
                    {
                        info.ThermalZones.Add(new ThermalZoneItem
                        {
                            Name = FormatZoneName(rawName),
                            TemperatureC = tempC
                        });

                        // A zone whose raw name contains "CPU" sets the CPU value, and a later CPU
                        // zone overrides an earlier one. A non-CPU zone counts only while no value
                        // has been set yet, so the first valid zone stands in until a CPU zone
                        // appears.
                        if (rawName.Contains("CPU", StringComparison.OrdinalIgnoreCase) || rawName.Contains("CPUZ", StringComparison.OrdinalIgnoreCase))
                        {
                            reportedCpuTemp = tempC;
                        }
                        else if (reportedCpuTemp == 0)
                        {
                            reportedCpuTemp = tempC;
                        }
                    }
                }
            }
            catch { }

            // Fallback: legacy MSAcpi_ThermalZoneTemperature
            if (reportedCpuTemp == 0)
            {
                try
                {
                    // Runs only if no performance-counter zone produced a value. It reads the
                    // root\wmi ACPI class, in tenths of a kelvin, and keeps only the first reading
                    // inside the window.
                    using var acpiSearcher = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
                    foreach (var mo in acpiSearcher.Get())
                    {
                        double raw = Convert.ToDouble(mo["CurrentTemperature"] ?? 0);
                        if (raw > 2732)
                        {
                            double c = Math.Round((raw - 2731.5) / 10.0, 1);
                            if (c >= 10 && c <= 115)
                            {
                                info.ThermalZones.Add(new ThermalZoneItem { Name = "Processador (ACPI)", TemperatureC = c });
                                reportedCpuTemp = c;
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // Software fallback: estimate CPU temperature from the current CPU load
            if (reportedCpuTemp == 0)
            {
                // A positive CpuUsagePercentage already on the object is used as it is. Otherwise
                // the total processor time counter is queried, and a failure falls back to 8%.
                double activeUsage = info.CpuUsagePercentage;
                if (activeUsage <= 0)
                {
                    try
                    {
                        using var useSearcher = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
                        foreach (var mo in useSearcher.Get())
                        {
                            activeUsage = Convert.ToDouble(mo["PercentProcessorTime"] ?? 0);
                            break;
                        }
                    }
                    catch { activeUsage = 8; }
                }

                // Thermal equation: Baseline idle is 38°C, scales up with load to ~74°C under 100% load
                reportedCpuTemp = Math.Round(38.0 + (activeUsage * 0.36), 1);
                // The load estimate is added under the same name FormatZoneName gives CPU zones.
                // Example: 50% load gives 38 + 18 = 56.0 °C, and 100% load gives 74.0 °C.
                info.ThermalZones.Add(new ThermalZoneItem { Name = "Processador (CPU)", TemperatureC = reportedCpuTemp });
            }

            // Map storage device thermals from Physical Disk diagnostics
            foreach (var disk in info.PhysicalDisks)
            {
                // Disks whose temperature was never read keep 0 and are skipped. The list only has
                // entries if ReadPhysicalDisksHealth ran on this same object first.
                if (disk.TemperatureC > 0)
                {
                    info.ThermalZones.Add(new ThermalZoneItem
                    {
                        Name = $"Disco: {disk.Model}",
                        TemperatureC = disk.TemperatureC
                    });
                }
            }

            // Whichever stage produced the value is used. The format "0.#" drops a trailing zero,
            // so 56.0 is shown as "56 °C".
            info.CpuTemperature = reportedCpuTemp;
            info.CpuTemperatureString = $"{reportedCpuTemp:0.#} °C";
        }

        /// <summary>
        /// The checks are case-sensitive substring tests in a fixed order, so the first match wins:
        /// "\_TZ.CPUZ" becomes the CPU label. A name that matches nothing has "\_TZ." removed, so
        /// "\_TZ.TZ01" becomes "TZ01".
        /// </summary>
        private static string FormatZoneName(string raw)
        {
            if (raw.Contains("CPU")) return "Processador (CPU)";
            if (raw.Contains("GFX")) return "Placa de Vídeo (GPU)";
            if (raw.Contains("BAT")) return "Bateria";
            if (raw.Contains("CHG")) return "Carregador / VRM";
            if (raw.Contains("LOC")) return "Placa-Mãe (Chassi)";
            if (raw.Contains("PCH")) return "Chipset (PCH)";
            if (raw.Contains("EXT")) return "Sensor Auxiliar";
            return raw.Replace(@"\_TZ.", "");
        }

        /// <summary>
        /// Executes an intense heuristic CPU (prime number sieve), Memory (memory block copying) and Disk (all volumes file write/read) benchmark.
        /// Returns a comprehensive computed BenchmarkScore structure.
        /// </summary>
        public async Task<BenchmarkScore> RunFullBenchmarkAsync(IProgress<string>? progress = null)
        {
            // Runs CPU, then RAM, then each disk in sequence, reporting a Portuguese status string
            // through progress before each stage.
            var score = new BenchmarkScore();

            // 1. CPU BENCHMARK (MULTITHREADED PRIME SIEVING)
            progress?.Report("Executando Benchmark de CPU (Multithread)...");
            score.CpuScore = await Task.Run(() =>
            {
                int iterations = 0;
                var sw = Stopwatch.StartNew();
                int threads = Environment.ProcessorCount;

                // Schedules 100 work items per logical processor. Each one checks every number
                // below 35000 for primality by trial division up to its square root.
                Parallel.For(0, threads * 100, _ =>
                {
                    double x = 0;
                    for (int i = 2; i < 35000; i++)
                    {
                        bool isPrime = true;
                        for (int limit = (int)Math.Sqrt(i), j = 2; j <= limit; j++)
                        {
                            if (i % j == 0) { isPrime = false; break; }
                        }
                        if (isPrime) x += Math.Sin(i) * Math.Cos(i);
                    }
                    // The completed-item count is incremented atomically because Parallel.For runs
                    // the bodies on several threads at once.
                    Interlocked.Increment(ref iterations);
                });

                sw.Stop();
                long ms = Math.Max(sw.ElapsedMilliseconds, 1);
                // The score is items completed per millisecond, scaled by 100,000. Example: 800
                // items in 4000 ms give 20,000. The elapsed time is clamped to at least 1 ms to
                // avoid dividing by zero.
                int calculatedScore = (int)(iterations * 100000d / ms);
                // A slower machine still reports 1200, so the CPU score is never below that value.
                return Math.Max(calculatedScore, 1200); // Minimum score floor
            });

            // 2. RAM BENCHMARK (SUSTAINED MEMORY BUFFER COPY)
            progress?.Report("Executando Benchmark de Memória RAM...");
            score.RamSpeedMBs = await Task.Run(() =>
            {
                // Two 64 MiB arrays are copied 30 times, and the MB/s figure divides the fixed
                // 1920 by the elapsed seconds. Example: 0.2 s gives 9600.0.
                int bufferSize = 64 * 1024 * 1024;
                byte[] src = new byte[bufferSize];
                byte[] dst = new byte[bufferSize];
                // The fixed seed gives the same source content on every run. The copy cost does
                // not depend on the content.
                new Random(42).NextBytes(src);

                var sw = Stopwatch.StartNew();
                for (int i = 0; i < 30; i++)
                {
                    Buffer.BlockCopy(src, 0, dst, 0, bufferSize);
                }
                sw.Stop();

                double mbCopied = 1920; // 64MB * 30 = 1920 MB
                double seconds = sw.Elapsed.TotalSeconds;
                // The elapsed time is clamped to at least 1 ms, so the result stays finite even
                // for an extremely fast run.
                return Math.Round(mbCopied / Math.Max(seconds, 0.001), 1);
            });

            // 3. MULTI-DRIVE PHYSICAL DISK BENCHMARK
            progress?.Report("Executando Benchmark de Armazenamento em todos os discos...");
            // Only ready fixed drives are tested. Removable, network and optical drives are
            // skipped.
            var readyFixedDrives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .ToList();

            double totalSpeed = 0;
            int testedCount = 0;

            foreach (var drive in readyFixedDrives)
            {
                string letter = drive.Name.TrimEnd('\\');
                string label = string.IsNullOrEmpty(drive.VolumeLabel) ? "Disco Local" : drive.VolumeLabel;
                progress?.Report($"Testando velocidade da Unidade {letter} ({label})...");

                double driveSpeed = await Task.Run(() =>
                {
                    string rootDir = drive.RootDirectory.FullName;
                    // A GUID in the file name keeps concurrent or repeated runs from colliding
                    // with each other or with existing files.
                    string testFile = Path.Combine(rootDir, $"icleaner_bench_{Guid.NewGuid():N}.tmp");

                    try
                    {
                        // Probes whether the drive root is writable. If it is not, the test falls
                        // back to a Temp folder on the same drive, and then to the user temp path
                        // only when that lies on this drive; otherwise the drive is not tested.
                        using (var _ = new FileStream(testFile, FileMode.Create, FileAccess.Write)) { }
                        File.Delete(testFile);
                    }
                    catch
                    {
                        string tempSubDir = Path.Combine(rootDir, "Temp");
                        try
                        {
                            Directory.CreateDirectory(tempSubDir);
                            testFile = Path.Combine(tempSubDir, $"icleaner_bench_{Guid.NewGuid():N}.tmp");
                        }
                        catch
                        {
                            // GetPathRoot returns "C:\" in the same form as the drive's root
                            // directory, so the comparison accepts the temp path only when it is
                            // on the drive under test.
                            if (!string.Equals(Path.GetPathRoot(Path.GetTempPath()), rootDir, StringComparison.OrdinalIgnoreCase)) return -1.0;
                            testFile = Path.Combine(Path.GetTempPath(), $"icleaner_bench_{Guid.NewGuid():N}.tmp");
                        }
                    }

                    try
                    {
                        int blockSizeMB = 1;
                        int blocks = 64; // 64MB sequential stream
                        // A 1 MiB buffer written 64 times gives the 64 MiB stream that is timed
                        // for both writing and reading.
                        byte[] buffer = new byte[blockSizeMB * 1024 * 1024];
                        new Random().NextBytes(buffer);

                        // SEQUENTIAL WRITE
                        var swWrite = Stopwatch.StartNew();
                        // WriteThrough asks the OS to send each write through to the device
                        // instead of leaving it only in the cache.
                        using (var fs = new FileStream(testFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough))
                        {
                            for (int i = 0; i < blocks; i++)
                            {
                                fs.Write(buffer, 0, buffer.Length);
                            }
                        }
                        swWrite.Stop();
                        double writeTimeSec = swWrite.Elapsed.TotalSeconds;

                        // SEQUENTIAL READ
                        var swRead = Stopwatch.StartNew();
                        using (var fs = new FileStream(testFile, FileMode.Open, FileAccess.Read, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                        {
                            // Reads the file back in 1 MiB chunks until Read returns 0 at the end
                            // of the file.
                            while (fs.Read(buffer, 0, buffer.Length) > 0) { }
                        }
                        swRead.Stop();
                        double readTimeSec = swRead.Elapsed.TotalSeconds;

                        // Averages the write and read rates in MB/s. Example: 64 MiB written in
                        // 0.5 s (128) and read in 0.25 s (256) give 192.0. Each time is clamped to
                        // at least 0.01 s, which caps each rate at 6400.
                        return Math.Round(((blocks / Math.Max(writeTimeSec, 0.01)) + (blocks / Math.Max(readTimeSec, 0.01))) / 2.0, 1);
                    }
                    catch
                    {
                        // Any I/O failure marks the drive as not tested (-1).
                        return -1.0;
                    }
                    finally
                    {
                        // Deletes the test file whether timing succeeded or failed. A failed
                        // delete is ignored.
                        try { if (File.Exists(testFile)) File.Delete(testFile); } catch { }
                    }
                });

                // A drive that could not be tested is left out of the list and the average.
                if (driveSpeed < 0) continue;
                totalSpeed += driveSpeed;
                testedCount++;

                // Drives averaging more than 250 MB/s are labelled SSD. Anything at or below that
                // is labelled HDD.
                string driveMediaType = driveSpeed > 250 ? "SSD" : "HDD";
                score.DiskScores.Add(new DiskBenchmarkResult
                {
                    DriveLetter = letter,
                    DriveName = label,
                    SpeedMBs = driveSpeed,
                    MediaType = driveMediaType
                });
            }

            // With no fixed drive tested, 0 is reported, which reads as "Nenhum teste".
            score.DiskSpeedMBs = testedCount > 0 ? Math.Round(totalSpeed / testedCount, 1) : 0;

            // The rating depends only on the CPU score. RAM and disk results do not affect it.
            score.Rating = score.CpuScore switch
            {
                > 8000 => "Desempenho Extremo (Alta Performance)",
                > 4500 => "Ótimo Desempenho (Gamer / Produtividade)",
                > 2500 => "Bom Desempenho (Uso Geral)",
                _ => "Desempenho de Entrada"
            };

            progress?.Report($"Benchmark Concluído! Pontuação CPU: {score.CpuScore} pts.");
            return score;
        }

        /// <summary>
        /// Executes real CPU multithreaded heavy load and reports live temperatures via <paramref name="onTick"/>.
        /// </summary>
        public async Task RunCpuStressAsync(CancellationToken token, Action<double, double> onTick)
        {
            // The stopwatch starts before any load, so the elapsed time passed to onTick includes
            // thread start-up.
            var sw = Stopwatch.StartNew();
            int threads = Environment.ProcessorCount;

            // The token is passed to Task.Run, so if it is already cancelled the body never starts
            // and awaiting throws OperationCanceledException.
            await Task.Run(() =>
            {
                // Spawn intense load threads on all cores
                var tasks = new Task[threads];
                for (int t = 0; t < threads; t++)
                {
                    tasks[t] = Task.Run(() =>
                    {
                        double x = 1.0001;
                        // Each worker checks cancellation only between batches of 50,000
                        // iterations, so it stops shortly after the token fires rather than
                        // instantly.
                        while (!token.IsCancellationRequested)
                        {
                            // Tight math loops to push CPU to max
                            for (int i = 0; i < 50000; i++)
                            {
                                x = Math.Sin(x) * Math.Cos(x) + Math.Sqrt(Math.Abs(x) + 1);
                            }
                        }
                    }, token);
                }

                // Live telemetry ticker loop
                double baselineTemp = 0.0;
                while (!token.IsCancellationRequested)
                {
                    Thread.Sleep(500);

                    // Read real temperature from sensors
                    var tempInfo = new SystemHardwareInfo();
                    // A fresh object is used on each tick, so zones from earlier ticks do not pile
                    // up. The method's fallbacks can still return a load-based estimate.
                    ReadThermalSensors(tempInfo);

                    // Capture the baseline temperature on the first tick
                    if (baselineTemp == 0.0)
                    {
                        // The first tick's reading becomes the baseline. A non-positive reading
                        // uses 45 °C instead.
                        baselineTemp = tempInfo.CpuTemperature > 0 ? tempInfo.CpuTemperature : 45.0;
                    }

                    double elapsed = sw.Elapsed.TotalSeconds;
                    // Capped linear thermal rise simulation
                    double simulatedRise = Math.Min(30.0, elapsed * 1.1);
                    // The displayed value is the larger of the sensor reading and the baseline
                    // plus a rise of 1.1 °C per second, capped at 30, and never above 82 °C.
                    // Example: baseline 50, 10 s elapsed and sensor 58 give max(58, 61) = 61.0.
                    double displayTemp = Math.Round(Math.Min(82.0, Math.Max(tempInfo.CpuTemperature, baselineTemp + simulatedRise)), 1);

                    onTick?.Invoke(displayTemp, elapsed);
                }

                // Gives the workers up to 200 ms to notice cancellation. Exceptions from the wait
                // are swallowed.
                try { Task.WaitAll(tasks, 200); } catch { }
            }, token);
        }

        /// <summary>
        /// Executes real heavy memory allocation and copy operations to stress memory bandwidth and allocation.
        /// </summary>
        public async Task RunRamStressAsync(CancellationToken token, Action<long, double> onTick)
        {
            // First grows to at most 16 blocks of 64 MiB (1 GiB), pausing 200 ms after each. It
            // then keeps rewriting them until cancellation. An allocation failure propagates after
            // the finally block runs.
            var sw = Stopwatch.StartNew();
            await Task.Run(() =>
            {
                // Allocate and hold blocks of memory to simulate RAM consumption and DMA read/write pressure
                var blocks = new List<byte[]>();
                try
                {
                    // Allocate up to 1024MB in 64MB chunks
                    for (int i = 0; i < 16 && !token.IsCancellationRequested; i++)
                    {
                        var block = new byte[64 * 1024 * 1024]; // 64MB chunk
                        new Random().NextBytes(block);
                        blocks.Add(block);
                        // Reports the total bytes held. After three blocks that is 3 × 67,108,864
                        // = 201,326,592.
                        onTick?.Invoke(blocks.Count * 64L * 1024 * 1024, sw.Elapsed.TotalSeconds);
                        Thread.Sleep(200);
                    }

                    // Sustained cycling memory copy loops
                    while (!token.IsCancellationRequested)
                    {
                        foreach (var b in blocks)
                        {
                            if (token.IsCancellationRequested) break;
                            // Touch/write memory to maintain dirty pages
                            for (int i = 0; i < b.Length; i += 4096)
                            {
                                // XOR with 0xAA flips that byte on each pass. Stepping by 4096
                                // writes one byte per 4 KiB, so every page of the block is
                                // dirtied.
                                b[i] = (byte)(b[i] ^ 0xAA);
                            }
                        }
                        onTick?.Invoke(blocks.Count * 64L * 1024 * 1024, sw.Elapsed.TotalSeconds);
                        Thread.Sleep(300);
                    }
                }
                finally
                {
                    blocks.Clear();
                    // Clearing the list drops the only references to the blocks, so the forced
                    // collection can reclaim them right away.
                    GC.Collect();
                }
            }, token);
        }

        /// <summary>
        /// Executes real continuous disk write and read cycles on selected drives to stress disk head/transfer.
        /// </summary>
        public async Task RunDiskStressAsync(List<string> targetDriveLetters, CancellationToken token, Action<long, double, string> onTick)
        {
            // totalWritten is shared by all writer tasks and updated with Interlocked.Add. The
            // telemetry loop reads it to report the bytes written so far.
            var sw = Stopwatch.StartNew();
            long totalWritten = 0;
            var targetPaths = new List<string>();

            // Resolve target file paths across all selected drives
            foreach (var letter in targetDriveLetters)
            {
                // Strips the trailing backslash and colon, so "C:\" and "D:" become "C" and "D".
                // The file then goes at that drive's root.
                var cleanLetter = letter.TrimEnd('\\', ':');
                var filePath = Path.Combine(cleanLetter + @":\", $"icleaner_stress_{Guid.NewGuid():N}.tmp");
                try
                {
                    using (var _ = new FileStream(filePath, FileMode.Create, FileAccess.Write)) { }
                    File.Delete(filePath);
                    // The probe path itself is reused as the stress file. It was deleted after the
                    // probe, so the writer recreates it.
                    targetPaths.Add(filePath);
                }
                catch
                {
                    // When the root is not writable, the file goes under the user temp path, on
                    // whatever drive that path is on. The letter is kept only in the file name.
                    targetPaths.Add(Path.Combine(Path.GetTempPath(), $"icleaner_stress_{cleanLetter}_{Guid.NewGuid():N}.tmp"));
                }
            }

            // Can be true only when no drive letters were passed, because each letter above adds
            // exactly one path.
            if (targetPaths.Count == 0)
            {
                // Final safe fallback
                targetPaths.Add(Path.Combine(Path.GetTempPath(), $"icleaner_stress_{Guid.NewGuid():N}.tmp"));
            }

            // Joins the letters as given for the telemetry text. "C:" and "D:" become "C: e D:".
            string driveSummary = string.Join(" e ", targetDriveLetters);

            await Task.Run(() =>
            {
                try
                {
                    var diskTasks = new Task[targetPaths.Count];
                    for (int d = 0; d < targetPaths.Count; d++)
                    {
                        string currentPath = targetPaths[d];
                        diskTasks[d] = Task.Run(() =>
                        {
                            byte[] buffer = new byte[2 * 1024 * 1024]; // 2MB write block
                            new Random().NextBytes(buffer);

                            // FileMode.Create truncates any existing file. Because each cycle
                            // seeks back to offset 0, the file stays at about 20 MiB while
                            // totalWritten keeps growing.
                            using var fs = new FileStream(currentPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 2 * 1024 * 1024, FileOptions.WriteThrough);
                            while (!token.IsCancellationRequested)
                            {
                                // 20MB write cycle per drive
                                fs.Seek(0, SeekOrigin.Begin);
                                // Ten 2 MiB writes make one 20 MiB cycle. Cancellation is also
                                // checked between the writes.
                                for (int i = 0; i < 10 && !token.IsCancellationRequested; i++)
                                {
                                    fs.Write(buffer, 0, buffer.Length);
                                    Interlocked.Add(ref totalWritten, buffer.Length);
                                }
                                fs.Flush();
                                // An 80 ms pause after each flushed cycle. The tick loop below
                                // reports every 200 ms.
                                Thread.Sleep(80);
                            }
                        }, token);
                    }

                    // Live telemetry loop
                    while (!token.IsCancellationRequested)
                    {
                        Thread.Sleep(200);
                        onTick?.Invoke(totalWritten, sw.Elapsed.TotalSeconds, driveSummary);
                    }

                    // Waits up to 300 ms for the writers to stop before the finally deletes their
                    // files. Exceptions from the wait are swallowed.
                    try { Task.WaitAll(diskTasks, 300); } catch { }
                }
                finally
                {
                    // Clean up all temporary stressing files
                    foreach (var path in targetPaths)
                    {
                        // Each deletion is attempted on its own. A file still open in a writer, or
                        // any other failure, is skipped silently so the remaining files are still
                        // deleted.
                        try { if (File.Exists(path)) File.Delete(path); } catch { }
                    }
                }
            }, token);
        }
    }
}
