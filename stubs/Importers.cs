// Stand-in for the product framework's Microsoft Graph and Excel importers (RecordImporter).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>Writes records keyed by a field's value.</summary>
    static class ImportedRecords
    {
        /// <summary>
        /// Writes the values to the first record whose key field holds the key (with updateExisting and a key),
        /// or else to a new record after the last; returns the record's ID.
        /// </summary>
        internal static int Save(VNProject project, DeclaredDtsField key, string keyValue, FieldValueCollection values, bool updateExisting = true)
        {
            int id = updateExisting && keyValue != "" ? project.Records.GetIDs(key, keyValue).FirstOrDefault() : 0;
            if (id == 0)
                id = project.Records.NextID();
            project.Records.Update(id, values);
            return id;
        }
    }

    /// <summary>Writes a Microsoft Graph device of the rule's integration as an asset record, keyed by serial number.</summary>
    public class AzureAssetImporter
    {
        readonly ImportRule _rule;

        public AzureAssetImporter(ImportRule rule) { _rule = rule; }

        internal void Import(string serialNumber)
        {
            var project = _rule.DtsRecord.Project.Session.Projects.Get(VNProject.ProjTemplate.Asset);
            var values = project.FieldValuesToSave();
            values.Add(Asset.DtsFields.SerialNumber, serialNumber);
            values.Add(Asset.DtsFields.Source_Type, (int)ImportRule.SourceSystemType.MsGraph);
            values.Add(Asset.DtsFields.IntegrationSource, _rule.ID);
            ImportedRecords.Save(project, Asset.DtsFields.SerialNumber, serialNumber, values);
        }
    }

    /// <summary>
    /// Microsoft Graph for one integration: the tables MsGraphDevices_N (SerialNumber), MsGraphUsers_N
    /// (UserPrincipalName, DisplayName, any others) and MsGraphGroups_N (DisplayName) of the configuration
    /// project, N the rule's ID.
    /// </summary>
    public class AzureConnector
    {
        static readonly string[] Kinds = { "Devices", "Users", "Groups" };

        public AzureConnector(ImportRule rule) { Rule = rule; }

        internal ImportRule Rule { get; }
        VNDataStore Graph => Rule.DtsRecord.Project.Session.Projects.Get(VNProject.ProjTemplate.Configuration).DataStore();
        string Table(string kind) => "MsGraph" + kind + "_" + Rule.ID;
        bool Has(string kind) => new DBTable(Graph, Table(kind)).Exists();

        /// <summary>Graph answers for an enabled rule whose integration has any of its tables.</summary>
        public bool ShouldContinue => Rule.Enabled && Kinds.Any(Has);

        /// <summary>The integration's rows of that kind; none when it has no such table.</summary>
        internal DataRowCollection Rows(string kind, string where = "", params object[] values) =>
            (Has(kind) ? Graph.Table("SELECT * FROM [" + Table(kind) + "]" + where, values) : new DataTable()).Rows;

        /// <summary>Every column of the user whose principal name is the e-mail, one "name: value" a line; empty and logged when none.</summary>
        public string GetUserDetailsFromAzure(string userEmail)
        {
            var user = Rows("Users", " WHERE UserPrincipalName = @p0 COLLATE NOCASE", userEmail.Trim()).Cast<DataRow>().FirstOrDefault();
            if (user == null)
            {
                MqEventLog.LogError("Microsoft Graph has no user " + userEmail + " in integration " + Rule.ID);
                return "";
            }
            return string.Concat(user.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ": " + MqCenUtils.IfNull(user[c]) + "\n"));
        }

        /// <summary>Logs the number of the integration's groups and each group's name to the rule's log.</summary>
        public void LogAllGroups(ImportRule rule)
        {
            var groups = Rows("Groups");
            rule.Logger.LogInformation("Groups: " + groups.Count, MqEventLog.EventLogLevel.Information);
            foreach (DataRow group in groups)
                rule.Logger.LogInformation("Group: " + MqCenUtils.IfNull(group["DisplayName"]), MqEventLog.EventLogLevel.Information);
        }
    }

    public class AzureImporter
    {
        readonly MqCensusSessionCore _session;

        public AzureImporter(MqCensusSessionCore session) { _session = session; }

        public AzureAssetImporter AssetImporter { get; set; }
        public AzureConnector Connector { get; set; }

        /// <summary>
        /// Runs the steps of the connector's rule: 1 imports its devices as assets, 8 its users as user
        /// records; any other is the step named by that EntitiesToSynchronize choice (Devices, Users, Groups).
        /// </summary>
        public void RunSelected(List<int> items)
        {
            var rule = Connector.Rule;
            var choices = _session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations).Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
            foreach (int item in items)
            {
                string step = item == 1 ? "Devices" : item == 8 ? "Users" : choices.ConvertToChoiceNameIfNeeded(item.ToString());
                if (step == "Groups")
                {
                    Connector.LogAllGroups(rule);
                    continue;
                }
                if (step != "Devices" && step != "Users")
                {
                    rule.Logger.LogInformation("No step " + step, MqEventLog.EventLogLevel.Warning);
                    continue;
                }
                var rows = Connector.Rows(step);
                foreach (DataRow row in rows)
                {
                    if (step == "Devices")
                        AssetImporter.Import(MqCenUtils.IfNull(row["SerialNumber"]));
                    else
                        ImportUser(row);
                }
                rule.Logger.LogInformation("Imported " + rows.Count + " " + step, MqEventLog.EventLogLevel.Information);
            }
        }

        void ImportUser(DataRow user)
        {
            var project = _session.Projects.GetUsersProject();
            var values = project.FieldValuesToSave();
            string name = MqCenUtils.IfNull(user["UserPrincipalName"]);
            values.Add(UserAccount.DtsFields.UserName, name);
            values.Add(UserAccount.DtsFields.Full_Name, MqCenUtils.IfNull(user["DisplayName"]));
            ImportedRecords.Save(project, UserAccount.DtsFields.UserName, name, values);
        }
    }

    /// <summary>What an Excel sheet imports into: its fields (named by the header row), key field and project.</summary>
    class ExcelTarget
    {
        internal static readonly ExcelTarget Assets = new ExcelTarget(typeof(Asset.DtsFields), Asset.DtsFields.SerialNumber, VNProject.ProjTemplate.Asset);
        internal static readonly ExcelTarget Users = new ExcelTarget(typeof(UserAccount.DtsFields), UserAccount.DtsFields.UserName, VNProject.ProjTemplate.Users);

        internal readonly DeclaredDtsField[] Fields;
        internal readonly DeclaredDtsField Key;
        internal readonly VNProject.ProjTemplate Template;

        ExcelTarget(Type dtsFields, DeclaredDtsField key, VNProject.ProjTemplate template)
        {
            Fields = dtsFields.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Select(f => f.GetValue(null))
                .OfType<DeclaredDtsField>().Where(f => f.Name != Asset.FLD_ID).ToArray();
            Key = key;
            Template = template;
        }

        internal static ExcelTarget Of(ImportRule.ImportEntityType entityType) =>
            entityType == ImportRule.ImportEntityType.Users || entityType == ImportRule.ImportEntityType.User ? Users : Assets;

        /// <summary>The target of an Excel import's configuration ID, or null.</summary>
        internal static ExcelTarget Of(int configuration) =>
            configuration == (int)DtsConfigId.ImportXLSXAssets ? Assets : configuration == (int)DtsConfigId.ImportXLSXUsers ? Users : null;

        internal DeclaredDtsField Field(string column) => Fields.FirstOrDefault(f => string.Equals(f.Name, column.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The first worksheet of an .xlsx file: its header row and the rows under it, each as wide as the header.</summary>
    class ExcelSheet
    {
        internal readonly List<string> Header;
        internal readonly List<string[]> Rows;

        internal ExcelSheet(string file)
        {
            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                var book = doc.WorkbookPart;
                var sheet = book.Workbook.Descendants<Sheet>().First();
                var strings = book.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray();
                var rows = ((WorksheetPart)book.GetPartById(sheet.Id)).Worksheet.Descendants<Row>().Select(r => Cells(r, strings)).ToList();
                Header = rows.FirstOrDefault() ?? new List<string>();
                Rows = rows.Skip(1).Select(r => Header.Select((_, i) => i < r.Count ? r[i] : "").ToArray()).ToList();
            }
        }

        /// <summary>The row's values by column; a cell without a reference follows the one before it.</summary>
        static List<string> Cells(Row row, string[] strings)
        {
            var values = new List<string>();
            foreach (var cell in row.Elements<Cell>())
            {
                int column = cell.CellReference == null ? values.Count
                    : cell.CellReference.Value.TakeWhile(char.IsLetter).Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 'A' + 1) - 1;
                while (values.Count <= column)
                    values.Add("");
                string text = cell.DataType?.Value == CellValues.InlineString ? cell.InlineString?.InnerText : cell.CellValue?.Text;
                values[column] = cell.DataType?.Value == CellValues.SharedString ? strings[int.Parse(text)] : text ?? "";
            }
            return values;
        }
    }

    /// <summary>Imports the first sheet of an .xlsx file into assets or user records; the header row names the fields.</summary>
    public class ExcelImporter
    {
        readonly MqCensusSessionCore _session;
        readonly bool _debug;

        public ExcelImporter(MqCensusSessionCore session, bool debug = false, int batchSize = 0, int createFiles = 0)
        {
            _session = session;
            _debug = debug;
        }

        /// <summary>The file exists, and its sheet has a row under a header that names a field of that entity.</summary>
        public bool AnythingToImport(ImportRule.ImportEntityType entityType, string filePath)
        {
            if (!File.Exists(filePath))
                return false;
            var sheet = new ExcelSheet(filePath);
            return sheet.Rows.Count > 0 && sheet.Header.Any(c => ExcelTarget.Of(entityType).Field(c) != null);
        }

        /// <summary>Sets the config record's Enabled to 0.</summary>
        public static void DisableScheduledImport(VNProject project, DtsConfigId configId)
        {
            var values = project.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.Enabled, 0);
            project.Records.Update((int)configId, values);
        }

        public Task ImportAssets(bool updateExisting, string filePath) => Task.Run(() => Import(ExcelTarget.Assets, filePath, updateExisting));

        public void ImportUsers(bool updateExisting, string filePath) => Import(ExcelTarget.Users, filePath, updateExisting);

        /// <summary>
        /// Writes each row's non-empty cells of known columns to a record: with updateExisting to the record
        /// that has the row's key (serial number, user name), else to a new one; a row without a key is skipped
        /// and logged. Debug logs each row.
        /// </summary>
        void Import(ExcelTarget target, string file, bool updateExisting)
        {
            var sheet = new ExcelSheet(file);
            var project = _session.Projects.Get(target.Template);
            var fields = sheet.Header.Select(target.Field).ToList();
            int key = fields.IndexOf(target.Key), imported = 0;
            for (int r = 0; r < sheet.Rows.Count; r++)
            {
                var cells = sheet.Rows[r];
                if (key < 0 || cells[key] == "")
                {
                    MqEventLog.LogInformation("Excel row " + (r + 2) + " skipped: it has no " + target.Key.Name);
                    continue;
                }
                var values = project.FieldValuesToSave();
                for (int c = 0; c < fields.Count; c++)
                    if (fields[c] != null && cells[c] != "")
                        values.Add(fields[c], cells[c]);
                int id = ImportedRecords.Save(project, target.Key, cells[key], values, updateExisting);
                imported++;
                if (_debug)
                    MqEventLog.LogInformation("Excel row " + (r + 2) + " written to record " + id);
            }
            MqEventLog.LogInformation("Imported " + imported + " rows of " + file + " into " + project.Name);
        }

        /// <summary>Deletes the asset records flagged To_Be_Deleted.</summary>
        public void RemoveOldStuff_forAssets()
        {
            var records = _session.Projects.Get(VNProject.ProjTemplate.Asset).Records;
            records.Delete(records.GetIDs(Asset.DtsFields.To_Be_Deleted, "1"));
        }

        /// <summary>Defines in the assets project the asset fields a sheet can fill.</summary>
        public static void SetupAssets(MqCensusSessionCore session) => Define(session.Projects.Get(VNProject.ProjTemplate.Asset), ExcelTarget.Assets);

        /// <summary>Defines in the project the user fields a sheet can fill.</summary>
        public static void SetupUsers(VNProject project) => Define(project, ExcelTarget.Users);

        static void Define(VNProject project, ExcelTarget target)
        {
            var fields = new DtsFieldsMgr(project.Session, project);
            foreach (var field in target.Fields)
                fields.Add(field);
        }

        /// <summary>The errors of each file, validated for the configuration.</summary>
        public string ValidateFiles(string[] files, int configuration) =>
            string.Concat(files.Select(f => new ExcelImportValidator(_session, f, configuration).GetErrors()));
    }

    /// <summary>Checks an .xlsx file against the Excel import of a configuration ID (DtsConfigId).</summary>
    public class ExcelImportValidator
    {
        readonly string _path;
        readonly int _configuration;

        public ExcelImportValidator(MqCensusSessionCore session, string path, int configuration)
        {
            _path = path;
            _configuration = configuration;
        }

        /// <summary>
        /// One line per error: an unknown configuration, an unreadable file, a column that names no field,
        /// a missing key column, a row without a key, no rows; empty when the file can be imported.
        /// </summary>
        public string GetErrors()
        {
            var target = ExcelTarget.Of(_configuration);
            if (target == null)
                return _path + ": no Excel import has configuration " + _configuration + "\n";
            ExcelSheet sheet;
            try
            {
                sheet = new ExcelSheet(_path);
            }
            catch (Exception ex)
            {
                return _path + ": not a readable workbook: " + ex.Message + "\n";
            }
            var errors = new StringBuilder();
            foreach (var column in sheet.Header.Where(c => target.Field(c) == null))
                errors.Append(_path + ": column " + column + " names no field\n");
            int key = sheet.Header.FindIndex(c => target.Field(c) == target.Key);
            if (key < 0)
                errors.Append(_path + ": no column " + target.Key.Name + "\n");
            for (int r = 0; key >= 0 && r < sheet.Rows.Count; r++)
                if (sheet.Rows[r][key] == "")
                    errors.Append(_path + ": row " + (r + 2) + " has no " + target.Key.Name + "\n");
            if (sheet.Rows.Count == 0)
                errors.Append(_path + ": no rows to import\n");
            return errors.ToString();
        }
    }
}
