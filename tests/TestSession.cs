using System;
using System.IO;
using MqCenCore;
using VNConfigUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VNConfigUtils.Tests
{
    /// <summary>Opens a session on a new folder the way the program does: through the logon info file that VN_LOGON_INFO names.</summary>
    static class TestSession
    {
        public static MqCensusSessionCore Open(out string folder, string user = "administrator")
        {
            folder = Path.Combine(Path.GetTempPath(), "vn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string info = Path.Combine(folder, "logon.txt");
            File.WriteAllLines(info, new[] { "User=" + user, "CenSessionFile=" + folder });
            Environment.SetEnvironmentVariable("VN_LOGON_INFO", info);
            return new TestTaskExecuter().GetSession();
        }
    }
}
