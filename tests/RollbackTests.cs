/*
 * Tests of the rollback jobs on asset and user records. The constructor opens an administrator
 * session, creates users 10 and 11 and seeds three status choices, so every test starts from the
 * same data. Write saves values through a separate session opened as a given user on the same
 * folder, which lets the history carry different authors. SubStatus changes tblDts with SQL
 * instead of through a record update. Value and Log read the results back through the main session
 * and the event log file.
 */
using System;
using System.IO;
using MqCenCore;
using Xunit;
using F = MqCenCore.Asset.DtsFields;

namespace VNConfigUtils.Tests
{
    /// <summary>Each test writes a small history as named users, runs a rollback and checks which records are put back.</summary>
    public class RollbackTests
    {
        const VNProject.ProjTemplate A = VNProject.ProjTemplate.Asset;
        const string Brenda = "brenda.waters";
        /// <summary>
        /// The rollbacks in these tests undo changes made by this built-in user, and the assertions
        /// separate its writes from those of the other named user.
        /// </summary>
        static readonly string Agent = UserAccount.BuiltinUsers.Issue_Agent.UserName;
        // Status choices: 1 In Stock / Storage, 2 Assigned, 3 Retired. Users: 10 Ann Lee, 11 Bob Stone.
        const int InStock = 1, Assigned = 2, Retired = 3;

        /// <summary>
        /// Every session that Write opens uses this folder, so writes made as other users land in
        /// the data that _session reads.
        /// </summary>
        readonly string _folder;
        readonly MqCensusSessionCore _session;
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh session,
        /// folder and rollback object.
        /// </summary>
        readonly DtsRecordRollback _rollback = new DtsRecordRollback();

        public RollbackTests()
        {
            _session = TestSession.Open(out _folder);
            // Users 10 and 11 are created before any test, so asset allocations can refer to them
            // by id and the log can show a full name.
            Write("administrator", VNProject.ProjTemplate.Users, 10, (UserAccount.DtsFields.Full_Name, "Ann Lee"));
            Write("administrator", VNProject.ProjTemplate.Users, 11, (UserAccount.DtsFields.Full_Name, "Bob Stone"));
            // The three possible values use the ids that the InStock, Assigned and Retired
            // constants name.
            Assets.DataStore().ExecuteScalar("INSERT INTO tblPossibleValue (nID, nFieldID, tName) VALUES (1, 101, 'In Stock / Storage'), (2, 101, 'Assigned'), (3, 101, 'Retired')");
        }

        VNProject Assets => _session.Projects.Get(A);
        string Log => File.ReadAllText(Path.Combine(_folder, "EventLog.txt"));
        /// <summary>
        /// The value is read as a string, so assertions compare ids such as "10" and "0".
        /// </summary>
        string Value(int id, DeclaredDtsField field, VNProject.ProjTemplate project = A) => _session.Projects.Get(project).Records.GetRecord(id).GetFieldValueS(field);
        /// <summary>
        /// Both arguments are ints, so the concatenated statement holds only numbers. This path
        /// does not go through Write.
        /// </summary>
        void SubStatus(int id, int value) => Assets.DataStore().ExecuteScalar("UPDATE tblDts SET Asset_Sub_status = " + value + " WHERE nID = " + id);

        /// <summary>Updates the record as the user, through a session of that user on the same folder.</summary>
        void Write(string user, VNProject.ProjTemplate project, int id, params (DeclaredDtsField, object)[] values)
        {
            var session = new MqCensusSessionCore();
            // The new session is opened as the given user, so the change is attributed to that
            // user. The second rollback test expects a later change to be reported under the
            // writer's user name.
            session.OpenTrustedSession(user, _folder, null);
            var proj = session.Projects.Get(project);
            var fv = proj.FieldValuesToSave();
            // All pairs go into one set of values and are saved by a single Update call.
            foreach (var (field, value) in values)
                fv.Add(field, value);
            proj.Records.Update(id, fv);
        }

        [Fact]
        public void AssignAutoUnallocated_GivesTheAssigneeBackOnlyWhereSomeoneElseHadAssigned()
        {
            // Record 1 is assigned by the named user and record 2 by the agent. The agent then
            // puts both back in stock with no person, and only record 1 is expected to get its
            // assignee back.
            foreach (var (id, assigner) in new[] { (1, Brenda), (2, Agent) })
            {
                Write(assigner, A, id, (F.SerialNumber, "S" + id), (F.Status, Assigned), (F.Allocated_To_Person, 10));
                // UpdatedDate is stamped with the current time, inside the DateTime.Today window
                // passed to the rollback.
                Write(Agent, A, id, (F.Status, InStock), (F.Allocated_To_Person, 0), (F.UpdatedDate, DateTime.Now));
            }

            _rollback.AssignAutoUnallocatedAssets(Assets, DateTime.Today, DateTime.Today, false, 10);

            Assert.Equal("10", Value(1, F.Allocated_To_Person));
            Assert.Equal("0", Value(2, F.Allocated_To_Person));
            // The log is expected to name only S1, the serial of record 1.
            Assert.Contains("Total Updated Assets: 1:S1 ", Log);
        }

