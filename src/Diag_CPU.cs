/*
 * Reports processor details from WMI Win32_Processor together with overall CPU usage sampled over
 * one second.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace VNConfigUtils
{
    class Diag_CPU
    {
        public static string GetLog()
        {
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();

            using PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            using (var objSearcher = new ManagementObjectSearcher("select * from Win32_Processor"))
            {
                // The loop breaks after the first object, so only one processor is described on
                // multi-socket machines.
                foreach (ManagementObject queryObj in objSearcher.Get())
                {
                    stringBldr.Append($"Name: {queryObj["Name"]}");
                    stringBldr.AppendLine();
                    stringBldr.Append($"Manufacturer: {queryObj["Manufacturer"]}");
                    stringBldr.AppendLine();
                    stringBldr.Append($"Max Clock Speed: {queryObj["MaxClockSpeed"]} MHz");
                    stringBldr.AppendLine();
                    stringBldr.Append($"Number of Cores: {queryObj["NumberOfCores"]}");
                    stringBldr.AppendLine();
                    stringBldr.Append($"Number of Logical Processors: {queryObj["NumberOfLogicalProcessors"]}");
                    stringBldr.AppendLine();

                    // The first NextValue only sets a baseline. The second reading, one second
                    // later, gives usage over that interval, rounded to a whole percent.
                    cpuCounter.NextValue();
                    Thread.Sleep(1000);
                    stringBldr.Append($"CPU Usage: {Math.Round(cpuCounter.NextValue(), 0)}%");
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                    break;
                }
            }

            return stringBldr.ToString();
        }
    }
}
