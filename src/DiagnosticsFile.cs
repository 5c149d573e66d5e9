/*
 * Collects every diagnostics section into one text file named from the current time, written to
 * the working directory. Sections appear in a fixed order: a date header with base info, then CPU,
 * drives, memory, services and database. Each is titled and underlined by AppendSection.
 */
using System;
using System.IO;
using System.Windows;
using MqUtilsNET;
using MqCenCore;

namespace VNConfigUtils
{
    class DiagnosticsFile
    {

        public void Generate(MqCensusSessionCore session)
        {
            // Build the text file contents
            System.Text.StringBuilder stringBldr = new System.Text.StringBuilder();
            // The first section's title is the current date and time, and its body is the install
            // path and network info.
            AppendSection(stringBldr, $"{DateTime.Now.ToLongDateString()} {DateTime.Now.ToShortTimeString()}", Diag_BaseInfo.GetLog());
            AppendSection(stringBldr, "CPU Information:", Diag_CPU.GetLog());
            AppendSection(stringBldr, "HardDrive Information:", Diag_HardDrive.GetLog());
            AppendSection(stringBldr, "Memory Information:", Diag_Memory.GetLog());
            AppendSection(stringBldr, "Service Information:", Diag_Services.GetLog());
            AppendSection(stringBldr, "Database Information:", Diag_Database.GetLog(session));

            string logFileName = "BRAVOVIODiagnostics_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt";
            // Any existing file with the same name is overwritten.
            File.WriteAllText(System.IO.Path.Combine(Environment.CurrentDirectory, logFileName), stringBldr.ToString());
        }

        /// <summary>
        /// Writes the title, a dash line of the same length, the contents, then blank lines to
        /// separate it from the next section.
        /// </summary>
        private void AppendSection(System.Text.StringBuilder stringBldr, string title, string contents)
        {
            stringBldr.Append(title);
            stringBldr.AppendLine();
            stringBldr.Append(GetHeaderUnderLine(title));
            stringBldr.AppendLine();
            stringBldr.Append(contents);
            stringBldr.AppendLine();
            stringBldr.AppendLine();
        }

        /// <summary>
        /// Returns one dash per title character, so "CPU Information:" (16 characters) gets 16
        /// dashes; an empty title gives an empty string.
        /// </summary>
        private string GetHeaderUnderLine(string title)
        {
            string underline = "";

            for (int i = 0; i < title.Length; i++)
            {
                underline += "-";
            }

            return underline;
        }
    }
}
