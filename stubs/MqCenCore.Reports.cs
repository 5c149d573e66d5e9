// Stand-in for the product framework's reports (rows of tblReport), users setup and COM reference check.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public static class Reference
    {
        /// <summary>Asks for the COM class of the ProgID and logs whether it was found (Mono has no COM and throws).</summary>
        public static void TestCOM(string progID)
        {
            try
            {
                Type type = Type.GetTypeFromProgID(progID);
                MqEventLog.LogInformation(type == null ? "COM reference " + progID + " not found" : "COM reference " + progID + " found: " + type.FullName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogWarning("COM reference " + progID + " not found: " + ex.Message);
            }
        }
    }

    /// <summary>A report: a row of the project's tblReport, listing fields (tFields, comma-separated) of the records that meet tCondition.</summary>
    public class Report
    {
        public enum Format { CSV, CommaSeparatedValue }

        public class ReportParams
        {
            public ConditionExpressionCollection AdditionalConditions { get; set; }
            public Format Format { get; set; }
            public bool TimestampName { get; set; }
        }

        readonly string _fields, _condition;

        internal Report(VNProject project, DataRow row)
        {
            Project = project;
            Caption = MqCenUtils.IfNull(row["tCaption"]);
            _fields = MqCenUtils.IfNull(row["tFields"]);
            _condition = MqCenUtils.IfNull(row["tCondition"]);
        }

        public string Caption { get; }
        public VNProject Project { get; }

        /// <summary>Writes the report's rows as CSV, header first, to its file and returns the file's path.</summary>
        public string GenerateFile(ReportParams parameters)
        {
            string file = GetGeneratedFilePath(parameters.Format, parameters.TimestampName);
            CSV.DataTableToCSVFile(GetReportData(parameters), file, true);
            return file;
        }

        /// <summary>"project - caption.csv" in the session folder, the time added to the name when asked; both formats are CSV.</summary>
        public string GetGeneratedFilePath(Format format, bool timestampName)
        {
            string name = Project.Name + " - " + Caption + (timestampName ? " " + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") : "");
            name = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            return Path.Combine(Project.Session.Folder, name + ".csv");
        }

        /// <summary>
        /// The report's fields (a field no record holds yet is empty) of the records that meet its condition and the
        /// additional conditions, in record order.
        /// </summary>
        public DataTable GetReportData(ReportParams parameters)
        {
            var records = Project.Records;
            string columns = string.Join(", ", _fields.Split(',').Select(f => f.Trim()).Where(f => f != "")
                .Select(f => (records.HasColumn(f) ? "[" + f + "]" : "NULL") + " AS [" + f + "]"));
            object[] values = new object[0];
            string where = parameters.AdditionalConditions?.Where(out values) ?? "";
            if (!string.IsNullOrWhiteSpace(_condition))
                where += (where == "" ? " WHERE " : " AND ") + "(" + _condition + ")";
            return Project.DataStore().Table("SELECT " + columns + " FROM " + Project.MainDataTable + where + " ORDER BY nID", values);
        }
    }

    /// <summary>The reports of a project: the rows of its tblReport (created when missing).</summary>
    public class ReportCollection
    {
        readonly VNProject _project;

        internal ReportCollection(VNProject project)
        {
            _project = project;
            project.DataStore().NonQuery("CREATE TABLE IF NOT EXISTS tblReport (nID INTEGER PRIMARY KEY, tCaption TEXT, tFields TEXT, tCondition TEXT)");
        }

        /// <summary>The report with that caption and the lowest ID, or null.</summary>
        public Report GetFirstWithCaption(string caption)
        {
            var rows = _project.DataStore().Table("SELECT * FROM tblReport WHERE tCaption = @p0 ORDER BY nID LIMIT 1", caption).Rows;
            return rows.Count == 0 ? null : new Report(_project, rows[0]);
        }
    }

    public class SetupParams { }

    /// <summary>Sets up the Users project: the user account fields and the built-in users.</summary>
    public class UsersSetup
    {
        readonly VNProject _project;

        public UsersSetup(VNProject project) { _project = project; }

        static IEnumerable<T> Members<T>(Type type) =>
            type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<T>();

        /// <summary>
        /// Defines each UserAccount field and gives it its column, and writes each built-in user's record with its ID
        /// and user name; what is already there is left as it is.
        /// </summary>
        public void Setup(SetupParams parameters)
        {
            var fields = new DtsFieldsMgr(_project.Session, _project);
            var records = _project.Records;
            foreach (var field in Members<DeclaredDtsField>(typeof(UserAccount.DtsFields)))
            {
                fields.Add(field);
                records.AddColumn(field.Name);
            }
            foreach (var user in Members<BuiltinUser>(typeof(UserAccount.BuiltinUsers)).Where(u => records.GetRecord(u.ID) == null))
            {
                var values = _project.FieldValuesToSave();
                values.Add(UserAccount.DtsFields.UserName, user.UserName);
                records.Update(user.ID, values);
            }
        }
    }
}