        [Fact]
        public void UnassignAutoAllocated_ClearsOnlyWhereTheAgentsAssignmentIsTheLast()
        {
            // Record 1's last allocation is the agent's, so it is expected to be cleared. Record 2
            // is then reassigned to user 11 by the named user, so it is expected to be left alone.
            Write(Agent, A, 1, (F.Allocated_To_Person, 10));
            Write(Agent, A, 2, (F.Allocated_To_Person, 10));
            Write(Brenda, A, 2, (F.Allocated_To_Person, 11));

            _rollback.UnassignAutoAllocatedAssets(Assets);

            Assert.Equal("0", Value(1, F.Allocated_To_Person));
            Assert.Equal("11", Value(2, F.Allocated_To_Person));
        }

        [Fact]
        public void UpdateClearedUserFields_RestoresWhatTheAgentClearedUnlessChangedSince()
        {
            var users = VNProject.ProjTemplate.Users;
            Write("administrator", users, 10, (UserAccount.DtsFields.Location, "Paris"), (UserAccount.DtsFields.City, "Rome"));
            // The agent clears both fields, then City is set again by another user, so only
            // Location is expected to get its earlier value back.
            Write(Agent, users, 10, (UserAccount.DtsFields.Location, ""), (UserAccount.DtsFields.City, ""));
            Write(Brenda, users, 10, (UserAccount.DtsFields.City, "Oslo"));

            _rollback.UpdateClearedUserFields(_session.Projects.GetUsersProject());

            Assert.Equal("Paris", Value(10, UserAccount.DtsFields.Location, users));
            Assert.Equal("Oslo", Value(10, UserAccount.DtsFields.City, users));
        }

        [Fact]
        public void RollbackToLastValueImportedFrom_RestoresTheValueBeforeTheImportUnlessChangedSince()
        {
            foreach (int id in new[] { 1, 2 })
            {
                Write("administrator", A, id, (F.AssetType, "Laptop"));
                // The rollback is called with this importing user name and this integration source
                // value.
                Write("myrecordimport", A, id, (F.AssetType, "Software"), (F.IntegrationSource, "Excel"));
            }
            // This later change by another user is expected to keep record 2 at Tablet.
            Write(Brenda, A, 2, (F.AssetType, "Tablet"));

            _rollback.RollbackToLastValueImportedFrom(Assets, F.AssetType, "myrecordimport", "Excel");

            Assert.Equal("Laptop", Value(1, F.AssetType));
            Assert.Equal("Tablet", Value(2, F.AssetType));
        }

        [Fact]
        public void RollbackStatusInStock_SimulationOnlyTellsThenTheRunRevertsWhereNoOtherUserChangedIt()
        {
            foreach (int id in new[] { 1, 2 })
            {
                Write(Brenda, A, id, (F.Status, Assigned));
                SubStatus(id, 1);
                Write(Agent, A, id, (F.Status, InStock));
            }
            // Record 2 is retired by the named user after the agent's change, and the message is
            // expected to name that user.
            Write(Brenda, A, 2, (F.Status, Retired));
            string msg = "";

            // With the simulation flag set, the message reports what would change, and record 1's
            // status stays at 1, In Stock.
            _rollback.RollbackAssetStatus_WronglyAutoSetToInStock(Agent, DateTime.Today, DateTime.Today.AddDays(1), 0, true, Assets, ref msg);
            Assert.Contains("Record 1: Status would be set back to 'Assigned'", msg);
            Assert.Equal("1", Value(1, F.Status));

            // The real run restores Assigned on record 1 and leaves record 2 Retired, because the
            // agent's change is not the last one on record 2.
            _rollback.RollbackAssetStatus_WronglyAutoSetToInStock(Agent, DateTime.Today, DateTime.Today.AddDays(1), 0, false, Assets, ref msg);
            Assert.Equal("2", Value(1, F.Status));
            Assert.Equal("3", Value(2, F.Status));
            Assert.Contains("Record 2: Status left as it is: changed later by brenda.waters", msg);
        }

        [Fact]
        public void RollbackStatusRetired_RevertsOnlyAssetsWhoseSubStatusIsRetired()
        {
            foreach (int id in new[] { 1, 2 })
            {
                Write(Brenda, A, id, (F.Status, Assigned));
                Write(Agent, A, id, (F.Status, Retired));
                // Only record 1 gets the Retired sub-status, so only record 1 is expected to go
                // back to Assigned.
                SubStatus(id, id == 1 ? (int)Asset.States.Retired : 1);
            }
            string msg = "";

            _rollback.RollbackAssetStatus_WronglyAutoSetToRetired(Agent, DateTime.Today, DateTime.Today.AddDays(1), 0, false, Assets, ref msg);

            Assert.Equal("2", Value(1, F.Status));
            Assert.Equal("3", Value(2, F.Status));
        }

