/*
 * Each test opens a fresh session through TestSession.Open, seeds records, Graph tables or a
 * workbook, runs one Azure step or ExcelHandler import, and then checks records, the session
 * folder's event log or the files written. Set writes field values to one record. Rule builds an
 * enabled Microsoft Graph asset rule in AssetsIntegrations and runs its SQL on the Configuration
 * store. Workbook writes the input spreadsheets. Log and Record read results back.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MqCenCore;
using Xunit;

namespace VNConfigUtils.Tests
{
    public class AzureExcelTests
    {
        /// <summary>
        /// All pairs go into one FieldValuesToSave collection and are written with a single
        /// Records.Update, so seeding data and switching configuration records on or off take one
        /// call each.
        /// </summary>
        static void Set(VNProject project, int id, params (DeclaredDtsField field, object value)[] values)
        {
            var fvc = project.FieldValuesToSave();
            foreach (var v in values)
                fvc.Add(v.field, v.value);
            project.Records.Update(id, fvc);
        }

        /// <summary>An enabled Microsoft Graph asset import rule, and its integration's Graph tables made by the statements.</summary>
        static void Rule(MqCensusSessionCore session, int id, string entities = "", params string[] graph)
        {
            // The rule's record ID is also the suffix of the Graph tables that its statements
            // create (MsGraphUsers_1 for rule 1), and the "[rule n]" log lines the tests look for
            // carry that same ID.
            Set(session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations), id, (ImportRule.DtsFields.SourceSystem, ImportRule.SourceSystemType.MsGraph),
                (ImportRule.DtsFields.EntityType, ImportRule.ImportEntityType.Assets), (ConfigurationItem.DtsFields.Enabled, 1),
                (ConfigurationItem.DtsFields.EntitiesToSynchronize, entities));
            // ExecuteScalar is only a way to run CREATE and INSERT text here, and its result is
            // ignored.
            foreach (string sql in graph)
                session.Projects.Get(VNProject.ProjTemplate.Configuration).DataStore().ExecuteScalar(sql);
        }

        /// <summary>
        /// The log is read whole each time, so a check passes if the text appears anywhere, written
        /// by any earlier call in the same test.
        /// </summary>
        static string Log(string folder) => File.ReadAllText(Path.Combine(folder, "EventLog.txt"));

        static DtsRecord Record(MqCensusSessionCore session, VNProject.ProjTemplate project, int id) => session.Projects.Get(project).Records.GetRecord(id);

        /// <summary>Writes a one-sheet workbook of inline strings, the first row the header.</summary>
        static string Workbook(string file, params string[][] rows)
        {
            using (var doc = SpreadsheetDocument.Create(file, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var book = doc.AddWorkbookPart();
                var sheet = book.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new Worksheet(new SheetData(rows.Select(r =>
                    new Row(r.Select(v => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) })))));
                book.Workbook = new Workbook(new Sheets(new Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" }));
            }
            return file;
        }

        /// <summary>
        /// Rule 4 holds devices S1 and S2. Both should become assets whose IntegrationSource is "4"
        /// (S2 is checked with Source_Type 1). The rule record should end with VisibleFields
        /// "Exclude" and a fixed NextRun.
        /// </summary>
        [Fact]
        public void AzureImportDevices_WritesTheRulesGraphDevicesAsAssets()
        {
            var session = TestSession.Open(out _);
            Rule(session, 4, "", "CREATE TABLE MsGraphDevices_4 (SerialNumber TEXT)", "INSERT INTO MsGraphDevices_4 VALUES ('S1'), ('S2')");

            AzureTest.ImportDevices(session);

            var asset = session.AssetCollection.FindFirstWithSerialNumber("S2", 0, AssetCollection.FieldsSetEnum.AllFieldsSet);
            Assert.Equal("4 1", asset.IntegrationSource + " " + asset.DtsRecAsset.GetFieldValueS(Asset.DtsFields.Source_Type));
            Assert.Equal(2, session.Projects.Get(VNProject.ProjTemplate.Asset).Records.GetIDs(Asset.DtsFields.IntegrationSource, "4").Length);
            var rule = Record(session, VNProject.ProjTemplate.AssetsIntegrations, 4);
            Assert.Equal("Exclude", rule.GetFieldValueS(ConfigurationItem.DtsFields.VisibleFields));
            Assert.Equal("2025-12-10 00:00:00", rule.GetFieldValueS(ConfigurationItem.DtsFields.NextRun));
        }

        /// <summary>
        /// Rule 2 gets no Graph tables. It must leave no "[rule 2]" line at all, while rule 1 still
        /// runs, so one rule's failure must not stop the loop.
        /// </summary>
        [Fact]
        public void AzureImportUsers_WritesUsers_AndSkipsARuleWhoseConnectorSaysNotToContinue()
        {
            var session = TestSession.Open(out string folder);
            Rule(session, 1, "", "CREATE TABLE MsGraphUsers_1 (UserPrincipalName TEXT, DisplayName TEXT)", "INSERT INTO MsGraphUsers_1 VALUES ('ann@x.org', 'Ann Lee')");
            Rule(session, 2); // Graph has no tables for integration 2: its connector cannot go on.

            AzureTest.ImportUsers(session);

            Assert.Equal("Ann Lee", session.UserAccounts.FirstWithAnyKey("ann@x.org").FullName);
            Assert.Contains("[rule 1] Ran:", Log(folder));
            Assert.DoesNotContain("[rule 2]", Log(folder));
        }

        [Fact]
        public void AzureSync_RunsOnlyTheStepsChosenInEntitiesToSynchronize()
        {
            var session = TestSession.Open(out string folder);
            // Field 202 gets three choices with IDs 1, 8 and 3. EntitiesToSynchronize then lists
            // choice names one per line.
            session.Projects.Get(VNProject.ProjTemplate.AssetsIntegrations).DataStore().ExecuteScalar(
                "INSERT INTO tblPossibleValue (nID, nFieldID, tName) VALUES (1, 202, 'Devices'), (8, 202, 'Users'), (3, 202, 'Groups')");
            // Only Users and Groups are chosen. The test expects the user and the group log line
            // to appear, S1 not to become an asset, and NextRun to still be set.
            Rule(session, 1, "Users\nGroups", "CREATE TABLE MsGraphDevices_1 (SerialNumber TEXT)", "INSERT INTO MsGraphDevices_1 VALUES ('S1')",
                "CREATE TABLE MsGraphUsers_1 (UserPrincipalName TEXT, DisplayName TEXT)", "INSERT INTO MsGraphUsers_1 VALUES ('ann@x.org', 'Ann Lee')",
                "CREATE TABLE MsGraphGroups_1 (DisplayName TEXT)", "INSERT INTO MsGraphGroups_1 VALUES ('Staff')");

            AzureTest.Sync(session);

            Assert.NotNull(session.UserAccounts.FirstWithAnyKey("ann@x.org"));
            Assert.Contains("[rule 1] Group: Staff", Log(folder));
            Assert.Null(session.AssetCollection.FindFirstWithSerialNumber("S1", 0, AssetCollection.FieldsSetEnum.AllFieldsSet));
            Assert.Equal("2025-12-10 00:00:00", Record(session, VNProject.ProjTemplate.AssetsIntegrations, 1).GetFieldValueS(ConfigurationItem.DtsFields.NextRun));
        }

        [Fact]
        public void AzureLogAllGroups_LogsEachGroupOfTheRule()
        {
            var session = TestSession.Open(out string folder);
            // Two groups should give a count line, "Groups: 2", and a line for each group.
            Rule(session, 3, "", "CREATE TABLE MsGraphGroups_3 (DisplayName TEXT)", "INSERT INTO MsGraphGroups_3 VALUES ('Staff'), ('Pupils')");

            AzureTest.LogAllGroups(session);

            Assert.Contains("[rule 3] Groups: 2", Log(folder));
            Assert.Contains("[rule 3] Group: Pupils", Log(folder));
        }

        [Fact]
        public void AzureUserDetails_WritesTheUsersColumnsToAFile_OrSaysNothingCameBack()
        {
            var session = TestSession.Open(out string folder);
            Rule(session, 1, "", "CREATE TABLE MsGraphUsers_1 (UserPrincipalName TEXT, DisplayName TEXT, Department TEXT)",
                "INSERT INTO MsGraphUsers_1 VALUES ('ann@x.org', 'Ann Lee', 'Sales')");
            string current = Environment.CurrentDirectory;
            // The detail files are expected in the working directory, so it is pointed at the
            // session folder and put back in finally, even if a call throws.
            Environment.CurrentDirectory = folder;
            try
            {
                AzureTest.GetUserDetails("ann@x.org", session);
                AzureTest.GetUserDetails("bob@x.org", session);
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            // The local function hides System.IO.File, which is why its body names the class in
            // full. Single requires exactly one file per user, so each user must be looked up
            // once.
            string File(string user) => System.IO.File.ReadAllText(Directory.GetFiles(folder, user + "_*.txt").Single());
            Assert.Equal("Details of user ann@x.org\nUserPrincipalName: ann@x.org\nDisplayName: Ann Lee\nDepartment: Sales\n", File("ann@x.org"));
            Assert.Equal("Details of user bob@x.org\nAzure dind't return anything, Check the ErrorLog", File("bob@x.org"));
        }

        /// <summary>
        /// Record 1 matches S1 by serial number. Record 2 carries only the deletion flag, and the
        /// ImportXLSXAssets schedule is switched on so that the import can switch it off.
        /// </summary>
        [Fact]
        public void ImportAssetsFromExcel_UpdatesBySerial_RemovesFlaggedAssets_DisablesTheSchedule()
        {
            var session = TestSession.Open(out string folder);
            var assets = session.Projects.Get(VNProject.ProjTemplate.Asset);
            Set(assets, 1, (Asset.DtsFields.SerialNumber, "S1"), (Asset.DtsFields.AssetTag, "old"));
            Set(assets, 2, (Asset.DtsFields.To_Be_Deleted, 1));
            Set(session.Projects.Get(VNProject.ProjTemplate.CMIDBATest), (int)DtsConfigId.ImportXLSXAssets, (ConfigurationItem.DtsFields.Enabled, 1));
            // The row of names is the header. Its columns name the fields that are written.
            string file = Workbook(Path.Combine(folder, "assets.xlsx"), new[] { "SerialNumber", "AssetTag" }, new[] { "S1", "T1" }, new[] { "S2", "T2" });

            // Arguments are the program, the command and then the path, which is read from index
            // two.
            new ExcelHandler(session, false).ImportAssetsFromExcel(new[] { "VNConfigUtils.exe", "ImportAssetsFromExcel", file });

            // Serial number, asset tag and deletion flag are joined by "|". An empty last part
            // means the flag is clear.
            string Values(int id) => string.Join("|", new[] { Asset.DtsFields.SerialNumber, Asset.DtsFields.AssetTag, Asset.DtsFields.To_Be_Deleted }
                .Select(f => assets.Records.GetRecord(id).GetFieldValueS(f)));
            Assert.Equal("S1|T1|", Values(1));
            // Record 2 holding S2 shows that the flagged record was removed before the new serial
            // was added under the next free ID.
            Assert.Equal("S2|T2|", Values(2)); // the flagged record went, and S2 took the next ID
            Assert.True(assets.Fields.Exists(Asset.DtsFields.AssetTag));
            Assert.Equal("0", Record(session, VNProject.ProjTemplate.CMIDBATest, (int)DtsConfigId.ImportXLSXAssets).GetFieldValueS(ConfigurationItem.DtsFields.Enabled));
        }

        [Fact]
        public void ImportUsersFromExcel_WritesUsers_AndDisablesTheSchedule()
        {
            var session = TestSession.Open(out string folder);
            // The user is later found by EmployeeID (E1), which shows that the lookup accepts more
            // than the user name.
            string file = Workbook(Path.Combine(folder, "users.xlsx"), new[] { "UserName", "Full_Name", "EmployeeID" }, new[] { "ann", "Ann Lee", "E1" });

            new ExcelHandler(session, false).ImportUsersFromExcel(new[] { "VNConfigUtils.exe", "ImportUsersFromExcel", file });

            Assert.Equal("Ann Lee", session.UserAccounts.FirstWithAnyKey("E1").FullName);
            Assert.Equal("0", Record(session, VNProject.ProjTemplate.CMIDBATest, (int)DtsConfigId.ImportXLSXUsers).GetFieldValueS(ConfigurationItem.DtsFields.Enabled));
            // This is not a debug run, so no per-row "Excel row" lines are expected.
            Assert.DoesNotContain("Excel row", Log(folder));
        }

        [Fact]
        public void ExcelArguments_FromIndexTwo_JoinSplitPathAndTakeDForDebug()
        {
            var session = TestSession.Open(out string folder);
            string file = Workbook(Path.Combine(folder, "user list.xlsx"), new[] { "UserName" }, new[] { "ann" });
            var handler = new ExcelHandler(session, false);

            // The path sits at index one, where it is skipped, so nothing is imported.
            handler.ImportUsersFromExcel(new[] { "VNConfigUtils.exe", file });
            Assert.Null(session.UserAccounts.FirstWithAnyKey("ann"));

            // This split assumes the session folder's path has no spaces, so that the only space
            // is the one in "user list.xlsx".
            var parts = file.Split(' ');
            // The quoted path spreads over three arguments with a "d" between its parts. The d
            // must be taken as the debug switch and left out of the path, and the two parts
            // rejoined with a space.
            handler.ImportUsersFromExcel(new[] { "VNConfigUtils.exe", "ImportUsersFromExcel", "\"" + parts[0], "d", parts[1] + "\"" });
            Assert.NotNull(session.UserAccounts.FirstWithAnyKey("ann"));
            // Debug logs each row. Row 2 is the first data row under the header, and it became
            // record 1.
            Assert.Contains("Excel row 2 written to record 1", Log(folder));
        }

        [Fact]
        public void ExcelValidator_ListsErrorsOfAFileOrOfEachFileInAFolder()
        {
            var session = TestSession.Open(out string folder);
            string dir = Directory.CreateDirectory(Path.Combine(folder, "in")).FullName;
            // The Colour column matches no field, and row 2 has an empty serial number. Each
            // should give one error line.
            string file = Workbook(Path.Combine(dir, "a.xlsx"), new[] { "SerialNumber", "Colour" }, new[] { "", "red" });
            File.WriteAllText(Path.Combine(dir, "b.txt"), "not a workbook");
            var handler = new ExcelHandler(session, false);

            // For one file, column errors come before row errors. Each line starts with the full
            // path and ends with "\n".
            Assert.Equal(file + ": column Colour names no field\n" + file + ": row 2 has no SerialNumber\n",
                handler.ExcelValidator(file, (int)DtsConfigId.ImportXLSXAssets));
            // Given a folder, each file in it is checked. A file that is not a workbook is
            // reported by name rather than stopping the check.
            string errors = handler.ExcelValidator(dir, (int)DtsConfigId.ImportXLSXAssets);
            Assert.Contains(file + ": column Colour names no field", errors);
            Assert.Contains("b.txt: not a readable workbook", errors);
        }

        [Fact]
        public void GoBack_ReenablesBothScheduledImports()
        {
            var session = TestSession.Open(out _);
            var config = session.Projects.Get(VNProject.ProjTemplate.CMIDBATest);
            // Each record's ID is the DtsRecType value cast to int. Both start disabled so that
            // GoBack has to change them.
            foreach (var type in new[] { DtsRecType.ImportScanindexesImportScanindexes, DtsRecType.ImportVerifyIndexesImportVerifyIndexes })
                Set(config, (int)type, (ConfigurationItem.DtsFields.Enabled, 0));

            new ExcelHandler(session, false).GoBack();

            // GoBack should leave each record with Enabled 1, Interval 2 and IntervalUnits 2, read
            // in that order.
            foreach (var type in new[] { DtsRecType.ImportScanindexesImportScanindexes, DtsRecType.ImportVerifyIndexesImportVerifyIndexes })
                Assert.Equal("1 2 2", string.Join(" ", new[] { ConfigurationItem.DtsFields.Enabled, ConfigurationItem.DtsFields.Interval,
                    ConfigurationItem.DtsFields.IntervalUnits }.Select(f => config.Records.GetRecord((int)type).GetFieldValueS(f))));
        }
    }
}
