// Stand-in for the product framework's MqCenCore records, fields, history and user accounts, over a project's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>A field the code names: a fixed ID, and Name, the column that holds its value.</summary>
    public class DeclaredDtsField
    {
        internal DeclaredDtsField(int id, string name, bool userField = false)
        {
            ID = id;
            Name = name;
            UserField = userField;
        }

        public int ID { get; }
        public string Name { get; }
        public string GID => Name + "#" + ID;
        /// <summary>Its value is a user account's ID; its choices are the users.</summary>
        internal bool UserField { get; }

        /// <summary>Every field declared in a DtsFields class.</summary>
        internal static IEnumerable<DeclaredDtsField> All() =>
            typeof(DeclaredDtsField).Assembly.GetTypes().Where(t => t.Name == "DtsFields")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .Select(f => f.GetValue(null)).OfType<DeclaredDtsField>();
    }

    public class FieldCollection
    {
        readonly VNProject _project;
        internal FieldCollection(VNProject project) { _project = project; }

        /// <summary>The definition stored in tblDtsFields, or the declared one.</summary>
        public Field GetField(DeclaredDtsField field)
        {
            var rows = _project.DataStore().Table("SELECT tName, nUserField FROM tblDtsFields WHERE nID = @p0", field.ID).Rows;
            string name = rows.Count > 0 ? MqCenUtils.IfNull(rows[0][0]) : field.Name;
            bool userField = rows.Count > 0 ? MqCenUtils.IfNullBoolean(rows[0][1]) : field.UserField;
            return new Field(name, () => userField ? UserChoices() : Choices(field.ID));
        }

        public bool Exists(DeclaredDtsField field) =>
            MqCenUtils.IfNullL(_project.DataStore().Scalar("SELECT COUNT(*) FROM tblDtsFields WHERE nID = @p0", field.ID)) > 0;

        /// <summary>The IDs of the fields, declared or defined, whose value is held in the same column.</summary>
        public int[] GetFieldIDs_SameDBField(Field field)
        {
            var defined = _project.DataStore().Table("SELECT nID FROM tblDtsFields WHERE tName = @p0", field.Name).Rows
                .Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r[0]));
            return DeclaredDtsField.All().Where(f => f.Name == field.Name).Select(f => f.ID).Union(defined).OrderBy(id => id).ToArray();
        }

        List<KeyValuePair<int, string>> Choices(int fieldID) =>
            _project.DataStore().Table("SELECT nID, tName FROM tblPossibleValue WHERE nFieldID = @p0 AND nRuleID IS NULL ORDER BY nID", fieldID).Rows
                .Cast<DataRow>().Select(r => new KeyValuePair<int, string>(MqCenUtils.IfNullL(r[0]), MqCenUtils.IfNull(r[1]))).ToList();

        List<KeyValuePair<int, string>> UserChoices()
        {
            var users = _project.Session.Projects.GetUsersProject().DataStore().Table("SELECT nID, Full_Name FROM tblUser ORDER BY nID").Rows
                .Cast<DataRow>().Select(r => new KeyValuePair<int, string>(MqCenUtils.IfNullL(r[0]), MqCenUtils.IfNull(r[1])));
            return new[] { new KeyValuePair<int, string>(UserMacros.None.ID, UserMacros.None.Name) }.Concat(users).ToList();
        }
    }

    /// <summary>Adds, moves and removes field definitions in tblDtsFields.</summary>
    public class DtsFieldsMgr
    {
        readonly VNProject _project;

        public DtsFieldsMgr(MqCensusSessionCore session, VNProject project) { _project = project; }

        public void Add(DeclaredDtsField field) =>
            _project.DataStore().NonQuery("INSERT OR IGNORE INTO tblDtsFields (nID, tName, tTableName, nUserField) VALUES (@p0, @p1, @p2, @p3)",
                field.ID, field.Name, _project.MainDataTable, field.UserField);

        public void RemoveDefinition(int id) => _project.DataStore().NonQuery("DELETE FROM tblDtsFields WHERE nID = @p0", id);

        /// <summary>Points what refers to field oldID (rule conditions, choices, and with history set the history) at newID.</summary>
        public void UpdateFieldID(int oldID, int newID, bool history)
        {
            var store = _project.DataStore();
            store.NonQuery("UPDATE tblRuleCondition SET nFieldID = @p0 WHERE nFieldID = @p1", newID, oldID);
            store.NonQuery("UPDATE tblPossibleValue SET nFieldID = @p0 WHERE nFieldID = @p1", newID, oldID);
            if (history)
                store.NonQuery("UPDATE tblRevisionHistory SET nModifiedDtsFieldID = @p0 WHERE nModifiedDtsFieldID = @p1", newID, oldID);
        }
    }

    /// <summary>Values to write to a record; a field added again replaces its earlier value.</summary>
    public class FieldValueCollection
    {
        internal readonly List<Tuple<DeclaredDtsField, object, string>> Values = new List<Tuple<DeclaredDtsField, object, string>>();

        public FieldValueCollection(VNProject project) { }

        public void Add(DeclaredDtsField field, object value, string comment = null)
        {
            Values.RemoveAll(v => v.Item1.ID == field.ID);
            Values.Add(Tuple.Create(field, value, comment));
        }
    }

    public class RecordCollection
    {
        readonly VNProject _project;
        internal RecordCollection(VNProject project) { _project = project; }

        VNDataStore Store => _project.DataStore();
        string Table => _project.MainDataTable;

        public QueryEngine QueryEngine => new QueryEngine();

        /// <summary>The record, a UserAccount in the Users project, or null when there is no such row.</summary>
        public DtsRecord GetRecord(int id, bool x = false)
        {
            if (MqCenUtils.IfNullL(Store.Scalar("SELECT COUNT(*) FROM " + Table + " WHERE nID = @p0", id)) == 0)
                return null;
            return Table == "tblUser" ? new UserAccount(_project, id) : new DtsRecord(_project, id);
        }

        int[] IDs(string where, int maxCount = 0, params object[] values) =>
            Store.Table("SELECT nID FROM " + Table + where + " ORDER BY nID" + (maxCount > 0 ? " LIMIT " + maxCount : ""), values).Rows
                .Cast<DataRow>().Select(r => MqCenUtils.IfNullL(r[0])).ToArray();

        public int[] GetIDs(SQLStatementBuilder sql, int maxCount = 0) => IDs(sql.Where, maxCount);
        public int[] GetIDs(string where) => IDs(" WHERE " + where);
        public int[] GetIDs(VNQuery query) => GetIDs(query.ConditionExpressions);

        public int[] GetIDs(ConditionExpressionCollection conditions)
        {
            object[] values;
            string where = conditions.Where(out values);
            return IDs(where, 0, values);
        }

        /// <summary>The records whose column holds the value; none where no record has the column yet.</summary>
        int[] IDsWithValue(string column, string value, int maxCount) =>
            HasColumn(column) ? IDs(" WHERE [" + column + "] = @p0", maxCount, value) : new int[0];

        public int[] GetIDs(DeclaredDtsField field, string value) => IDsWithValue(field.Name, value, 0);

        /// <summary>The first record whose field holds the value, or 0.</summary>
        public int GetID(Field field, string value) => IDsWithValue(field.Name, value, 1).FirstOrDefault();

        public void Update(int id, FieldValueCollection values) => Write(id, values);

        public void Update(int[] ids, FieldValueCollection values)
        {
            foreach (int id in ids)
                Write(id, values);
        }

        public void Delete(int[] ids)
        {
            foreach (int id in ids)
                Store.NonQuery("DELETE FROM " + Table + " WHERE nID = @p0", id);
        }

        /// <summary>The container record with that ID, or null.</summary>
        public VNProject.VNRecord GetContainer(int id) => GetRecord(id);

        /// <summary>The ID a new record takes: the one after the highest.</summary>
        internal int NextID() => MqCenUtils.IfNullL(Store.Scalar("SELECT MAX(nID) FROM " + Table)) + 1;

        internal bool HasColumn(string column) => Store.Columns(Table).Contains(column, StringComparer.OrdinalIgnoreCase);

        /// <summary>Gives the main table the column, as TEXT, when it has none yet.</summary>
        internal void AddColumn(string column)
        {
            if (!HasColumn(column))
                Store.NonQuery("ALTER TABLE " + Table + " ADD COLUMN [" + column + "] TEXT");
        }

        internal string Read(int id, string column) =>
            HasColumn(column) ? MqCenUtils.IfNull(Store.Scalar("SELECT [" + column + "] FROM " + Table + " WHERE nID = @p0", id)) : "";

        /// <summary>
        /// Writes the values to the record, creating the row when missing, and appends one history row per
        /// changed field, all with the record's last revision + 1; choice fields are stored by choice ID and go to
        /// history by choice name. A change sets the record's UpdatedDate to now, unless the values give it.
        /// In the assets project, a change of Allocated_To_Person also sets Status (In_Storage with no user, else
        /// Assigned), unless the values give it.
        /// </summary>
        internal bool Write(int id, FieldValueCollection values)
        {
            var store = Store;
            store.NonQuery("INSERT OR IGNORE INTO " + Table + " (nID) VALUES (@p0)", id);
            int revision = MqCenUtils.IfNullL(store.Scalar("SELECT MAX(nRevisionNumber) FROM tblRevisionHistory WHERE nRecordID = @p0", id)) + 1;
            var fields = _project.Fields;
            var list = values.Values.ToList();
            bool changed = false;
            for (int i = 0; i < list.Count; i++)
            {
                var value = list[i];
                string column = value.Item1.Name;
                AddColumn(column);
                var field = fields.GetField(value.Item1);
                string previous = Read(id, column);
                string current = field.ConvertToChoiceIDIfNeeded(MqCenUtils.IfNull(VNDataStore.DbValue(value.Item2)));
                if (field.ConvertToChoiceIDIfNeeded(previous) == current)
                    continue;
                changed = true;
                store.NonQuery("UPDATE " + Table + " SET [" + column + "] = @p0 WHERE nID = @p1", current, id);
                new DtsRecHistoryChange(_project)
                {
                    DtsRecordID = id, Revision = revision, FieldID = value.Item1.ID,
                    PreviousValue = field.ConvertToChoiceNameIfNeeded(previous), NewValue = field.ConvertToChoiceNameIfNeeded(current),
                    UserName = _project.Session.GetUserName(), TimeStamp = DateTime.Now, Comment = value.Item3,
                    SourceIP = _project.Session.SessionContext.ClientIPAddress
                }.Add();
                if (_project.ID == (int)VNProject.ProjTemplate.Asset && column == Asset.DtsFields.Allocated_To_Person.Name && !Gives(list, Asset.DtsFields.Status))
                    list.Add(Tuple.Create(Asset.DtsFields.Status, (object)(current == UserMacros.None.ID.ToString() ? Asset.StatusLifeCycle.In_Storage : Asset.StatusLifeCycle.Assigned), value.Item3));
            }
            if (changed && !Gives(list, Asset.DtsFields.UpdatedDate))
            {
                AddColumn(Asset.DtsFields.UpdatedDate.Name);
                store.NonQuery("UPDATE " + Table + " SET [" + Asset.DtsFields.UpdatedDate.Name + "] = @p0 WHERE nID = @p1", DateTime.Now, id);
            }
            return true;
        }

        static bool Gives(List<Tuple<DeclaredDtsField, object, string>> values, DeclaredDtsField field) => values.Any(v => v.Item1.ID == field.ID);
    }

    public class DtsRecord : VNProject.VNRecord
    {
        internal readonly VNProject Project;

        internal DtsRecord(VNProject project, int id)
        {
            Project = project;
            ID = id;
        }

        public DtsRecHistory History => new DtsRecHistory(Project, ID);
        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection(Project);
        public string GetFieldValueS(DeclaredDtsField field) => Project.Records.Read(ID, field.Name);
        public int GetFieldValueL(DeclaredDtsField field) => MqCenUtils.IfNullL(GetFieldValueS(field));
        public MultiChoiceValue GetFieldValueMC(DeclaredDtsField field) => new MultiChoiceValue(GetFieldValueS(field));
        public bool Update(FieldValueCollection values) => Project.Records.Write(ID, values);

        public void UpdateField(DeclaredDtsField field, object value, string comment)
        {
            var values = FieldValuesToSave();
            values.Add(field, value, comment);
            Update(values);
        }
    }

    /// <summary>The choice names of a multi-choice field, kept one a line.</summary>
    public class MultiChoiceValue
    {
        readonly List<string> _names;

        internal MultiChoiceValue(string value) { _names = value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }

        public void Add(string value)
        {
            if (!_names.Contains(value))
                _names.Add(value);
        }
        public string GetValue() => string.Join("\n", _names);
        public IEnumerable<int> ValueIDs(Field field) => _names.Select(field.ChoiceID).Where(id => id != 0);
    }

    /// <summary>One row of tblRevisionHistory: one field's change in one revision of a record.</summary>
    public class DtsRecHistoryChange
    {
        readonly VNProject _project;

        public DtsRecHistoryChange(VNProject project) { _project = project; }

        public int DtsRecordID { get; set; }
        public int Revision { get; set; }
        public int FieldID { get; set; }
        public string PreviousValue { get; set; }
        public string NewValue { get; set; }
        public string UserName { get; set; }
        public DateTime TimeStamp { get; set; }
        public string SourceIP { get; set; }
        public string SourceName { get; set; }
        internal string Comment { get; set; }

        public void Add() =>
            _project.DataStore().NonQuery("INSERT INTO tblRevisionHistory (nRecordID, nRevisionNumber, nModifiedDtsFieldID, tPreviousValue, tCurrentValue, " +
                "tName, dDate, tSourceIP, tSourceName, tComment) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                DtsRecordID, Revision, FieldID, PreviousValue, NewValue, UserName, TimeStamp, SourceIP, SourceName, Comment);

        /// <summary>Reads the columns the row holds.</summary>
        public void Load(DataRow row)
        {
            var columns = row.Table.Columns;
            Func<string, string> get = c => columns.Contains(c) ? MqCenUtils.IfNull(row[c]) : null;
            DtsRecordID = MqCenUtils.IfNullL(get("nRecordID"));
            Revision = MqCenUtils.IfNullL(get("nRevisionNumber"));
            FieldID = MqCenUtils.IfNullL(get("nModifiedDtsFieldID"));
            PreviousValue = get("tPreviousValue");
            NewValue = get("tCurrentValue");
            UserName = get("tName");
            SourceIP = get("tSourceIP");
            SourceName = get("tSourceName");
            Comment = get("tComment");
            DateTime date;
            if (DateTime.TryParse(get("dDate"), out date))
                TimeStamp = date;
        }

        /// <summary>
        /// Sets the field of the change's record back to the change's previous value, unless a later
        /// change to the field was made by someone other than user; msg says what is done, or in simulation what would be,
        /// and nothing is written then. True when it wrote.
        /// </summary>
        public static bool RevertStatusToASpecificChange_IfNotChangedByUser(DeclaredDtsField field, DtsRecHistoryChange change, bool runSimulation,
            string user, ref string msg, VNProject project, bool x)
        {
            string record = "Record " + change.DtsRecordID + ": " + field.Name;
            var later = Select(project, "nRecordID = @p0 AND nModifiedDtsFieldID = @p1 AND nRevisionNumber > @p2 AND tName <> @p3",
                change.DtsRecordID, field.ID, change.Revision, user).FirstOrDefault();
            if (later != null)
            {
                msg += record + " left as it is: changed later by " + later.UserName + " in revision " + later.Revision + "\n";
                return false;
            }
            msg += record + (runSimulation ? " would be" : " is") + " set back to '" + change.PreviousValue + "'\n";
            if (runSimulation)
                return false;
            var values = new FieldValueCollection(project);
            values.Add(field, change.PreviousValue);
            return project.Records.Write(change.DtsRecordID, values);
        }

        internal static List<DtsRecHistoryChange> Select(VNProject project, string where, params object[] values) =>
            project.DataStore().Table("SELECT * FROM tblRevisionHistory WHERE " + where + " ORDER BY nRecordID, nRevisionNumber, nID", values).Rows
                .Cast<DataRow>().Select(r => { var c = new DtsRecHistoryChange(project); c.Load(r); return c; }).ToList();
    }

    /// <summary>Queries on the history of a project's records.</summary>
    public class DtsRecHistoryQuery
    {
        readonly VNProject _project;

        public DtsRecHistoryQuery(VNProject project) { _project = project; }

        public List<DtsRecHistoryChange> Changes { get; private set; } = new List<DtsRecHistoryChange>();

        /// <summary>The condition on the fields, whose IDs follow the first parameters (@p0, @p1) as values.</summary>
        static string In(int[] fieldIDs) => "nModifiedDtsFieldID IN (" + string.Join(",", fieldIDs.Select((_, i) => "@p" + (i + 2))) + ")";

        List<DtsRecHistoryChange> Select(string where, object p0, object p1, int[] fieldIDs) =>
            DtsRecHistoryChange.Select(_project, where + " AND " + In(fieldIDs), new[] { p0, p1 }.Concat(fieldIDs.Cast<object>()).ToArray());

        /// <summary>
        /// Loads the changes dated from the given date, of one record (any when 0), to the given fields,
        /// that also meet the condition text; maxCount above 0 keeps the first ones.
        /// </summary>
        public void Load(DateTime from, int recordID, int[] fieldIDs, string condition = null, int maxCount = 0)
        {
            string where = "dDate >= @p0 AND (@p1 = 0 OR nRecordID = @p1)" + (string.IsNullOrWhiteSpace(condition) ? "" : " AND (" + condition + ")");
            Changes = Select(where, from, recordID, fieldIDs);
            if (maxCount > 0)
                Changes = Changes.Take(maxCount).ToList();
        }

        public List<DtsRecHistoryChange> Query(int recordID, int fieldID, int revision) =>
            DtsRecHistoryChange.Select(_project, "nRecordID = @p0 AND nModifiedDtsFieldID = @p1 AND nRevisionNumber = @p2", recordID, fieldID, revision);

        /// <summary>The record's first change to one of the fields in that revision or a later one.</summary>
        public DtsRecHistoryChange GetOldestChangeGTERevision(int recordID, int revision, int[] fieldIDs) =>
            Select("nRecordID = @p0 AND nRevisionNumber >= @p1", recordID, revision, fieldIDs).FirstOrDefault();

        /// <summary>The latest change before the date that set one of the fields to the value.</summary>
        public DtsRecHistoryChange GetMostRecentBeforeDate_FieldChangedToValue(DateTime date, int[] fieldIDs, string value) =>
            Select("dDate < @p0 AND tCurrentValue = @p1", date, value, fieldIDs)
                .OrderBy(c => c.TimeStamp).LastOrDefault();
    }

    /// <summary>The history of one record.</summary>
    public class DtsRecHistory
    {
        readonly VNProject _project;
        readonly int _recordID;

        internal DtsRecHistory(VNProject project, int recordID)
        {
            _project = project;
            _recordID = recordID;
        }

        List<DtsRecHistoryChange> Changes(string condition) =>
            DtsRecHistoryChange.Select(_project, "nRecordID = @p0" + (string.IsNullOrWhiteSpace(condition) ? "" : " AND (" + condition + ")"), _recordID);

        /// <summary>The latest change to any field that meets the condition text, or null.</summary>
        public DtsRecHistoryChange GetMostRecentChange(string condition) => Changes(condition).LastOrDefault();

        /// <summary>The latest change to the field that meets the condition text, or null.</summary>
        public DtsRecHistoryChange GetMostRecentChange(DeclaredDtsField field, string condition) => Changes(condition).LastOrDefault(c => c.FieldID == field.ID);

        /// <summary>The revision of the latest change to the field, or 0.</summary>
        public int LastRevisionNumber(int fieldID) => Changes(null).Where(c => c.FieldID == fieldID).Select(c => c.Revision).DefaultIfEmpty(0).Max();

        public List<DtsRecHistoryChange> QueryChanges(int revision, DeclaredDtsField field) =>
            Changes(null).Where(c => c.Revision == revision && c.FieldID == field.ID).ToList();
    }
}
