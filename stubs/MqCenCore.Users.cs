// Stand-in for the product framework's MqCenCore user accounts: the records of the Users project (tblUser).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class BuiltinUser
    {
        internal BuiltinUser(int id, string userName)
        {
            ID = id;
            UserName = userName;
        }

        public int ID { get; }
        public string UserName { get; }
    }

    public class UserMacro
    {
        internal UserMacro(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }
    }

    public static class UserMacros
    {
        /// <summary>No user: an empty user field reads as its ID.</summary>
        public static readonly UserMacro None = new UserMacro(0, "<None>");
    }

    public class UserAccount : DtsRecord
    {
        public enum SecurityType { VIZOR }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(501, "Full_Name");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(502, "Location");
            public static readonly DeclaredDtsField Country = new DeclaredDtsField(503, "Country");
            public static readonly DeclaredDtsField City = new DeclaredDtsField(504, "City");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(505, "Category");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(506, "EmployeeID");
            internal static readonly DeclaredDtsField UserName = new DeclaredDtsField(507, "UserName");
            internal static readonly DeclaredDtsField WorkTeam = new DeclaredDtsField(530, "WorkTeam");
        }

        public static class BuiltinUsers
        {
            public static readonly BuiltinUser Administrator = new BuiltinUser(1, "administrator");
            public static readonly BuiltinUser Issue_Agent = new BuiltinUser(2, "issueagent");
            public static readonly BuiltinUser VSupport = new BuiltinUser(3, "vsupport");
            public static readonly BuiltinUser HelpDesk_Analyst = new BuiltinUser(4, "helpdesk.analyst");
            public static readonly BuiltinUser Brenda_Waters = new BuiltinUser(5, "brenda.waters");
            public static readonly BuiltinUser Chris_Hubbard = new BuiltinUser(6, "chris.hubbard");
            public static readonly BuiltinUser Daniel_Ambler = new BuiltinUser(7, "daniel.ambler");
            public static readonly BuiltinUser Donald_Nathan = new BuiltinUser(8, "donald.nathan");
            public static readonly BuiltinUser Robert_Green = new BuiltinUser(9, "robert.green");
        }

        internal UserAccount(VNProject project, int id) : base(project, id) { }

        public DtsRecord DtsRecUser => this;
        public string Name => GetFieldValueS(DtsFields.UserName);
        public string FullName => GetFieldValueS(DtsFields.Full_Name);

        /// <summary>Replaces each [work team members:team] macro of the formula with the list of IDs of the users whose WorkTeam is that team.</summary>
        public string ResolveFormula(string formula, object a, int b, int c) =>
            Regex.Replace(formula, @"\[work team members:([^\]]*)\]", m => FilterFormula.BuildListOfIDs(Project.Records.GetIDs(DtsFields.WorkTeam, m.Groups[1].Value)));

        public static bool ValueIsEmptyOrNone(string value) => string.IsNullOrWhiteSpace(value) || value == UserMacros.None.Name;
    }

    /// <summary>The session's user accounts.</summary>
    public class UserAccountCollection
    {
        readonly MqCensusSessionCore _session;
        internal UserAccountCollection(MqCensusSessionCore session) { _session = session; }

        VNProject Users => _session.Projects.GetUsersProject();

        public UserAccount Get(int id) => Users.Records.GetRecord(id) as UserAccount;

        UserAccount First(string where, params object[] values)
        {
            var rows = Users.DataStore().Table("SELECT nID FROM tblUser WHERE " + where + " ORDER BY nID LIMIT 1", values).Rows;
            return rows.Count == 0 ? null : Get(MqCenUtils.IfNullL(rows[0][0]));
        }

        bool Has(string column) => Users.Records.HasColumn(column);

        /// <summary>The first account whose full name or user name is the name (every account is a VIZOR account).</summary>
        public UserAccount FirstWithName(string name, UserAccount.SecurityType securityType) =>
            First("Full_Name = @p0" + (Has("UserName") ? " OR UserName = @p0" : ""), name);

        /// <summary>The first account whose ID, full name, user name or employee ID is the key.</summary>
        public UserAccount FirstWithAnyKey(string key) =>
            First("CAST(nID AS TEXT) = @p0 OR Full_Name = @p0" + (Has("UserName") ? " OR UserName = @p0" : "")
                + (Has("EmployeeID") ? " OR EmployeeID = @p0" : ""), key);

        /// <summary>The account of the first row the statement returns, by its nID.</summary>
        public UserAccount FindFirst(SQLStatement sql)
        {
            var rows = Users.DataStore().Table(sql.GetSQL()).Rows;
            return rows.Count == 0 ? null : Get(MqCenUtils.IfNullL(rows[0]["nID"]));
        }
    }
}
