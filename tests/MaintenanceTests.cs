/*
 * Three tests, each on a fresh session folder from TestSession. The first seeds duplicated
 * configuration rows, runs the duplicate remover, and checks which rows survive and where
 * references to removed copies now point. The second writes a quiz results CSV and checks the text
 * file written beside it. The third updates records in two projects and checks the per-project row
 * counts the database diagnostic reports.
 */
using System;
using System.IO;
using System.Linq;
using MqCenCore;
using VNDBUtils;
using Xunit;

namespace VNConfigUtils.Tests
{
    public class MaintenanceTests
    {
        [Fact]
        public void RemoveDuplicates_DropsCopiesAndMovesReferencesToOriginals()
        {
            // The out folder is discarded because this test reads everything back through the
            // configuration data store.
            var project = TestSession.Open(out _).Projects.Get(VNProject.ProjTemplate.Tbl_DTS);
            var store = project.DataStore(VNDataStore.DataStoreType.Configuration);
            // Tab 10005 repeats tab 5's sub-form name and tab 6 has no copy, so only 5 and 6 are
            // expected to remain.
            store.ExecuteScalar("INSERT INTO tblTabs (nID, tSubFormName) VALUES (5, 'Main'), (10005, 'Main'), (6, 'Other')");
            // 10042 matches 42 in name, table and tab, so it is expected to be dropped, and
            // references to it are expected to move to 42.
            store.ExecuteScalar("INSERT INTO tblDtsFields (nID, tName, tTableName, nDestinationTabID) VALUES " +
                "(42, 'Color', 'tblDts', 5), (10042, 'Color', 'tblDts', 5), (43, 'Size', 'tblDts', 6), (10043, 'Size', 'tblDts', 10005), (44, 'Weight', 'tblDts', 5), (10044, 'Weight', 'tblDts', 10005)");
            // Rule 10007 repeats rule 7 and is expected to go. Rule 10008 has no same-named
            // original, so it stays even though its only condition refers to the copied field
            // 10042.
            store.ExecuteScalar("INSERT INTO tblRule (nID, tName) VALUES (7, 'Assign'), (10007, 'Assign'), (10008, 'Only copy')");
            // The condition (10007, 10042) is expected to disappear with its rule, and (10008,
            // 10042) is expected to be retargeted to field 42, giving 7:42,10008:42.
            store.ExecuteScalar("INSERT INTO tblRuleCondition (nRuleID, nFieldID) VALUES (7, 42), (10007, 10042), (10008, 10042)");
            // The possible value and UI element that hang on copied rule 10007 are expected to be
            // deleted rather than moved to rule 7, since the final query returns no rows.
            store.ExecuteScalar("INSERT INTO tblPossibleValue (nRuleID, nFieldID, tName) VALUES (10007, 42, 'x')");
            store.ExecuteScalar("INSERT INTO tblUIElement_Rule (nRuleID, tElement) VALUES (10007, 'btn')");

            new DuplicateRemover(project).RemoveDuplicates();

            // Ids joins the first column of every row with commas, so an empty result compares as
            // an empty string.
            string Ids(string sql) => string.Join(",", store.ExecuteQuery(sql).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()));
            // 10044 sits on 10005, the copy of its original's tab 5, so it is a copy; 10043 sits on 10005, not on a copy
            // of its original's tab 6, so it is no copy, and its tab moves to 5.
            Assert.Equal("42:5,43:6,44:5,10043:5", Ids("SELECT nID || ':' || nDestinationTabID FROM tblDtsFields ORDER BY nID"));
            Assert.Equal("5,6", Ids("SELECT nID FROM tblTabs ORDER BY nID"));
            Assert.Equal("7,10008", Ids("SELECT nID FROM tblRule ORDER BY nID"));
            Assert.Equal("7:42,10008:42", Ids("SELECT nRuleID || ':' || nFieldID FROM tblRuleCondition ORDER BY nRuleID"));
            Assert.Equal("", Ids("SELECT nID FROM tblPossibleValue UNION ALL SELECT nID FROM tblUIElement_Rule"));
        }

        [Fact]
        public void QuizResultsCsv_BecomesTextBesideIt()
        {
            TestSession.Open(out string folder);
            string csv = Path.Combine(folder, "quiz.csv");
            // The quoted question text keeps its comma inside one cell. The .Correct? column and
            // the student name are not expected in the output, and the question cell left empty in
            // the first row drops that question together with its response, so the word hidden
            // never appears.
            File.WriteAllText(csv, "Survey/Quiz Name,Student Name,Question #1,Question #1.Response,Question #1.Correct?,Question #2,Question #2.Response\r\n" +
                "Quiz 1,Ann,\"Capital, of France?\",Paris,Yes,,hidden\r\nQuiz 2,Bob,Q1,,No,Q2,A2\r\n");

            new ThinkrificConverter().Convert(csv);

            // An unanswered question hides no other column.
            Assert.Equal("Quiz 1\r\n------\r\nQuestion #1 - Capital, of France?\r\nQuestion #1.Response -  - Paris\r\n\r\n\r\n" +
                "Quiz 2\r\n------\r\nQuestion #1 - Q1\r\nQuestion #1.Response -  - \r\n\r\nQuestion #2 - Q2\r\nQuestion #2.Response -  - A2\r\n\r\n\r\n",
                File.ReadAllText(Path.Combine(folder, "quiz.txt")));

            // An upper-case extension: the text still goes beside the file, which stays as it was.
            string upper = Path.Combine(folder, "quiz2.CSV");
            File.Copy(csv, upper);
            new ThinkrificConverter().Convert(upper);
            Assert.Equal(File.ReadAllText(csv), File.ReadAllText(upper));
            // The output name is the CSV name with its extension replaced by .txt whatever its
            // case, here quiz2.txt.
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "quiz.txt")), File.ReadAllText(Path.Combine(folder, "quiz2.txt")));
        }

        [Fact]
        public void DatabaseSection_CountsRowsOfEachProject()
        {
            var session = TestSession.Open(out _);
            var assets = session.Projects.Get(VNProject.ProjTemplate.Asset);
            var values = assets.FieldValuesToSave();
            values.Add(Asset.DtsFields.SerialNumber, "S1");
            // Passing an array of ids writes the same values to records 1 and 2.
            assets.Records.Update(new[] { 1, 2 }, values);
            var users = session.Projects.GetUsersProject();
            values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.Full_Name, "Ann Lee");
            // Each Update is expected to add one revision row, so the two assets give 2 and the
            // one user gives 1. The users project keeps its records in tblUser, leaving its tblDts
            // at 0.
            users.Records.Update(3, values);

            // The expected text is written with \n and converted to Environment.NewLine, so the
            // comparison holds on any platform's line ending.
            Assert.Equal(("Project: Asset\ntblDts: 2 records\ntblUser: 0 records\ntblRevisionHistory: 2 records\n\n" +
                "Project: Users\ntblDts: 0 records\ntblUser: 1 records\ntblRevisionHistory: 1 records\n\n").Replace("\n", Environment.NewLine),
                Diag_Database.GetLog(session));
        }
    }
}
