// Stand-in for the product framework's MqUtilsNET utilities: the event log, value helpers, CSV, HTML, files.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MqUtilsNET
{
    public static class MqEventLog
    {
        public enum EventLogLevel { Error, Warning, Information, Info, Informational, ImDebugLvl6 }

        /// <summary>The open session's folder; the log goes to the current folder while it is null.</summary>
        internal static string Folder;
        static readonly object Lock = new object();

        internal static string LogFile => Path.Combine(Folder ?? Environment.CurrentDirectory, "EventLog.txt");

        public static void LogError(Exception ex, EventLogLevel level = EventLogLevel.Error) => Write(level, ex.ToString());
        public static void LogError(string message) => Write(EventLogLevel.Error, message);
        public static void LogInformation(Exception ex) => Write(EventLogLevel.Information, ex.ToString());
        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Information) => Write(level, message);
        public static void LogWarning(string message) => Write(EventLogLevel.Warning, message);

        internal static void Write(EventLogLevel level, string text, string mark = "")
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{level}\t{mark}{text}";
            Console.WriteLine(line);
            lock (Lock)
                File.AppendAllText(LogFile, line + Environment.NewLine);
        }
    }

    public static class MqCenUtils
    {
        public static string IfNull(object value) => value == null || value is DBNull ? "" : Convert.ToString(value);

        public static int IfNullL(object value)
        {
            double d;
            return double.TryParse(IfNull(value).Trim(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? (int)d : 0;
        }

        public static bool IfNullBoolean(object value)
        {
            string s = IfNull(value).Trim();
            bool b;
            return bool.TryParse(s, out b) ? b : IfNullL(s) != 0;
        }
    }

    public static class BRAVOVIOInstallationPaths
    {
        /// <summary>The folder the program runs from.</summary>
        public static string ServerFolder() => AppDomain.CurrentDomain.BaseDirectory;
    }

    public static class CSV
    {
        /// <summary>Reads a CSV file (quoted values may hold commas, quotes and line breaks) into a table of strings.</summary>
        public static DataTable CSVFileToDataSet_DoNotUse(string file, bool firstRowIsHeader)
        {
            var rows = Parse(File.ReadAllText(file));
            var table = new DataTable(Path.GetFileNameWithoutExtension(file));
            if (rows.Count == 0)
                return table;
            int width = 0;
            rows.ForEach(r => width = Math.Max(width, r.Count));
            for (int i = 0; i < width; i++)
            {
                string name = firstRowIsHeader && i < rows[0].Count ? rows[0][i] : "Column" + (i + 1);
                table.Columns.Add(table.Columns.Contains(name) ? name + "_" + i : name);
            }
            for (int r = firstRowIsHeader ? 1 : 0; r < rows.Count; r++)
                table.Rows.Add(rows[r].ToArray());
            return table;
        }

        public static void DataTableToCSVFile(DataTable table, string file, bool writeHeader)
        {
            var sb = new StringBuilder();
            if (writeHeader)
                AppendLine(sb, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            foreach (DataRow row in table.Rows)
                AppendLine(sb, row.ItemArray.Select(MqCenUtils.IfNull));
            File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
        }

        static void AppendLine(StringBuilder sb, IEnumerable<string> values)
        {
            var cells = new List<string>();
            foreach (var v in values)
                cells.Add(v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
            sb.Append(string.Join(",", cells)).Append("\r\n");
        }

        static List<List<string>> Parse(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') { quoted = true; any = true; }
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); any = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    if (any || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row); }
                    row = new List<string>(); cell.Clear(); any = false;
                }
                else { cell.Append(c); any = true; }
            }
            if (any || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row); }
            if (rows.Count > 0 && rows[0].Count > 0)
                rows[0][0] = rows[0][0].TrimStart('\uFEFF');
            return rows;
        }
    }

    public static class MqHtmlUtils
    {
        /// <summary>The text of the HTML body: tags dropped, entities decoded, line breaks kept.</summary>
        public static string ExtractBodyAsText(string html)
        {
            var body = Regex.Match(html, @"<body[^>]*>(.*?)(</body>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string text = body.Success ? body.Groups[1].Value : html;
            text = Regex.Replace(text, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h[1-6])>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            return WebUtility.HtmlDecode(text);
        }
    }

    public static class MqFileUtils
    {
        /// <summary>Writes the file, then tries to open it with the desktop's default program.</summary>
        public static void CreateTextFileAndOpen(string text, string file)
        {
            File.WriteAllText(file, text);
            try
            {
                Process.Start(file);
            }
            catch (Exception ex)
            {
                MqEventLog.LogWarning("Could not open " + file + ": " + ex.Message);
            }
        }
    }

    public class Profiler
    {
        readonly Stopwatch _watch = new Stopwatch();
        string _name;

        public void Start(string name)
        {
            _name = name;
            _watch.Restart();
        }

        public void Stop()
        {
            _watch.Stop();
            MqEventLog.LogInformation($"Profiler: {_name} took {_watch.ElapsedMilliseconds} ms");
        }
    }
}
