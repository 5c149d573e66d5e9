// Stand-in for the product framework's VNDBUtils data layer: a project's SQLite database, SQL building, fields.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using MqCenCore;
using MqUtilsNET;

namespace VNDBUtils
{
    /// <summary>One project's database; every data store type of a project is this same database.</summary>
    public class VNDataStore
    {
        public enum DataStoreType { MqMsSql, Configuration, UserDtsTable, CachedDbReadOnly }

        const string Schema = @"
CREATE TABLE IF NOT EXISTS tblDts (nID INTEGER PRIMARY KEY, mDetailedDescription TEXT, nSubmitterID TEXT, nServiceTypeID TEXT, tBriefDescription TEXT, Asset_Sub_status TEXT);
CREATE TABLE IF NOT EXISTS tblUser (nID INTEGER PRIMARY KEY, Full_Name TEXT);
CREATE TABLE IF NOT EXISTS tblRevisionHistory (nID INTEGER PRIMARY KEY, nRecordID INTEGER, nRevisionNumber INTEGER, nModifiedDtsFieldID INTEGER,
  tPreviousValue TEXT, tCurrentValue TEXT, tName TEXT, dDate TEXT, tSourceIP TEXT, tSourceName TEXT, tComment TEXT);
CREATE TABLE IF NOT EXISTS tblDtsFields (nID INTEGER PRIMARY KEY, tName TEXT, tTableName TEXT, nDestinationTabID INTEGER, nUserField INTEGER);
CREATE TABLE IF NOT EXISTS tblTabs (nID INTEGER PRIMARY KEY, tSubFormName TEXT);
CREATE TABLE IF NOT EXISTS tblRule (nID INTEGER PRIMARY KEY, tName TEXT);
CREATE TABLE IF NOT EXISTS tblRuleCondition (nID INTEGER PRIMARY KEY, nRuleID INTEGER, nFieldID INTEGER, tValue TEXT);
CREATE TABLE IF NOT EXISTS tblRuleAction (nID INTEGER PRIMARY KEY, nRuleID INTEGER, nFieldID INTEGER, tValue TEXT);
CREATE TABLE IF NOT EXISTS tblPossibleValue (nID INTEGER PRIMARY KEY, nRuleID INTEGER, nFieldID INTEGER, tName TEXT);
CREATE TABLE IF NOT EXISTS tblUIElement_Rule (nID INTEGER PRIMARY KEY, nRuleID INTEGER, tElement TEXT);
CREATE TABLE IF NOT EXISTS tblQuery (nID INTEGER PRIMARY KEY, tName TEXT, tCondition TEXT);";

        /// <summary>Dates are stored as text that sorts as they do, with the fraction of a second where there is one.</summary>
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";
        static readonly HashSet<string> Created = new HashSet<string>();
        readonly string _file;

        internal VNDataStore(string file)
        {
            _file = file;
            lock (Created)
                if (Created.Add(file))
                    NonQuery(Schema);
        }

        /// <summary>How a value is stored: dates as text, enums as numbers, booleans as 1 or 0.</summary>
        internal static object DbValue(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat);
            if (value is Enum) return Convert.ToInt32(value);
            if (value is bool) return (bool)value ? 1 : 0;
            return value;
        }

        /// <summary>SQL Server's SELECT TOP n ... becomes SQLite's SELECT ... LIMIT n.</summary>
        internal static string Rewrite(string sql)
        {
            var m = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? "SELECT " + m.Groups[2].Value + " LIMIT " + m.Groups[1].Value : sql;
        }