        /// <summary>Writes, for assets 1 and 2 (sub-status Retired), Brenda's assignment and the agent's DEPROVISIONED with Retired.</summary>
        void Deprovision()
        {
            foreach (int id in new[] { 1, 2 })
            {
                Write(Brenda, A, id, (F.Status, Assigned), (F.Google_Status, "ACTIVE"));
                Write(Agent, A, id, (F.Google_Status, "DEPROVISIONED"), (F.Status, Retired));
                SubStatus(id, (int)Asset.States.Retired);
            }
        }

        [Fact]
        public void RollbackAfterDeprovisioned_RevertsTheStatusOfTheRecordTheCommandLineNames()
        {
            Deprovision();
            // Position 2 is "d", which keeps the default TopN, and position 3 sets OnlyForRecordID
            // to 2. Record 1 therefore stays Retired.
            var parameters = DtsRecordRollback.CreateParamsFromCmdLine(new[] { "VNConfigUtils.exe", "Rollback", "d", "2" });
            string msg = "";

            _rollback.RollbackChanges_AfterGoogleStatusDeprovisioned(DateTime.Today, DateTime.Today.AddDays(1), Assets, ref msg, parameters);

            Assert.Equal("3", Value(1, F.Status));
            Assert.Equal("2", Value(2, F.Status));
        }

        [Fact]
        public void CreateParamsFromCmdLine_ReadsPositionsTwoToFiveAndKeepsDefaultsForD()
        {
            // Positions 2 to 5 map to TopN, OnlyForRecordID, IncludeAlsoInCurrentStatus and
            // RunSimulation. Here "d" at position 3 leaves OnlyForRecordID at 0.
            var p = DtsRecordRollback.CreateParamsFromCmdLine(new[] { "exe", "job", "50", "d", "7", "true" });
            Assert.Equal((50, 0, 7, true), (p.TopN, p.OnlyForRecordID, p.IncludeAlsoInCurrentStatus, p.RunSimulation));
            // With only two entries, every value keeps its default: 20000, 0, 0 and false.
            p = DtsRecordRollback.CreateParamsFromCmdLine(new[] { "exe", "job" });
            Assert.Equal((20000, 0, 0, false), (p.TopN, p.OnlyForRecordID, p.IncludeAlsoInCurrentStatus, p.RunSimulation));
        }

        [Fact]
        public void VerifyAfterDeprovisionedRollback_SubmitsTheCountOfAssetsStillRetired()
        {
            Deprovision();
            // Record 2's sub-status is moved off Retired, so only record 1 is expected in the
            // count.
            SubStatus(2, 1);
            Assets.DataStore().ExecuteScalar("UPDATE tblRevisionHistory SET dDate = '2026-03-14 12:00:00'");

            _rollback.VerifyAfterRollback_AfterGoogleStatusDeprovisioned(Assets);

            // The count is expected as the summary of a ticket in the configuration project rather
            // than as a return value.
            Assert.Equal("After the roll back, Last count 1 ",
                _session.Projects.Get(VNProject.ProjTemplate.Configuration).DataStore().ExecuteScalar("SELECT tSummary FROM tblTicket"));
        }

        [Fact]
        public void ReassignAssetsHeldOnDate_AssignsBackOnlyAnAssetInStorage()
        {
            // A saved query on the users project selects users 10 and 11 as the targets.
            _session.Projects.GetUsersProject().DataStore().ExecuteScalar("INSERT INTO tblQuery (nID, tName, tCondition) VALUES (1, 'Targets', 'nID IN (10, 11)')");
            foreach (var (id, user, status) in new[] { (1, 10, InStock), (2, 11, Retired) })
            {
                Write(Brenda, A, id, (F.SerialNumber, "S" + id), (F.Status, Assigned), (F.Allocated_To_Person, user));
                // The agent unassigns both assets. Asset 1 goes to storage and asset 2 to Retired.
                Write(Agent, A, id, (F.Status, status), (F.Allocated_To_Person, 0));
            }

            // The date passed is a day ahead, later than every write in this test.
            _rollback.ReassignAssetsToUsersThatWereAssignedOnDate(_session, _session.Projects.GetUsersProject().Queries.Get("Targets"), DateTime.Now.AddDays(1), false);

            Assert.Equal("10", Value(1, F.Allocated_To_Person));
            Assert.Equal("2", Value(1, F.Status));
            Assert.Equal("0", Value(2, F.Allocated_To_Person));
            // The skipped asset's log line carries the user's full name, the serial and the status
            // id.
            Assert.Contains(">>Bob Stone|S2||cannot be reassigned because it is in status 3", Log);
        }
    }
}
