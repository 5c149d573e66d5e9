/*
 * Writes a plain-text diagnostics report for the host and the session's projects. Generate calls
 * each Diag_ class's static GetLog in turn and puts each returned text under a title with a dashed
 * underline. It then writes the whole report once to a timestamped file in the current directory.
 * The sections cover base host info, CPU, fixed drives, memory, a fixed list of processes and
 * database row counts. The CPU and process sections pause one second per sampled item, so report
 * time grows with the number of processors and matching processes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MqCenCore;
using System.Management;
using System.Threading;
using VNDBUtils;
using MqUtilsNET;
using System.Diagnostics;

namespace VNConfigUtils
{ 
    class DiagnosticsFile
    {
        public void Generate(MqCensusSessionCore session)
        {
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();
            // The first section's title is the current date and time, and its body is the base
            // host info.
            AppendSection(stringBldr, DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToShortTimeString(), Diag_BaseInfo.GetLog());
            AppendSection(stringBldr, "CPU Information:", Diag_CPU.GetLog());
            AppendSection(stringBldr, "HardDrive Information:", Diag_HardDrive.GetLog());
            AppendSection(stringBldr, "Memory Information:", Diag_Memory.GetLog());
            AppendSection(stringBldr, "Service Information:", Diag_Services.GetLog());
            AppendSection(stringBldr, "Database Information:", Diag_Database.GetLog(session));
            // WriteAllText creates or overwrites the file; the name is unique only to the second.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "BRAVOVIODiagnostics_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt"), stringBldr.ToString());
        }

        /// <summary>
        /// Each section is the title, an underline of equal length, the contents, then a blank
        /// line.
        /// </summary>
        void AppendSection(StringBuilder stringBldr, String title, String contents)
        {
            stringBldr.Append(title);
            stringBldr.AppendLine();
            stringBldr.Append(GetHeaderUnderLine(title));
            stringBldr.AppendLine();
            stringBldr.Append(contents);
            stringBldr.AppendLine();
            stringBldr.AppendLine();

        }

        string GetHeaderUnderLine(string title)
        {
            // Builds one dash per title character: "CPU Information:" has 16 characters, so it
            // gets 16 dashes.
            string header = "";
            for (int i = 0; i < title.Length; i++)
            {
                header += "-";
            }
            return header;
        }


    }

    class Diag_BaseInfo
    {

        static public string GetLog()
        {
            StringBuilder stringBldr = new StringBuilder();

            stringBldr.Append("Install Path: " + BRAVOVIOInstallationPaths.ServerFolder());

            stringBldr.AppendLine();

            string strHostName = System.Net.Dns.GetHostName();
            // Only IPv4 addresses are kept; the host's IPv6 entries are filtered out.
            var addresslist = System.Net.Dns.GetHostAddresses(strHostName).Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

            // The machine name is repeated in each address block. A host with two IPv4 addresses
            // lists it twice, and a host with none lists no name at all.
            foreach (var address in addresslist)
            {
                stringBldr.Append(string.Format("Machine Name: {0}", strHostName));
                stringBldr.AppendLine();
                stringBldr.Append(string.Format("IP Address: {0}", address));
                stringBldr.AppendLine();
                stringBldr.AppendLine();
            }
            return stringBldr.ToString();
        }
    }
    class Diag_CPU
    {
        static public string GetLog()
        {
            StringBuilder stringBldr = new StringBuilder();

            using PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
            {
                // WMI returns one Win32_Processor object per physical processor, and each gets its
                // own block.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    stringBldr.Append(string.Format("Name: {0}", queryObj["Name"]));
                    stringBldr.AppendLine();
                    stringBldr.Append(string.Format("Manufacturer: {0}", queryObj["Manufacturer"]));
                    stringBldr.AppendLine();
                    stringBldr.Append(string.Format("Max Clock Speed: {0} MHz", queryObj["MaxClockSpeed"]));
                    stringBldr.AppendLine();
                    stringBldr.Append(string.Format("Number of Cores: {0}", queryObj["NumberOfCores"]));
                    stringBldr.AppendLine();
                    stringBldr.Append(string.Format("Number of Logical Processors: {0}", queryObj["NumberOfLogicalProcessors"]));
                    stringBldr.AppendLine();

                    //      Need to call this twice to actually get a correct output
                    cpuCounter.NextValue();
                    // The one-second wait is the sampling interval between the two readings, and
                    // it repeats for each processor object.
                    Thread.Sleep(1000);
                    // Usage is rounded to a whole percent, so 37.6 prints as 38.
                    stringBldr.Append(string.Format("CPU Usage: {0}%", Math.Round(cpuCounter.NextValue(), 0)));
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                }
            }
            return stringBldr.ToString();
        }


    }
    class Diag_HardDrive
    {
        static public string GetLog()
        {
            StringBuilder stringBldr = new StringBuilder();
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                // Only fixed drives are listed; removable, network and optical drives are skipped.
                if (drive.DriveType == System.IO.DriveType.Fixed)
                {
                    stringBldr.Append("Drive Name: " + drive.Name);
                    stringBldr.AppendLine();
                    // Long integer division truncates: 500,107,862,016 bytes gives 465 GB, not
                    // 465.8.
                    stringBldr.Append("Total Size: " + (drive.TotalSize / 1024 / 1024 / 1024) + " GB");
                    stringBldr.AppendLine();
                    stringBldr.Append("Free Space: " + (drive.TotalFreeSpace / 1024 / 1024 / 1024) + " GB");
                    stringBldr.AppendLine();
                    stringBldr.Append(("File System: " + drive.DriveFormat));
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                }
            }
            return stringBldr.ToString();
        }
    }

    class Diag_Memory
    {
        static public string GetLog()
        {
            StringBuilder stringBldr = new StringBuilder();

            // ComputerInfo comes from the Microsoft.VisualBasic assembly and reports physical
            // memory in bytes.
            Microsoft.VisualBasic.Devices.ComputerInfo mInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();

            UInt64 AvRam = mInfo.AvailablePhysicalMemory;
            UInt64 TotRam = mInfo.TotalPhysicalMemory;
            // Used memory is total minus available: 16 GB total with 6 GB available gives 10 GB
            // used.
            UInt64 UsedRam = TotRam - AvRam;
            UInt64 bytesPerMB = (1024 * 1024);
            // Integer division happens before conversion to double: 8,589,934,592 bytes gives
            // 8192.
            double AvailableRamMB = AvRam / bytesPerMB;
            double usedRamMB = UsedRam / bytesPerMB;
            double TotalRamMB = TotRam / bytesPerMB;

            stringBldr.Append(string.Format("Total RAM: {0} MB ", TotalRamMB));
            stringBldr.AppendLine();
            stringBldr.Append(string.Format("Used RAM: {0} MB ", usedRamMB));
            stringBldr.AppendLine();
            stringBldr.Append(string.Format("Available RAM: {0} MB ", AvailableRamMB));
            stringBldr.AppendLine();
            stringBldr.AppendLine();
            return stringBldr.ToString();
        }
    }

    class Diag_Services
    {
        static public string GetLog()
        {
            StringBuilder stringBldr = new StringBuilder();

            // Names are listed with .exe, and the extension is stripped before lookup because
            // GetProcessesByName expects the bare name.
            string[] services = new string[] { "VNIntegrations.exe", "w3wp.exe", "sqlservr.exe", "WebViewEditor.exe", "mqaccounts.exe", "msaccess.exe", "mqntfservice.exe", "mqmailintegration.exe", "mqevaluator.exe" };


            foreach (string service in services)
            {
              
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(service));
                // A name with no running process produces a "not found" line instead of a usage
                // block.
                if (processes.Any())
                {
                    foreach (var process in processes)
                    {
                        // Performance counters are addressed by instance name, not PID, so the
                        // matching instance is looked up first; a process without one is skipped.
                        string instance = GetProcessInstanceName(process.Id);
                        if (!String.IsNullOrEmpty(instance))
                        {
                            using PerformanceCounter perfCPUCount = new PerformanceCounter("Process", "% Processor Time", instance, true);
                            using PerformanceCounter memoryCounter = new PerformanceCounter("Process", "Working Set - Private", instance, true);
                            // The first CPU reading only primes the counter; the second, taken
                            // after the one-second pause, gives usage over that second.
                            perfCPUCount.NextValue();
                            memoryCounter.NextValue();
                            Thread.Sleep(1000);
                            stringBldr.Append(string.Format("Executable: {0}", process.ProcessName + " " + process.Id ));
                            stringBldr.AppendLine();
                            // The per-process counter sums time across logical processors, so it
                            // is divided by ProcessorCount: 200 on an 8-processor host prints 25%.
                            stringBldr.Append(string.Format("CPU usage: {0}%", Math.Round(perfCPUCount.NextValue() / Environment.ProcessorCount, 0)));
                            stringBldr.AppendLine();
                            // Private working set is read in bytes; dividing by 1024 gives KB,
                            // rounded to two decimals.
                            stringBldr.Append(string.Format("Memory usage: {0} KB", Math.Round(memoryCounter.NextValue() / 1024f, 2)));
                            stringBldr.AppendLine();
                            stringBldr.AppendLine();
                        }

                        // Each Process object is disposed after use, whether or not an instance
                        // matched.
                        process.Dispose();

                    }
                }
                else
                {
                    stringBldr.Append(string.Format("\n\nExecutable {0} not found.", service));
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                }
            }
            return stringBldr.ToString();
        }

        /// <summary>
        /// Scans every Process counter instance, reads its raw ID Process value and returns the
        /// first instance whose value equals pid, or an empty string if none does. Processes with
        /// the same name get instance names such as w3wp#1, so matching by ID is needed.
        /// </summary>
        private static string GetProcessInstanceName(int pid)
        {
            PerformanceCounterCategory cat = new PerformanceCounterCategory("Process");

            string[] instances = cat.GetInstanceNames();
            foreach (string instance in instances)
            {
                using (PerformanceCounter cnt = new PerformanceCounter("Process",
                     "ID Process", instance, true))
                {
                    int val = (int)cnt.RawValue;
                    if (val == pid)
                    {
                        return instance;
                    }
                }
            }
            return "";
        }
    }

    class Diag_Database
    {
        static public string GetLog(MqCensusSessionCore session)
        {
            StringBuilder stringBldr = new StringBuilder();
            // Only these three tables are counted, and each only if it exists in the project's
            // database.
            string[] tableList = new string[] { "tblDts", "tblUser", "tblRevisionHistory" };

            if (session != null && session.Projects != null)
            {
                foreach (VNProject project in session.Projects)
                {
                    if (project != null)
                    {
                        stringBldr.Append("Project: " + project.Name);
                        stringBldr.AppendLine();
                        foreach (string tableName in tableList)
                        {
                            // Open is called before each table is read, while Close runs once
                            // after all three.
                            project.Open();
                            VNDataStore datastore = project.DataStore(VNDataStore.DataStoreType.VNConfigDB);
                            DBTable table = new DBTable (datastore, tableName);
                            if (table.Exists())
                            {
                                var builder = new SQLStatementBuilder();
                                builder.SelectAll(tableName);
                                // The row count comes from a SELECT * over the table, passed to
                                // GetCount.
                                int cnt = datastore.GetCount(builder.GetSQL());
                                stringBldr.Append(string.Format("{0}: {1} records", tableName, cnt));
                                stringBldr.AppendLine();
                            }
                        }
                        project.Close();
                    }
                    // A blank line follows each project entry; a null entry adds only this line.
                    stringBldr.AppendLine();
                }
            }

            return stringBldr.ToString();
        }



    }
}
