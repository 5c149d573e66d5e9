/*
 * Describes each fixed drive: name, total and free space in whole gigabytes, and file system
 * format.
 */
using System.IO;

namespace VNConfigUtils
{
    class Diag_HardDrive
    {
        public static string GetLog()
        {
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Fixed)
                {
                    stringBldr.Append("Drive Name: " + drive.Name);
                    stringBldr.AppendLine();
                    // Long division by 1024 three times truncates, so 500107862016 bytes shows as
                    // 465 GB.
                    stringBldr.Append("Total Size: " + (drive.TotalSize / 1024 / 1024 / 1024) + " GB");
                    stringBldr.AppendLine();
                    stringBldr.Append("Free Space: " + (drive.TotalFreeSpace / 1024 / 1024 / 1024) + " GB");
                    stringBldr.AppendLine();
                    stringBldr.Append("File System: " + drive.DriveFormat);
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                }
            }

            return stringBldr.ToString();
        }
    }
}