        T Run<T>(string sql, object[] args, Func<SqliteCommand, T> run)
        {
            using (var con = new SqliteConnection("Data Source=" + _file + ";Version=3;"))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = Rewrite(sql);
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + i, DbValue(args[i]));
                    return run(cmd);
                }
            }
        }

        internal DataTable Table(string sql, params object[] args) => Run(sql, args, cmd =>
        {
            var table = new DataTable();
            using (var reader = cmd.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    table.Columns.Add(table.Columns.Contains(name) ? name + i : name, typeof(object));
                }
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        });

        internal object Scalar(string sql, params object[] args) => Run(sql, args, cmd => cmd.ExecuteScalar());

        internal int NonQuery(string sql, params object[] args) => Run(sql, args, cmd => cmd.ExecuteNonQuery());

        internal List<string> Columns(string table) =>
            Table("PRAGMA table_info([" + table + "])").Rows.Cast<DataRow>().Select(r => (string)r["name"]).ToList();

        public DataSet ExecuteQuery(string sql)
        {
            var ds = new DataSet();
            ds.Tables.Add(Table(sql));
            return ds;
        }

        public object ExecuteScalar(string sql) => Scalar(sql);
        public object ExecuteScalar(SQLStatementBuilder sql) => Scalar(sql.ToString());
        public int ExecuteNonQuery(SQLStatementBuilder sql) => NonQuery(sql.ToString());
        public string[] ExecuteScalarList(SQLStatement sql) => Table(sql.GetSQL()).Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNull(r[0])).ToArray();
        public int GetCount(SQLStatement sql) => MqCenUtils.IfNullL(Scalar(sql.GetCountSQL().GetSQL()));
        public int GetRowCount(SQLStatementBuilder sql) => GetCount(sql.GetSQL());
    }

    public class DBTable
    {
        readonly VNDataStore _store;
        readonly string _name;

        public DBTable(VNDataStore dataStore, string tableName)
        {
            _store = dataStore;
            _name = tableName;
        }

        public bool Exists() => MqCenUtils.IfNullL(_store.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@p0 COLLATE NOCASE", _name)) > 0;
    }

    /// <summary>A statement's text, kept in parts so that a count can be made of it.</summary>
    public class SQLStatement
    {
        readonly string _select, _from, _where;

        internal SQLStatement(string select, string from, string where)
        {
            _select = select;
            _from = from;
            _where = where;
        }

        public string GetSQL() => _select + _from + _where;
        public SQLStatement GetCountSQL() => new SQLStatement("SELECT COUNT(*)", _from, _where);
    }

    /// <summary>Builds SQL text; values are written into it as quoted literals, quotes doubled.</summary>
    public class SQLStatementBuilder
    {
        string _start = "", _from = "";
        readonly List<string> _sets = new List<string>();
        readonly List<string> _conditions = new List<string>();

        internal static string Literal(object value)
        {
            object v = VNDataStore.DbValue(value);
            return v is DBNull ? "NULL" : "'" + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }

        public void Select(string field, string table, int top = 0) => Select(table, top, field);
        public void Select(string[] fields, string table) => Select(table, 0, fields);
        public void SelectAll(string table) => Select(table, 0, "*");

        public void Select(string table, int top, params string[] fields)
        {
            _start = "SELECT " + (top > 0 ? "TOP " + top + " " : "") + string.Join(", ", fields);
            _from = " FROM " + table;
        }

        public void Start_Update(string table) => _start = "UPDATE " + table;
        public void Start_Delete(string table) => _start = "DELETE FROM " + table;
        public void AddUpdateSet(string field, object value) => _sets.Add(field + " = " + Literal(value));

        public void AddEqualCondition(string field, object value) => _conditions.Add(field + " = " + Literal(value));
        public void AddEqualCondition(DeclaredDtsField field, object value) => AddEqualCondition(field.Name, value);
        public void AddNotEqualCondition(string field, object value) => _conditions.Add(field + " <> " + Literal(value));
        public void AddNotEqualCondition(DeclaredDtsField field, object value) => AddNotEqualCondition(field.Name, value);
        public void AddGTECondition(string field, object value) => _conditions.Add(field + " >= " + Literal(value));
        public void AddGTECondition(DeclaredDtsField field, object value) => AddGTECondition(field.Name, value);
        public void AddLTCondition(string field, object value) => _conditions.Add(field + " < " + Literal(value));
        public void AddINCondition(string field, string values) => _conditions.Add(field + " IN (" + values + ")");
        public void AddCondition_IsNotNull(string field) => _conditions.Add(field + " IS NOT NULL");
        public void AndToWhere_Simple(string condition) => _conditions.Add(condition);

        /// <summary>The conditions joined by AND, without the WHERE keyword.</summary>
        public string WhereCondition => string.Join(" AND ", _conditions);
        public string Where => _conditions.Count > 0 ? " WHERE " + WhereCondition : "";

        public SQLStatement GetSQL() =>
            new SQLStatement(_start + (_sets.Count > 0 ? " SET " + string.Join(", ", _sets) : ""), _from, Where);

        public override string ToString() => GetSQL().GetSQL();
    }

    public class VNDataRow
    {
        public VNDataRow(DataRow row) { DataRow = row; }
        public DataRow DataRow { get; }
        public void Set(int column, object value) => DataRow[column] = value;
        public static string Get(DataRow row, string column) => MqCenUtils.IfNull(row[column]);
        public static int GetL(DataRow row, string column) => MqCenUtils.IfNullL(row[column]);
    }

    /// <summary>A field's definition: its ID, its column (Name) and, for a choice field, its choices.</summary>
    public class Field
    {
        public const string TBL_DTS_FIELDS = "tblDtsFields";
        public const string FLD_TAB_ID = "nDestinationTabID";

        readonly Func<List<KeyValuePair<int, string>>> _choices;

        internal Field(string name, Func<List<KeyValuePair<int, string>>> choices)
        {
            Name = name;
            _choices = choices;
        }

        public string Name { get; }
        public ChoiceValueCollection ChoiceValues => new ChoiceValueCollection(_choices());

        /// <summary>A choice's ID becomes its name (an empty value is ID 0: a user field's None); any other value stays as it is.</summary>
        public string ConvertToChoiceNameIfNeeded(string value)
        {
            int id = 0;
            if (value != "" && !int.TryParse(value, out id))
                return value;
            var choice = _choices().FirstOrDefault(c => c.Key == id);
            return choice.Value ?? value;
        }

        internal int ChoiceID(string name) => _choices().FirstOrDefault(c => c.Value == name).Key;

        /// <summary>A choice's name becomes its ID, and an empty value the ID of choice 0 (a user field's None) where there is one; any other value stays as it is.</summary>
        internal string ConvertToChoiceIDIfNeeded(string value)
        {
            int id;
            if (int.TryParse(value, out id))
                return value;
            var choice = _choices().FirstOrDefault(c => value == "" ? c.Key == 0 : c.Value == value);
            return choice.Value == null ? value : choice.Key.ToString();
        }
    }

    public class ChoiceValueCollection
    {
        readonly List<KeyValuePair<int, string>> _choices;
        internal ChoiceValueCollection(List<KeyValuePair<int, string>> choices) { _choices = choices; }
        public string GetName(int index) => _choices[index].Value;
        internal IEnumerable<string> Names => _choices.Select(c => c.Value);
    }

    /// <summary>A row of a project's main table.</summary>
    public class VNRecord
    {
        public int ID { get; protected set; }
    }
}
