/*
 * Builds the first diagnostics section: the server install path, then the machine name and address
 * for each IPv4 address of the local host.
 */
namespace VNConfigUtils
{
    class Diag_BaseInfo
    {
        public static string GetLog()
        {
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();


            stringBldr.Append("Install Path: " + MqUtilsNET.BRAVOVIOInstallationPaths.ServerFolder());
            stringBldr.AppendLine();
            var hostName = System.Net.Dns.GetHostName();
            // Only InterNetwork addresses are written, and the machine name is repeated for each
            // one; with no IPv4 address only the install path appears.
            foreach (var ip in System.Net.Dns.GetHostAddresses(hostName))
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    stringBldr.Append($"Machine Name: {hostName}");
                    stringBldr.AppendLine();
                    stringBldr.Append($"IP Address: {ip}");
                    stringBldr.AppendLine();
                    stringBldr.AppendLine();
                }
            }

            return stringBldr.ToString();
        }
    }
}
