/*
 * Checks the text of the diagnostics sections, the built-in users setup run twice, and two CSV
 * report generators. The report tests insert tblReport rows with AddReport and write records with
 * Write. They then generate a file and compare its whole text, CRLF line ends included, in the
 * test session's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MqCenCore;
using MqUtilsNET;
using Xunit;

namespace VNConfigUtils.Tests
{
    public class DiagnosticsAndReportTests
    {
        /// <summary>
        /// Swaps LF for the platform newline so expected text matches the logs; on the machine
        /// these tests expect, whose root drive is '/', it changes nothing.
        /// </summary>
        static string NL(string text) => text.Replace("\n", Environment.NewLine);

        static Report AddReport(VNProject project, string caption, string fields, string condition)
        {
            var reports = project.Reports;
            // The report row goes in through SQL and is fetched back by caption; the merged-report
            // test gives the same caption to a report in each of two projects.
            project.DataStore().ExecuteScalar($"INSERT INTO tblReport (tCaption, tFields, tCondition) VALUES ('{caption}', '{fields}', '{condition}')");
            return reports.GetFirstWithCaption(caption);
        }

        static void Write(VNProject project, int id, params (DeclaredDtsField field, object value)[] values)
        {
            var toSave = project.FieldValuesToSave();
            foreach (var v in values)
                toSave.Add(v.field, v.value);
            project.Records.Update(id, toSave);
        }

        [Fact]
        public void DiagnosticsSections_InstallFolderDrivesMemoryAndMissingServices()
        {
            Assert.StartsWith(NL("Install Path: " + BRAVOVIOInstallationPaths.ServerFolder() + "\n"), Diag_BaseInfo.GetLog());
            // The root of this machine is a fixed drive.
            Assert.Matches(NL(@"Drive Name: /\nTotal Size: \d+ GB\nFree Space: \d+ GB\nFile System: \S+\n"), Diag_HardDrive.GetLog());
            // The memory section is expected to hold exactly three MB figures.
            var mb = Regex.Matches(Diag_Memory.GetLog(), @"(\d+) MB").Cast<Match>().Select(m => long.Parse(m.Groups[1].Value)).ToArray();
            Assert.Equal(3, mb.Length);
            // The second and third figures must sum to the first or to one less, allowing for each
            // being rounded down: 3000 and 4999 against 8000 passes.
            Assert.InRange(mb[1] + mb[2], mb[0] - 1, mb[0]);
            string services = Diag_Services.GetLog();
            Assert.Contains("\n\nExecutable sqlservr.exe not found." + NL("\n\n"), services);
            // Nine services are reported as not found, one of them sqlservr.exe.
            Assert.Equal(9, Regex.Matches(services, "not found").Count);
        }

        [Fact]
        public void UsersSetup_AddsBuiltinUsersOnce()
        {
            var session = TestSession.Open(out _);
            // Running the setup twice checks that the second run adds no duplicate users, history
            // rows or fields.
            new DebugCode().Execute(session, false);
            new DebugCode().Execute(session, false);

            var users = session.Projects.GetUsersProject();
            var store = users.DataStore();
            string Rows(string sql) => string.Join(",", store.ExecuteQuery(sql).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()));
            Assert.Equal("1:administrator,2:issueagent,3:vsupport,4:helpdesk.analyst,5:brenda.waters,6:chris.hubbard,7:daniel.ambler,8:donald.nathan,9:robert.green",
                Rows("SELECT nID || ':' || UserName FROM tblUser ORDER BY nID"));
            // Nine revision rows, one per user, show that the second run wrote nothing more.
            Assert.Equal("9", Rows("SELECT COUNT(*) FROM tblRevisionHistory"));
            Assert.Equal("501,502,503,504,505,506,507,530", Rows("SELECT nID FROM tblDtsFields ORDER BY nID"));
            Assert.Equal(5, session.UserAccounts.FirstWithAnyKey("brenda.waters").ID);
            // COUNT of a column counts only non-NULL values, so no user may have an EmployeeID.
            Assert.Equal("0", Rows("SELECT COUNT(EmployeeID) FROM tblUser"));
        }

        [Fact]
        public void MergedCsvReport_OneHeaderAndBothProjectsRows()
        {
            var session = TestSession.Open(out string folder);
            var assets = session.Projects.Get(VNProject.ProjTemplate.Asset);
            var dts = session.Projects.Get(VNProject.ProjTemplate.Tbl_DTS);
            Write(assets, 1, (Asset.DtsFields.SerialNumber, "S1"), (Asset.DtsFields.AssetTag, "T1"));
            Write(assets, 2, (Asset.DtsFields.SerialNumber, "S2"));
            Write(dts, 7, (Asset.DtsFields.SerialNumber, "D7"), (Asset.DtsFields.AssetTag, "x,y"));
            // Only assets with an AssetTag pass the first report's condition, so record 2 is left
            // out; the second report has no condition and contributes record 7.
            var report = AddReport(assets, "Inventory", "SerialNumber, AssetTag", "AssetTag IS NOT NULL");
            AddReport(dts, "Inventory", "SerialNumber, AssetTag", "");

            new CustomReports().GenerateMergedCSVReports(assets, report);

            // A single header line is written for both projects, and "x,y" is quoted because it
            // holds a comma.
            Assert.Equal("SerialNumber,AssetTag\r\nS1,T1\r\nD7,\"x,y\"\r\n", File.ReadAllText(Path.Combine(folder, "Asset - Inventory.csv")));
        }

        [Fact]
        public void AssetLifeCycleReport_TicketsSinceDateThenDeployments()
        {
            var session = TestSession.Open(out string folder);
            var users = session.Projects.GetUsersProject();
            Write(users, 4, (UserAccount.DtsFields.Full_Name, "Ann Lee"), (UserAccount.DtsFields.EmployeeID, "E-4"));
            var assets = session.Projects.Get(VNProject.ProjTemplate.Asset);
            // Choice names for field 101 let the report print 'Assigned' for Status 2.
            assets.DataStore().ExecuteScalar("INSERT INTO tblPossibleValue (nID, nFieldID, tName) VALUES (1, 101, 'In Storage'), (2, 101, 'Assigned')");
            Write(assets, 3, (Asset.DtsFields.SerialNumber, "S3"), (Asset.DtsFields.AssetTag, "T3"), (Asset.DtsFields.Status, 1));
            // The second write on record 3 assigns it to user 4 with Status 2; this change is the
            // deployment the report lists.
            Write(assets, 3, (Asset.DtsFields.Allocated_To_Person_MainTab, 4), (Asset.DtsFields.Status, 2));
            var helpDesk = session.Projects.Get(VNProject.ProjTemplate.BRAVOVIOHelpDesk);
            // Ticket 1 was submitted before the report's start date, so it is expected to be left
            // out.
            Write(helpDesk, 1, (HDTicket.DtsFields.Submitted_Date, DateTime.Today.AddDays(-2)), (Asset.DtsFields.SerialNumber, "OLD"));
            Write(helpDesk, 2, (HDTicket.DtsFields.Submitted_Date, DateTime.Now), (UserAccount.DtsFields.EmployeeID, "E-9"),
                (Asset.DtsFields.AssetTag, "T8"), (Asset.DtsFields.SerialNumber, "S8"), (Asset.DtsFields.Status, "Lost"), (Asset.DtsFields.Notes, "Left on bus"));
            var report = AddReport(helpDesk, "Life cycle", "EmployeeID, AssetTag, SerialNumber, Status, Notes", "");

            string file = new Report_AssetLifeCycleEvents(report).GenerateFile(DateTime.Today);

            Assert.Equal(Path.Combine(folder, "BRAVOVIOHelpDesk - Life cycle.csv"), file);
            // The ticket submitted since the date comes first, then the deployment row built from
            // user 4's EmployeeID and asset 3, with empty Notes.
            Assert.Equal("EmployeeID,AssetTag,SerialNumber,Status,Notes\r\nE-9,T8,S8,Lost,Left on bus\r\nE-4,T3,S3,Assigned,\r\n",
                File.ReadAllText(file));
        }
    }
}
