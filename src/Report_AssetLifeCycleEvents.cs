using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using MqCenCore;
using MqUtilsNET;
using VNDBUtils;

namespace VNConfigUtils
{
    partial class Report_AssetLifeCycleEvents
    {
        Report _baseReport;
        VNProject _project;
        VNProject _assetsProj;
        MqCensusSessionCore _session;

        /// <summary>
        /// These indexes must match the column order of the table returned by the base report.
        /// </summary>
        const int STUDENT_ID_COL = 0; //student (emp) id that this asset was assigned to
        const int ASSET_TAG_COL = 1; //asset tag of the asset
        const int ASSET_SN_COL = 2; //serial number of the asset
        const int STATUS_CHANGE_COL = 3; //status change, "Assigned"/"Returned"
        const int DESCRIPTION_COL = 4; //description of the event - who assigned it, lost, etc, how the change was detected: inventory, scheduled report or realtime status change

        public Report_AssetLifeCycleEvents(Report baseReport)
        {
            _baseReport = baseReport;
            _project = _baseReport.Project;
            _session = _project.Session;
            // Asset history and records come from the asset tracking project, while ticket fields
            // come from the report's own project.
            _assetsProj = _session.Projects.Get(VNProject.ProjTemplate.AssetTracking);
        }

        public string GenerateFile(DateTime fromDate)
        {
            string generatedFilePath = "";

            try
            {
                Report.ReportParams repParams = new Report.ReportParams()
                {
                    Format = Report.Format.CSV
                };
                if (repParams.Format == Report.Format.CSV)
                {
                    generatedFilePath = _baseReport.GetGeneratedFilePath(repParams.Format, repParams.TimestampName);
                    MqEventLog.LogInformation("Report file to generate:" + generatedFilePath);
                    //+++
                    // IMPORTANT: we must fill in STUDENT_ID_COL, ASSET_TAG_COL, ASSET_SN_COL, STATUS_CHANGE_COL, DESCRIPTION_COL columns
                    //IMPORTANT: Student (emp) ID is the ID number (or sequence of numbers) assigned in Active Directory for the employee with AD username lastname.firstname
                    //IMPORTANT: if User Account GivenName and Surname fields are also filled in, it is better for the user account to be listed in Active Directory using this format:
                    //             Firstname (LastName), with GivenName holding the first names and Surname holding the last names
                    //             This is not enforced by this report, but it can be automatically changed by an Action on the User Account project
                    DataTable report_data = GetData_LostAndRepairTickets(fromDate);
                    // Assignment rows are appended to the ticket table, so ticket rows come first
                    // in the CSV.
                    FillData_AssetsAssignedInPeriod(fromDate, report_data);
                    CSV.DataTableToCSVFile(report_data, generatedFilePath, true);
                    //---
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                generatedFilePath = "";
            }
            // The path is empty when the report failed.
            return generatedFilePath;
        }

        private DataTable GetData_LostAndRepairTickets(DateTime fromDate)
        {
            // Stays null if the report query throws.
            DataTable reportTable = null;

            try
            {
                Report.ReportParams repParams = new Report.ReportParams();
                //+++ here we just can lost tickets model for asset report template
                //NOTE: Asset tag, serial, employee and status change are in the assets model
                //      If we want to start looking by ticket submit date, we need an equivalent conditional in the assets model for their Date Tracked field
                //      In our case, Date Tracked was not filled in, so we had to filter using history
                repParams.Format = Report.Format.CSV;
                ConditionExpressionCollection aApplyCond = new ConditionExpressionCollection();
                // Only tickets submitted on or after fromDate are included.
                aApplyCond.AndGTE(_project.Fields.GetField(HDTicket.DtsFields.Submitted_Date), fromDate);
                repParams.AdditionalConditions = aApplyCond;
                reportTable = _baseReport.GetReportData(repParams);
                //---
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return reportTable;
        }

        private void FillData_AssetsAssignedInPeriod(DateTime fromDate, DataTable tableToFill)
        {
            try
            {
                //NOTE: here we are filling in the STUDENT_ID_COL, STATUS_CHANGE_COL
                DtsRecHistoryQuery histQuery = new DtsRecHistoryQuery(_assetsProj);
                SQLStatementBuilder otherConditions = new SQLStatementBuilder();
                // The history filter compares the stored status text, so the choice name at index
                // 1 is looked up here; reordering the Status choices changes which changes are
                // matched.
                string statusValueDeployed = _assetsProj.Fields.GetField(Asset.DtsFields.Status).ChoiceValues.GetName(1);
                otherConditions.AddEqualCondition("tCurrentValue", statusValueDeployed); //we only want assetds that were deployed
                int[] fieldsToInclude = { Asset.DtsFields.Status.ID };
                histQuery.Load(fromDate, 0, fieldsToInclude, otherConditions.WhereCondition, 0);
                List<DtsRecHistoryChange> changes = histQuery.Changes;
                if (changes != null && changes.Count > 0)
                {
                    foreach (DtsRecHistoryChange change in changes)
                    {
                        // One row per status change, so an asset deployed more than once in the
                        // period appears once for each deployment.
                        AddOneAssetsAssignedRow(tableToFill, change.DtsRecordID, change);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void AddOneAssetsAssignedRow(DataTable tableToFill, int assetID, DtsRecHistoryChange histRec)
        {
            try
            {
                // Assets whose record cannot be loaded are skipped without a row.
                DtsRecord assetRec = _assetsProj.Records.GetRecord(assetID, false);
                if (assetRec != null)
                {
                    VNDataRow newrow = new VNDataRow(tableToFill.NewRow());
                    // Columns are set by index, so the ticket table must keep these columns at
                    // positions 0 to 3. DESCRIPTION_COL is not filled for assignment rows.
                    newrow.Set(STUDENT_ID_COL, GetAssignee_IDWithinOrg(assetRec, histRec));
                    newrow.Set(ASSET_TAG_COL, assetRec.GetFieldValueS(Asset.DtsFields.AssetTag));
                    newrow.Set(ASSET_SN_COL, assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber));
                    newrow.Set(STATUS_CHANGE_COL, "Assigned");
                    tableToFill.Rows.Add(newrow.DataRow);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private string GetAssignee_IDWithinOrg(DtsRecord assetRec, DtsRecHistoryChange histRec)
        {
            // Stays empty when there is no history record, no allocation change, no matching user,
            // or an error.
            string employeeID = "";
            try
            {
                if (histRec != null)
                {
                    //+++ need to find the person that was assigned with this ticket
                    DtsRecHistoryQuery histQuery = new DtsRecHistoryQuery(_assetsProj);
                    // Reads the allocation field's history at the same revision as the status
                    // change, so the assignee is the one set in that change.
                    List<DtsRecHistoryChange> changes = histQuery.Query(assetRec.ID, Asset.DtsFields.Allocated_To_Person_MainTab.ID, histRec.Revision);
                    if (changes != null && changes.Count > 0)
                    {
                        // Only the first returned change is used; its new value is treated as a
                        // user key.
                        string keyID = MqCenUtils.IfNull(changes[0].NewValue);
                        UserAccount user = _session.UserAccounts.FirstWithAnyKey(keyID);
                        if (user != null)
                        {
                            employeeID = user.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.EmployeeID);
                        }
                    }
                    //---
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return employeeID;
        }

    }
}
