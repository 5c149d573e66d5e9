/*
 * Runs single check and task routines against a fresh test session, then asserts on the database
 * rows and event log they leave behind. Each test seeds records through the Sql, Write and Users
 * helpers and calls one routine on a test executer or helper class. It then reads the results back
 * as comma-joined strings with Values or Log. Users must run before any routine that looks up
 * accounts, because it adds the UserName and extra columns to tblUser before inserting rows.
 * AnswerNextBox is started before a routine that opens a WinForms box, so the box gets answered
 * while the routine waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MqCenCore;
using Xunit;

namespace VNConfigUtils.Tests
{
    public class CheckTests
    {
        /// <summary>
        /// Runs a statement straight through the project's data store and discards the scalar
        /// result, so it serves for inserts, updates and schema changes.
        /// </summary>
        static void Sql(VNProject project, string sql) => project.DataStore().ExecuteScalar(sql);

        /// <summary>
        /// Joins the first column of every result row with commas, so a one-row aggregate comes
        /// back as its bare value and an empty result as "".
        /// </summary>
        static string Values(VNProject project, string sql) =>
            string.Join(",", project.ExecuteQuery(sql).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()));

        /// <summary>
        /// Gathers all the pairs into one save set and updates record id with a single call; the
        /// tests also use it on IDs that have no row yet, and later count those rows.
        /// </summary>
        static void Write(VNProject project, int id, params (DeclaredDtsField field, object value)[] values)
        {
            var fv = project.FieldValuesToSave();
            foreach (var v in values)
                fv.Add(v.field, v.value);
            project.Records.Update(id, fv);
        }

        /// <summary>User accounts (ID, user name, and an extra column's value) in the session's Users project.</summary>
        static void Users(MqCensusSessionCore session, string column, params (BuiltinUser user, string value)[] users)
        {
            var project = session.Projects.GetUsersProject();
            // Both columns are added on every call, so each session calls this only once; the
            // extra column name goes into the SQL text unchanged.
            Sql(project, "ALTER TABLE tblUser ADD COLUMN UserName TEXT; ALTER TABLE tblUser ADD COLUMN " + column + " TEXT");
            foreach (var u in users)
                Sql(project, $"INSERT INTO tblUser (nID, Full_Name, UserName, {column}) VALUES ({u.user.ID}, 'Name {u.user.ID}', '{u.user.UserName}', '{u.value}')");
        }

        /// <summary>
        /// Returns "" when no log file exists, so a DoesNotContain check on an untouched folder
        /// still passes.
        /// </summary>
        static string Log(string folder) => File.Exists(Path.Combine(folder, "EventLog.txt")) ? File.ReadAllText(Path.Combine(folder, "EventLog.txt")) : "";

        [Fact]
        public void GoogleActions_GoToTheFirstThirtyAssetsOfQuery35()
        {
            var assets = TestSession.Open(out _).Projects.GetResourcesProject();
            // Query 35's condition matches serials starting with G; the doubled quotes are the SQL
            // escape for the quotes inside the literal.
            Sql(assets, "INSERT INTO tblQuery (nID, tName, tCondition) VALUES (35, 'Google', 'SerialNumber LIKE ''G%''')");
            // Writes 31 matching records, one more than the expected thirty, so the cutoff shows;
            // record 40's serial does not match.
            for (int id = 1; id <= 31; id++)
                Write(assets, id, (Asset.DtsFields.SerialNumber, "G" + id));
            Write(assets, 40, (Asset.DtsFields.SerialNumber, "X"));

            Assert.True(new TestTaskExecuter().CreateGoogleActionsToExecute());

            Assert.Equal(string.Concat(Enumerable.Repeat("1", 12).Concat(Enumerable.Repeat("2", 10)).Concat(Enumerable.Repeat("3", 8))) + "--",
                Values(assets, "SELECT group_concat(IFNULL(ToDoActions, '-'), '') FROM (SELECT ToDoActions FROM tblDts ORDER BY nID)"));
            // The thirty records given actions are the ones expected to carry IntegrationSource 1.
            Assert.Equal("30", Values(assets, "SELECT COUNT(*) FROM tblDts WHERE IntegrationSource = '1'"));
        }

        [Fact]
        public void AutoAssignFromRecentUser_AssignsOnlyOnceRecentUsersHaveStoodTwoDays()
        {
            // Each pass opens its own session, so the backdated history of the first pass cannot
            // carry into the second.
            foreach (bool oldHistory in new[] { true, false })
            {
                var session = TestSession.Open(out _);
                Users(session, "Category", (UserAccount.BuiltinUsers.Donald_Nathan, ""), (UserAccount.BuiltinUsers.Chris_Hubbard, ""));
                var assets = session.Projects.GetResourcesProject();
                // The asset starts unallocated with Status 1 and a RecentUsers address for user 8.
                Write(assets, 5, (Asset.DtsFields.SerialNumber, "S4NB115"), (Asset.DtsFields.RecentUsers, "donald.nathan@yourcompany"),
                    (Asset.DtsFields.Status, 1), (Asset.DtsFields.Allocated_To_Person, 0));
                if (oldHistory)
                    Sql(assets, "UPDATE tblRevisionHistory SET dDate = '2020-01-01 00:00:00'");

                // Old history: the check seeds RecentUsers three days back, so Donald_Nathan gets the asset;
                // fresh history: it seeds nothing, and the value written just now has not stood two days.
                Assert.Equal(oldHistory, new TestTaskExecuter().TestAutoAssignFromRecentUser());
                // The fresh pass expects Allocated_To_Person read back as NULL with Status still
                // 1; the old pass expects user 8 and Status 2.
                Assert.Equal(oldHistory ? "8:2" : ":1", Values(assets, "SELECT IFNULL(Allocated_To_Person, '') || ':' || IFNULL(Status, '') FROM tblDts"));
                // The seeded entry takes the revision after the Status update's, and the RecentUsers write the next.
                if (oldHistory)
                    Assert.Equal("1,3,4", Values(assets, $"SELECT nRevisionNumber FROM tblRevisionHistory WHERE nModifiedDtsFieldID = {Asset.DtsFields.RecentUsers.ID} ORDER BY nID"));
            }
        }

        [Fact]
        public void CIOWithHistory_AssignsThenUnassigns_EachChangingStatusInTheSameRevision()
        {
            var session = TestSession.Open(out _);
            Users(session, "Category", (UserAccount.BuiltinUsers.Chris_Hubbard, ""));
            var assets = session.Projects.GetResourcesProject();
            // Only the serial is written, so asset 3 starts with no person and no status.
            Write(assets, 3, (Asset.DtsFields.SerialNumber, "S4NL125"));

            Assert.True(new TestTaskExecuter().TestCIOWithHistory());

            // After assigning and then unassigning, the asset ends with person 0 and Status 1.
            Assert.Equal("0:1", Values(assets, "SELECT Allocated_To_Person || ':' || Status FROM tblDts WHERE nID = 3"));
            // Rows come in pairs that share a revision: revision 2 moves field 102 from <None> to
            // user 6's full name and field 101 from empty to 2; revision 3 reverses the person and
            // moves 101 from 2 to 1.
            Assert.Equal("2:102:<None>:Name 6,2:101::2,3:102:Name 6:<None>,3:101:2:1", Values(assets, "SELECT nRevisionNumber || ':' || nModifiedDtsFieldID || ':' || " +
                "tPreviousValue || ':' || tCurrentValue FROM tblRevisionHistory WHERE nModifiedDtsFieldID IN (101, 102) ORDER BY nID"));
        }

        [Fact]
        public void CalculateChargeableCost_AppliesTheTicketsFormulaAfterAddingTheMissingChoices()
        {
            var helpDesk = TestSession.Open(out _).Projects.GetHelpDeskProject();
            // Choice 1 ('150%') is inserted with nID 1 before the routine runs, so the ticket's
            // chosen value exists but the other choices do not.
            Sql(helpDesk, "INSERT INTO tblPossibleValue (nID, nFieldID, tName) VALUES (1, 402, '150%')");
            Write(helpDesk, 1, (HDTicket.DtsFields.ChargeFormula, 1));

            Assert.True(new TestTaskExecuter().TestCalculateChargeableCost());

            // A 150% formula gives a chargeable cost of 150; the original choice keeps nID 1, and
            // the three added ones follow it as 0%, 50%, 100%.
            Assert.Equal("150", Values(helpDesk, "SELECT ChargeableCost FROM tblDts WHERE nID = 1"));
            Assert.Equal("150%,0%,50%,100%", Values(helpDesk, "SELECT tName FROM tblPossibleValue WHERE nFieldID = 402 ORDER BY nID"));
        }

        [Fact]
        public void WorkTeamMembers_ResolvesToTheTeamsUserIDs()
        {
            var session = TestSession.Open(out _);
            // Team A holds users 8, 1, 5 and 7; Team B holds 6 and 9.
            Users(session, "WorkTeam", (UserAccount.BuiltinUsers.Donald_Nathan, "Team A"), (UserAccount.BuiltinUsers.Administrator, "Team A"),
                (UserAccount.BuiltinUsers.Chris_Hubbard, "Team B"), (UserAccount.BuiltinUsers.Brenda_Waters, "Team A"),
                (UserAccount.BuiltinUsers.Robert_Green, "Team B"), (UserAccount.BuiltinUsers.Daniel_Ambler, "Team A"));

            Assert.True(new TestTaskExecuter().TestWorkTeamMembers());

            // Moving user 5 to Team B makes the same check fail, so its result depends on exactly
            // which IDs are in the team.
            Sql(session.Projects.GetUsersProject(), "UPDATE tblUser SET WorkTeam = 'Team B' WHERE nID = 5");
            Assert.False(new TestTaskExecuter().TestWorkTeamMembers());
        }

        [Fact]
        public void AutoAssignImmediate_AssignsEachAssetToItsFirstRecentUserWithAnAccount()
        {
            var session = TestSession.Open(out _);
            Users(session, "Category", (UserAccount.BuiltinUsers.Daniel_Ambler, ""), (UserAccount.BuiltinUsers.Brenda_Waters, ""));
            // User 7 becomes 'teacher.one' and every other row, here user 5, becomes 'user.three'.
            Sql(session.Projects.GetUsersProject(), "UPDATE tblUser SET UserName = CASE nID WHEN 7 THEN 'teacher.one' ELSE 'user.three' END");
            var assets = session.Projects.Get(VNProject.ProjTemplate.Asset);

            // The test writes no assets; the four records asserted below are those the Asset
            // project already holds when the session opens.
            Assert.True(new TestTaskExecuter().TestAutoAssign_Immediate());

            // user.two has no account, so teacher.one, the next address, gets 10100 and 10342 too.
            Assert.Equal("10002:7:2,10082:7:2,10100:7:2,10342:7:2", Values(assets, "SELECT nID || ':' || Allocated_To_Person || ':' || Status FROM tblDts ORDER BY nID"));
        }

        [Fact]
        public void AssignFromAssetTag_ExecutesRule123OnTheContainerTheBoxNames()
        {
            var assets = TestSession.Open(out _).Projects.Get(VNProject.ProjTemplate.Asset);
            // Notes starts as an empty string; the expected row shows it still empty after the
            // rule runs.
            Write(assets, 700, (Asset.DtsFields.AssetTag, "T1"), (Asset.DtsFields.Notes, ""));
            Write(assets, 701, (Asset.DtsFields.AssetTag, "T2"));
            // Rule 123's actions set field 102 to 6 and field 101 to 2, matching the 6 and 2
            // expected on asset 700; rule 124's row is there to show that only rule 123 runs.
            Sql(assets, "INSERT INTO tblRuleAction (nRuleID, nFieldID, tValue) VALUES (123, 102, '6'), (123, 101, '2'), (124, 108, 'other rule')");

            // Started first because the call below blocks on the box until it is answered; the
            // typed 700 is the ID of the record that receives the rule.
            AnswerNextBox("700");
            new TestBusinessRules().CreateRule_AssignFromAssetTag(assets);

            // Asset 701 keeps an empty person, status and notes, so only the record named in the
            // box changes.
            Assert.Equal("700:6:2:,701:::", Values(assets,
                "SELECT nID || ':' || IFNULL(Allocated_To_Person, '') || ':' || IFNULL(Status, '') || ':' || IFNULL(Notes, '') FROM tblDts ORDER BY nID"));
        }

        /// <summary>Types the text into the next WinForms box that opens and presses its OK button (needs a display: the tests run in xvfb-run).</summary>
        static void AnswerNextBox(string text)
        {
            // A background thread polls every 100 ms for the first open form; as a background
            // thread it never keeps the test process alive if no box opens.
            new Thread(() =>
            {
                Form box;
                while ((box = Application.OpenForms.Cast<Form>().FirstOrDefault()) == null)
                    Thread.Sleep(100);
                // Invoke runs the edit on the form's UI thread, where WinForms controls must be
                // touched, and waits for it to finish.
                box.Invoke((Action)(() =>
                {
                    // The first TextBox gets the text, then AcceptButton is clicked; the cast
                    // throws if the accept button is not a Button.
                    box.Controls.OfType<TextBox>().First().Text = text;
                    ((Button)box.AcceptButton).PerformClick();
                }));
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void JamfSchool_LogsItsStartAndNoError()
        {
            var session = TestSession.Open(out string folder);
            // Integration record 1 gets the enum's source system and the Assets entity type.
            Write(session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations), 1,
                (ImportRule.DtsFields.SourceSystem, (int)ImportRule.SourceSystemType.JamfSchool), (ImportRule.DtsFields.EntityType, (int)ImportRule.ImportEntityType.Assets));

            new TestJAMF(session).SchoolAlternative();

            // Log lines are tab-separated, so "\tInfo\tStarted" matches an Info level column
            // followed by a message starting with Started.
            Assert.Contains("\tInfo\tStarted", Log(folder));
            Assert.DoesNotContain("\tError\t", Log(folder));
        }

        [Fact]
        public void ListXML_RunsWithItsRecordParameterWithoutError()
        {
            var session = TestSession.Open(out string folder);
            var assets = session.Projects.Get(VNProject.ProjTemplate.Asset);
            // Query 93 takes its record ID as a '?' parameter; record 43 is written so the project
            // is not empty.
            Sql(assets, "INSERT INTO tblQuery (nID, tName, tCondition) VALUES (93, 'One record', 'nID = ?')");
            Write(assets, 43, (Asset.DtsFields.SerialNumber, "S43"));

            new TestLists().TestGetListXML(session);

            Assert.DoesNotContain("\tError\t", Log(folder));
        }

        [Fact]
        public void AssigneeLocation_AssignsTheAssetToTheHelpDeskAnalystOnlyWhenAvailable()
        {
            var session = TestSession.Open(out _);
            Users(session, "Category", (UserAccount.BuiltinUsers.HelpDesk_Analyst, ""));
            var assets = session.Projects.GetResourcesProject();
            // Asset 360 is the project's only row, so the later queries without a WHERE clause
            // read it alone.
            Write(assets, 360, (Asset.DtsFields.SerialNumber, "S4NB115"), (Asset.DtsFields.Status, AssignmentStatus.Available_for_Assignment));

            new TestOUsAndLocations().TestSetAssetAssigneeLocationButOUFromMapping(session);
            // On the first run the available asset goes to user 4 and its Status becomes 2.
            Assert.Equal("4:2", Values(assets, "SELECT Allocated_To_Person || ':' || Status FROM tblDts"));

            // Clearing the person while leaving Status 2, not Available_for_Assignment, makes the
            // second run leave the asset unassigned.
            Write(assets, 360, (Asset.DtsFields.Allocated_To_Person, 0), (Asset.DtsFields.Status, 2));
            new TestOUsAndLocations().TestSetAssetAssigneeLocationButOUFromMapping(session);
            Assert.Equal("0:2", Values(assets, "SELECT Allocated_To_Person || ':' || Status FROM tblDts"));
        }

        [Fact]
        public void ProvisioningRole_GivesEachOfItsUsersWithoutOneAnAvailableAssetOfItsType()
        {
            var session = TestSession.Open(out _);
            // Users 5, 7 and 8 are Teachers, and user 6 is a Student.
            Users(session, "Category", (UserAccount.BuiltinUsers.Brenda_Waters, "Teacher"), (UserAccount.BuiltinUsers.Chris_Hubbard, "Student"),
                (UserAccount.BuiltinUsers.Daniel_Ambler, "Teacher"), (UserAccount.BuiltinUsers.Donald_Nathan, "Teacher"));
            // Provisioning record 2 ties the Teacher category to asset type 2.
            Write(session.Projects.Get(VNProject.ProjTemplate.AssetProvisioning), 2, (UserAccount.DtsFields.Category, "Teacher"), (Asset.DtsFields.AssetType, 2));
            var assets = session.Projects.GetResourcesProject();
            // Asset 10 already belongs to user 7, 11 has the wrong type and 12 has status 5, so 13
            // is the only type-2 asset with Status 1.
            Write(assets, 10, (Asset.DtsFields.AssetType, 2), (Asset.DtsFields.Status, 2), (Asset.DtsFields.Allocated_To_Person, 7));
            Write(assets, 11, (Asset.DtsFields.AssetType, 1), (Asset.DtsFields.Status, 1));
            Write(assets, 12, (Asset.DtsFields.AssetType, 2), (Asset.DtsFields.Status, 5));
            Write(assets, 13, (Asset.DtsFields.AssetType, 2), (Asset.DtsFields.Status, 1));

            new TestRoles().ApplyAssetProvisioningRulesToUsers(session);

            // Daniel_Ambler (7) holds one; Brenda_Waters (5) gets 13, the only available one; none is left for Donald_Nathan (8).
            Assert.Equal("10:7,11:,12:,13:5", Values(assets, "SELECT nID || ':' || IFNULL(Allocated_To_Person, '') FROM tblDts ORDER BY nID"));
        }
    }
}
