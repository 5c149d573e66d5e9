/*
 * Reports total, used and available physical memory in megabytes; used is derived as total minus
 * available.
 */
using Microsoft.VisualBasic.Devices;

namespace VNConfigUtils
{
    class Diag_Memory
    {
        public static string GetLog()
        {
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();

            ComputerInfo pc = new ComputerInfo();
            ulong availRAM = pc.AvailablePhysicalMemory;
            ulong totalRAM = pc.TotalPhysicalMemory;
            ulong usedRAM = totalRAM - availRAM;

            // The division is on ulong before conversion to double, so values are truncated to
            // whole megabytes; 8590000000 bytes gives 8192.
            double availMB = availRAM / 1048576;
            double usedMB = usedRAM / 1048576;
            double totalMB = totalRAM / 1048576;

            stringBldr.Append($"Total RAM: {totalMB} MB ");
            stringBldr.AppendLine();
            stringBldr.Append($"Used RAM: {usedMB} MB ");
            stringBldr.AppendLine();
            stringBldr.Append($"Available RAM: {availMB} MB ");
            stringBldr.AppendLine();
            stringBldr.AppendLine();

            return stringBldr.ToString();
        }
    }
}
