// Stand-in for the product framework's MqCenCore session: a session is a folder, a project one SQLite database in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>The logon info file: lines User=name and CenSessionFile=session folder.</summary>
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string file)
        {
            var values = File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            User = values.TryGetValue("User", out var user) ? user : "";
            CenSessionFile = values.TryGetValue("CenSessionFile", out var folder) ? folder : "";
        }

        public string User { get; }
        public string CenSessionFile { get; }

        /// <summary>The file that the environment variable VN_LOGON_INFO names.</summary>
        public static string GetServiceLogonInfoFile() => Environment.GetEnvironmentVariable("VN_LOGON_INFO");
    }

    public class SessionContext
    {
        public string ClientIPAddress => IPAddress.Loopback.ToString();
        public Guid SessionID { get; } = Guid.NewGuid();
    }

    public class MqCensusSessionCore
    {
        string _user;
        internal string Folder { get; private set; }

        /// <summary>Opens the session folder; sign-in is not rebuilt, so the key is not checked.</summary>
        public void OpenTrustedSession(string user, string cenSessionFile, string key)
        {
            if (!Directory.Exists(cenSessionFile))
                throw new DirectoryNotFoundException("No session folder " + cenSessionFile);
            _user = user;
            Folder = Path.GetFullPath(cenSessionFile);
            MqEventLog.Folder = Folder;
        }

        public string GetUserName() => _user;
        public string PublicURL() => "http://localhost/";
        public SessionContext SessionContext { get; } = new SessionContext();
        public ProjectCollection Projects => new ProjectCollection(this);
        public UserAccountCollection UserAccounts => new UserAccountCollection(this);
        public AssetCollection AssetCollection => new AssetCollection(this);
        public ConfigurationItemCollection ConfigurationItems => new ConfigurationItemCollection(this);
        public LocationCollection Locations => new LocationCollection();

        public VNProject OpenProject(VNProject.ProjTemplate template) => Projects.Get(template);

        public VNProject OpenProject(int projectID, bool openIfClosed = false) =>
            Enum.IsDefined(typeof(VNProject.ProjTemplate), projectID) ? Projects.Get((VNProject.ProjTemplate)projectID) : null;
    }

    /// <summary>The project databases in the session folder.</summary>
    public class ProjectCollection : IEnumerable<VNProject>
    {
        readonly MqCensusSessionCore _session;
        internal ProjectCollection(MqCensusSessionCore session) { _session = session; }

        /// <summary>Opens the template's project, named by the template's first name, creating its database when missing.</summary>
        public VNProject Get(VNProject.ProjTemplate template) =>
            new VNProject(_session, (int)template, typeof(VNProject.ProjTemplate).GetFields(BindingFlags.Public | BindingFlags.Static)
                .First(f => (VNProject.ProjTemplate)f.GetValue(null) == template).Name);

        /// <summary>An existing project by name, or null.</summary>
        public VNProject Get(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || !File.Exists(Path.Combine(_session.Folder, name + ".db")))
                return null;
            VNProject.ProjTemplate template;
            return new VNProject(_session, Enum.TryParse(name, out template) ? (int)template : 0, name);
        }

        public VNProject GetHelpDeskProject() => Get(VNProject.ProjTemplate.BRAVOVIOHelpDesk);
        public VNProject GetResourcesProject() => Get(VNProject.ProjTemplate.Asset);
        public VNProject GetUsersProject() => Get(VNProject.ProjTemplate.Users);

        public IEnumerator<VNProject> GetEnumerator() =>
            Directory.GetFiles(_session.Folder, "*.db").OrderBy(f => f).Select(f => Get(Path.GetFileNameWithoutExtension(f))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class VNProject
    {
        /// <summary>A template's value is its project's ID, its name the project's name.</summary>
        public enum ProjTemplate
        {
            Configuration = 1, Tbl_DTS = 2, BRAVOVIOHelpDesk = 3, Users = 8, Asset = 15, AssetTracking = Asset, Hardware = Asset,
            AssetsIntegrations = 20, GoogleIntegrations = 21, CMIDBATest = 30, AssetProvisioning = 31
        }

        public class VNRecord : VNDBUtils.VNRecord
        {
            /// <summary>Writes to the record, in one update, the values that the rule's actions (tblRuleAction rows: declared field ID, value) set.</summary>
            public void ExecuteRuleActions(int ruleID)
            {
                var record = (DtsRecord)this;
                var values = record.FieldValuesToSave();
                foreach (DataRow action in record.Project.DataStore().Table("SELECT nFieldID, tValue FROM tblRuleAction WHERE nRuleID = @p0 ORDER BY nID", ruleID).Rows)
                    values.Add(DeclaredDtsField.All().First(f => f.ID == MqCenUtils.IfNullL(action[0])), action[1], "Rule " + ruleID);
                record.Update(values);
            }
        }

        readonly VNDataStore _store;

        internal VNProject(MqCensusSessionCore session, int id, string name)
        {
            Session = session;
            ID = id;
            Name = name;
            _store = new VNDataStore(Path.Combine(session.Folder, name + ".db"));
        }

        internal int ID { get; }
        public string Name { get; }
        public MqCensusSessionCore Session { get; }

        /// <summary>The table that holds the project's records: user accounts in the Users project, tblDts elsewhere.</summary>
        public string MainDataTable => ID == (int)ProjTemplate.Users ? "tblUser" : "tblDts";

        public FieldCollection Fields => new FieldCollection(this);
        public RecordCollection Records => new RecordCollection(this);
        public QueryCollection Queries => new QueryCollection(this);
        public ReportCollection Reports => new ReportCollection(this);

        public VNDataStore DataStore(VNDataStore.DataStoreType type = VNDataStore.DataStoreType.MqMsSql) => _store;
        public DataSet ExecuteQuery(string sql) => _store.ExecuteQuery(sql);
        public DataSet ExecuteQuery(SQLStatementBuilder sql) => _store.ExecuteQuery(sql.ToString());
        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection(this);

        // Statements open and close their own connection and nothing is cached, so opening,
        // closing and reloading a project have nothing to do.
        public void Open() { }
        public void Close() { }
        public void Reload() { }
    }

    public class QueryCollection
    {
        readonly VNProject _project;
        internal QueryCollection(VNProject project) { _project = project; }

        public VNQuery Get(int id) => Find("nID = @p0", id);
        public VNQuery Get(string name) => Find("tName = @p0", name);
        public VNQuery Get(QryTemplate template) => Get((int)template);

        VNQuery Find(string condition, object value)
        {
            var rows = _project.DataStore().Table("SELECT tCondition FROM tblQuery WHERE " + condition, value).Rows;
            return rows.Count == 0 ? null : new VNQuery(MqCenUtils.IfNull(rows[0][0]));
        }
    }

    /// <summary>A stored query: the condition on the project's main table that selects its records.</summary>
    public class VNQuery
    {
        internal VNQuery(string condition) { ConditionExpressions = new ConditionExpressionCollection(condition); }
        public ConditionExpressionCollection ConditionExpressions { get; }
    }

    public enum QryTemplate { GroupsGoogle = 1 }
    public enum QueryStyle { ReturnQueryResult }

    /// <summary>Conditions on a project's fields, joined by AND.</summary>
    public class ConditionExpressionCollection
    {
        readonly List<string> _conditions = new List<string>();
        readonly List<object> _values = new List<object>();

        public ConditionExpressionCollection() { }
        internal ConditionExpressionCollection(string condition) { if (!string.IsNullOrWhiteSpace(condition)) _conditions.Add("(" + condition + ")"); }

        public void AndEquals(Field field, object value) => Add(field, "=", value);
        public void AndGTE(Field field, object value) => Add(field, ">=", value);

        void Add(Field field, string op, object value)
        {
            _conditions.Add("[" + field.Name + "] " + op + " @p" + _values.Count);
            _values.Add(value);
        }

        public ConditionExpressionCollection Clone()
        {
            var copy = new ConditionExpressionCollection();
            copy._conditions.AddRange(_conditions);
            copy._values.AddRange(_values);
            return copy;
        }

        /// <summary>The WHERE text (parameters @p0...) and its values.</summary>
        internal string Where(out object[] values)
        {
            values = _values.ToArray();
            return _conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _conditions);
        }
    }

    public class QueryEngine
    {
        public string GetSQLStatement(ConditionExpressionCollection conditions, object a, QueryStyle style, bool b, object c, int d) => throw new NotImplementedException();
    }
}
