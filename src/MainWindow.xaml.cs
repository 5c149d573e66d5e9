/*
 * Runs one of many maintenance, sync and test jobs, chosen by the text of the clicked button,
 * against one session shared by every job. The job handler asks for its inputs through small
 * prompt helpers. A helper throws OperationCanceledException on an empty or unknown answer, and
 * the handler swallows it, so the job is never started. Any other failure is shown as a message
 * box. Started with one of two import arguments, the window instead runs that Excel import once it
 * has loaded, then closes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MqCenCore;

namespace VNConfigUtils
{
    /// <summary>
    /// One button per job. Started with ImportAssetsFromExcel or ImportUsersFromExcel as its first
    /// argument, it runs that Excel import on the command line and closes.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Field initializers run before the constructor, so this session already exists when the
        /// Loaded handler or any button handler uses it.
        /// </summary>
        readonly MqCensusSessionCore _session = new TestTaskExecuter().GetSession();

        public MainWindow()
        {
            InitializeComponent();
            // Index 0 of GetCommandLineArgs is the executable, so args[1] is the first real
            // argument.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1 && (args[1] == "ImportAssetsFromExcel" || args[1] == "ImportUsersFromExcel"))
            {
                // The import waits until the window has loaded. It gets the whole argument array,
                // the executable and job name included.
                Loaded += (s, e) =>
                {
                    if (args[1] == "ImportAssetsFromExcel")
                        new ExcelHandler(_session, false).ImportAssetsFromExcel(args);
                    else
                        new ExcelHandler(_session, false).ImportUsersFromExcel(args);
                    // Close follows the import, so the window stays open until the import returns.
                    Close();
                };
            }
        }

        /// <summary>The answer to the prompt; an empty answer ends the handler without calling the job.</summary>
        static string Ask(string text)
        {
            // An empty answer becomes a cancellation, which Job_Click catches silently, so a
            // prompt left blank aborts the whole job.
            string answer = PromptDialog.ShowDialog(text, "VNConfigUtils");
            return answer != "" ? answer : throw new OperationCanceledException();
        }

        /// <summary>
        /// The format hint is added to the prompt text. Text in any other shape makes ParseExact
        /// throw FormatException, which Job_Click shows as a message. A blank answer cancels before
        /// any parsing.
        /// </summary>
        static DateTime AskDate(string text) => DateTime.ParseExact(Ask(text + " (yyyy-MM-dd)"), "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>The project the user names; an unknown project ends the handler without calling the job.</summary>
        VNProject AskProject()
        {
            // PromptProject fills the project by ref and leaves it null when none is chosen, which
            // then cancels the job.
            VNProject project = null;
            new InteractiveHelper(_session).PromptProject(ref project);
            return project ?? throw new OperationCanceledException();
        }

        /// <summary>
        /// The caption is looked up only in the given project, so callers ask for the project
        /// first. A caption with no report cancels.
        /// </summary>
        Report AskReport(VNProject project) => project.Reports.GetFirstWithCaption(Ask("Report caption")) ?? throw new OperationCanceledException();

        /// <summary>The asset or user account field of that name; an unknown name ends the handler.</summary>
        static DeclaredDtsField AskField()
        {
            string name = Ask("Field name");
            // Looks the name up by reflection among the public static fields of the two DtsFields
            // classes. GetValue(null) reads a static field, and OfType drops nulls and values of
            // other types. The asset class is searched first, so if both declare the name, the
            // asset field wins. Type.GetField matches case-sensitively.
            return new[] { typeof(Asset.DtsFields), typeof(UserAccount.DtsFields) }.Select(t => t.GetField(name)?.GetValue(null))
                .OfType<DeclaredDtsField>().FirstOrDefault() ?? throw new OperationCanceledException();
        }

        private void Job_Click(object sender, RoutedEventArgs e)
        {
            // The job name is the button's Content when that is a string. Any other Content gives
            // null, which matches no case, so nothing runs. msg starts empty and is filled through
            // ref or out by the jobs that report text.
            string job = (e.OriginalSource as Button)?.Content as string, msg = "";
            // A cancellation from any prompt ends the handler with no message. Every other
            // exception shows only its Message.
            try
            {
                // Arguments are evaluated left to right, so the prompts appear in the order they
                // are written. For example, the life-cycle report asks for the project, then the
                // report caption, then the date.
                switch (job)
                {
                    case "Diagnostics file": new DiagnosticsFile().Generate(_session); break;
                    case "HTML description to text":
                        // The project is asked first. The field prompt calls PromptDialog directly
                        // rather than Ask, so an empty answer is passed on to the converter
                        // instead of cancelling.
                        var htmlProject = AskProject();
                        HTMLToTextConverter.Convert(htmlProject, PromptDialog.ShowDialog("Field name (empty: the default)", "VNConfigUtils"));
                        break;
                    case "Remove duplicate fields, tabs and workflows": new DuplicateRemover(AskProject()).RemoveDuplicates(); break;
                    case "Check admin references": new ReferencesChecker().CheckAdminReferences(); break;
                    case "Users setup": new DebugCode().Execute(_session, false); break;
                    case "Merged CSV report":
                        // The project is kept in a variable because both the report lookup and the
                        // report generation need the same one.
                        var reportProject = AskProject();
                        new CustomReports().GenerateMergedCSVReports(reportProject, AskReport(reportProject));
                        break;
                    case "Asset life-cycle events report":
                        MessageBox.Show(new Report_AssetLifeCycleEvents(AskReport(AskProject())).GenerateFile(AskDate("From date")));
                        break;
                    case "Quiz results CSV to text": new ThinkrificConverter().Convert(Ask("CSV path")); break;

                    case "Azure import devices": AzureTest.ImportDevices(_session); break;
                    case "Azure import users": AzureTest.ImportUsers(_session); break;
                    case "Azure sync": AzureTest.Sync(_session); break;
                    case "Azure log all groups": AzureTest.LogAllGroups(_session); break;
                    case "Azure user details": AzureTest.GetUserDetails(Ask("E-mail"), _session); break;

                    case "Sync OUs and users": new GoogleConnectionManager(_session).Sync_NoWeb(0, ImportRule.ImportEntityType.User); break;
                    case "Sync devices": new GoogleConnectionManager(_session).Sync_NoWeb(0, ImportRule.ImportEntityType.Asset); break;
                    case "Import new devices": new GoogleConnectionManager(_session).SyncNewDevices_NoWeb_v1(); break;
                    case "Add missing devices": new GoogleConnectionManager(_session).SyncNewDevices_NoWeb_v2(); break;
                    case "Import custom fields (serials)":
                        // Splitting on commas and spaces with RemoveEmptyEntries turns "A1,
                        // B2,,C3" into A1, B2 and C3. Serials with no matching asset are dropped
                        // by the null filter.
                        var assets = Ask("Serial numbers, comma-separated").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(sn => _session.AssetCollection.FindFirstWithSerialNumber(sn.Trim(), 314, AssetCollection.FieldsSetEnum.NecessaryCustomFields))
                            .Where(a => a != null).ToList();
                        // This job and the project variant below pass the same four field IDs.
                        new GoogleConnectionManager(_session).ImportCustomFieldsOnly_CheckIfSyncCustomFields(assets, true, Asset.DtsFields.Allocated_To_Person.ID,
                            Asset.DtsFields.Location.ID, Asset.DtsFields.AssetTag.ID, Asset.DtsFields.Notes.ID);
                        break;
                    case "Import custom fields (project)":
                        new GoogleConnectionManager(_session).ImportCustomFieldsOnly_RegardlessOfSyncCustomFieldsSetting(AskProject(), true, Asset.DtsFields.Allocated_To_Person.ID,
                            Asset.DtsFields.Location.ID, Asset.DtsFields.AssetTag.ID, Asset.DtsFields.Notes.ID);
                        break;
                    case "Import notes (serials)":
                        new GoogleConnectionManager(_session).ImportNotesOnly(Ask("Serial numbers, comma-separated").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(sn => sn.Trim()).ToArray());
                        break;
                    // int.Parse throws FormatException on text that is not a number, and the outer
                    // catch shows that message.
                    case "Suspend user": new GoogleConnectionManager(_session).Sync_SuspendUser(int.Parse(Ask("User ID"))); break;
                    case "Count devices in OUs": new GoogleConnectionManager(_session).CountDevicesInOUsToImport(); break;
                    case "Log all groups": new GoogleConnectionManager(_session).LogAllGroups(); break;
                    case "Device details":
                        // The device is read only when found is true.
                        bool found = new GoogleConnectionManager(_session).GetAssetDetailsFromGoogle(Ask("Serial number"), out var device);
                        MessageBox.Show(found ? string.Join(Environment.NewLine, device.SerialNumber, device.Status, device.OrgUnitPath, device.AnnotatedUser,
                            device.AnnotatedAssetId, device.AnnotatedLocation, device.Notes) : "Not found");
                        break;
                    case "Sync assets updated since": new GoogleConnectionManager(_session).SyncAssetsUpdatedSince(AskDate("Updated since")); break;
                    case "Execute pending actions": new GoogleConnectionManager(_session).ExecutePendingActions(); break;
                    case "Log all OUs": new GoogleConnectionManager(_session).LogAllOUs(); break;
                    case "Execute pending actions for asset": new GoogleConnectionManager(_session).ExecutePendingActionsForAsset(int.Parse(Ask("Asset ID"))); break;
                    case "Update device in Google": new GoogleConnectionManager(_session).UpdateDeviceInGoogle(Ask("Serial number")); break;
                    case "Sync asset": new GoogleConnectionManager(_session).SyncAsset(Ask("Serial number")); break;
                    case "Health checks (full)": MessageBox.Show(new GoogleConnectionManager(_session).ExecuteHealthChecks(true)); break;
                    case "Health checks (quick)": MessageBox.Show(new GoogleConnectionManager(_session).ExecuteHealthChecks(false)); break;

                    case "Validate Excel":
                        // The path is asked before the configuration ID.
                        string path = Ask("File or folder path");
                        MessageBox.Show(new ExcelHandler(_session, false).ExcelValidator(path, int.Parse(Ask("Configuration ID"))));
                        break;
                    case "Restore scheduled import settings": new ExcelHandler(_session, false).GoBack(); break;

                    case "Reassign auto-unallocated assets":
                        var reassignProject = AskProject();
                        // The prompts come in argument order: updated-after date, assigned-after
                        // date, simulation flag, maximum. bool.Parse accepts true or false in any
                        // letter case and throws on any other text.
                        new DtsRecordRollback().AssignAutoUnallocatedAssets(reassignProject, AskDate("Updated after"), AskDate("Assigned after"),
                            bool.Parse(Ask("Simulation (true/false)")), int.Parse(Ask("Maximum assets")));
                        break;
                    case "Unassign auto-allocated assets": new DtsRecordRollback().UnassignAutoAllocatedAssets(AskProject()); break;
                    case "Restore cleared user fields": new DtsRecordRollback().UpdateClearedUserFields(AskProject()); break;
                    case "Roll back to value before import":
                        var importProject = AskProject();
                        new DtsRecordRollback().RollbackToLastValueImportedFrom(importProject, AskField(), Ask("User name"), Ask("Import source"));
                        break;
                    // Both labels share one body. The same inputs are gathered once, and the job
                    // text then picks which rollback runs. Either rollback fills msg, which is
                    // shown afterwards.
                    case "Roll back status wrongly set to In Stock":
                    case "Roll back status wrongly set to Retired":
                        var statusProject = AskProject();
                        string user = Ask("User name");
                        DateTime from = AskDate("From date"), to = AskDate("To date");
                        int recordID = int.Parse(Ask("Record ID (0: all)"));
                        bool simulation = bool.Parse(Ask("Simulation (true/false)"));
                        if (job == "Roll back status wrongly set to In Stock")
                            new DtsRecordRollback().RollbackAssetStatus_WronglyAutoSetToInStock(user, from, to, recordID, simulation, statusProject, ref msg);
                        else
                            new DtsRecordRollback().RollbackAssetStatus_WronglyAutoSetToRetired(user, from, to, recordID, simulation, statusProject, ref msg);
                        MessageBox.Show(msg);
                        break;
                    case "Roll back after Google deprovisioned":
                        var deprovisionedProject = AskProject();
                        // The date prompts run after the project prompt. The process's own
                        // command-line arguments, not anything typed here, supply the extra
                        // parameters.
                        new DtsRecordRollback().RollbackChanges_AfterGoogleStatusDeprovisioned(AskDate("From date"), AskDate("To date"), deprovisionedProject, ref msg,
                            DtsRecordRollback.CreateParamsFromCmdLine(Environment.GetCommandLineArgs()));
                        MessageBox.Show(msg);
                        break;
                    case "Verify after Google-deprovisioned rollback": new DtsRecordRollback().VerifyAfterRollback_AfterGoogleStatusDeprovisioned(AskProject()); break;
                    case "Reassign assets held on a date":
                        VNProject queryProject = null;
                        VNQuery query = null;
                        new InteractiveHelper(_session).PromptProjectQuery(ref queryProject, ref query);
                        // PromptProjectQuery leaves the query null when none is chosen. Returning
                        // here ends the job with no message, just like a cancelled prompt.
                        if (query == null)
                            return;
                        new DtsRecordRollback().ReassignAssetsToUsersThatWereAssignedOnDate(_session, query, AskDate("Date"), bool.Parse(Ask("Simulation (true/false)")));
                        break;

                    // These test jobs each create their own TestTaskExecuter rather than reusing
                    // the one that built the session, and show their result's ToString.
                    case "CreateGoogleActionsToExecute": MessageBox.Show(new TestTaskExecuter().CreateGoogleActionsToExecute().ToString()); break;
                    case "TestAutoAssignFromRecentUser": MessageBox.Show(new TestTaskExecuter().TestAutoAssignFromRecentUser().ToString()); break;
                    case "TestCIOWithHistory": MessageBox.Show(new TestTaskExecuter().TestCIOWithHistory().ToString()); break;
                    case "TestCalculateChargeableCost": MessageBox.Show(new TestTaskExecuter().TestCalculateChargeableCost().ToString()); break;
                    case "TestAutoAssign_Immediate": MessageBox.Show(new TestTaskExecuter().TestAutoAssign_Immediate().ToString()); break;
                    case "TestWorkTeamMembers": MessageBox.Show(new TestTaskExecuter().TestWorkTeamMembers().ToString()); break;
                    case "Auto-assign immediately": new TestAutoAssign().TestAutoAssign_Immediate(AskProject()); break;
                    case "Assign from asset tag": new TestBusinessRules().CreateRule_AssignFromAssetTag(AskProject()); break;
                    case "JAMF school rules": new TestJAMF(_session).SchoolAlternative(); break;
                    case "List XML": new TestLists().TestGetListXML(_session); break;
                    case "Assignee location but OU from mapping": new TestOUsAndLocations().TestSetAssetAssigneeLocationButOUFromMapping(_session); break;
                    case "Apply asset provisioning rules": new TestRoles().ApplyAssetProvisioningRulesToUsers(_session); break;

                    case "Logon check":
                        // The logon result and the text set through out are shown on two lines.
                        bool logon = new VZRemoteHealthMonitor().TestLogon_OneURL(Ask("URL"), out msg);
                        MessageBox.Show(logon + Environment.NewLine + msg);
                        break;
                    case "Web gateway logon": new TestVZUI().TestLogon(Ask("Host"), _session); break;
                    case "Customer web gateway logons": new TestVZUI().TestCustomerVZLogons(_session); break;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exc)
            {
                // Only the message is shown, so any inner exception or stack trace stays hidden.
                MessageBox.Show(exc.Message);
            }
        }
    }
}
