/*
 * Checks a fixed list of executables. For each running process it reports CPU and private memory
 * from per-process performance counters, and for each executable with no process it writes a
 * not-found line. Each process it measures adds a one-second sampling pause.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;



namespace VNConfigUtils
{
    class Diag_Services
    {
        public static string GetLog()
        {
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();

            foreach (var serviceName in new string[] {
                // services:
                "VNIntegrations.exe",
                // applications:
                "w3wp.exe", //MQ Tools AppPool
                "sqlservr.exe",
                "WebViewEditor.exe",
                "mqaccounts.exe",
                "msaccess.exe",
                "mqntfservice.exe",
                "mqmailintegration.exe",
                "mqevaluator.exe",
            })
            {
                // Process lookup needs the name without ".exe", so "sqlservr.exe" is searched as
                // "sqlservr".
                var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(serviceName));
                if (processes.Any())
                {
                    foreach (var process in processes)
                    {
                        // Counters are keyed by instance name, not process ID, so the instance is
                        // looked up first; processes whose instance cannot be found are left out
                        // of the report.
                        var instanceName = GetProcessInstanceName(process.Id);
                        if (!string.IsNullOrEmpty(instanceName))
                        {
                            // Create the PerformanceCounters
                            using PerformanceCounter CPUCounter = new PerformanceCounter("Process", "% Processor Time", instanceName, true);

                            using PerformanceCounter MemCounter = new PerformanceCounter("Process", "Working Set - Private", instanceName, true);

                            // Both counters are read once to set a baseline; the readings after
                            // the one-second sleep give the actual values.
                            CPUCounter.NextValue();
                            MemCounter.NextValue();
                            Thread.Sleep(1000);

                            stringBldr.Append($"Executable: {process.ProcessName} {process.Id}");
                            stringBldr.AppendLine();
                            // Process CPU time is summed across all cores, so it is divided by the
                            // core count: 200 on a 4-core machine prints 50%.
                            stringBldr.Append($"CPU usage: {Math.Round(CPUCounter.NextValue() / Environment.ProcessorCount, 0)}%");
                            stringBldr.AppendLine();
                            // The counter returns bytes, so 52428800 is printed as 51200 KB.
                            stringBldr.Append($"Memory usage: {Math.Round(MemCounter.NextValue() / 1024, 2)} KB");
                            stringBldr.AppendLine();
                            stringBldr.AppendLine();
                        }

                        // Each Process object is disposed whether or not it was measured.
                        process.Dispose();
                    }
                }
                else
                {
                    stringBldr.Append($"\n\nExecutable {serviceName} not found.");
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                }
            }

            return stringBldr.ToString();
        }

        /// <summary>
        /// Scans every instance in the Process category and returns the one whose ID Process
        /// counter equals pid, or an empty string if none matches.
        /// </summary>
        static string GetProcessInstanceName(int pid)
        {
            PerformanceCounterCategory cat = new PerformanceCounterCategory("Process");

            string[] instances = cat.GetInstanceNames();
            foreach (string instance in instances)
            {
                using (PerformanceCounter cnt = new PerformanceCounter("Process",
                                                   "ID Process", instance, true))
                {
                    // The raw value of ID Process is the process ID itself, so no sampling delay
                    // is needed.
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
}
