/*
 * Merges duplicate configuration records into their originals, where a copy's ID is its original's
 * ID plus 10000. RemoveDuplicates runs three passes in a fixed order: fields, then tabs, then
 * workflow rules. Each pass queries the project's configuration data store for copy IDs and then,
 * for each copy, repoints references or deletes rows. An exception in one pass is logged and ends
 * that pass, but the later passes still run.
 */
using System;
using System.Data;
using VNDBUtils;
using MqCenCore;
using static VNDBUtils.VNDataStore;
using MqUtilsNET;

namespace VNConfigUtils
{
    class DuplicateRemover
    {
        /// <summary>
        /// Supplies the session and the configuration data store used by every pass.
        /// </summary>
        private VNProject _proj;
        public DuplicateRemover(VNProject proj)
        {
            _proj = proj;
        }
        /// <summary>
        /// Order matters: the tab pass then moves any fields still on a copied tab to the original
        /// tab before deleting that tab.
        /// </summary>
        public void RemoveDuplicates() 
        {
            RemoveDuplicate_Fields();
            RemoveDuplicate_Tabs();
            RemoveDuplicate_Workflows();
        }
        private bool RemoveDuplicate_Fields()
        {
            bool bSucceeded = false;
            try {
                DtsFieldsMgr fieldsMgr = new DtsFieldsMgr(_proj.Session, _proj);
                // A copy has the ID of its original plus 10000 and must share name, table and
                // destination tab with it. For example, copy 10042 pairs with original 42. This
                // pass runs before the tab pass, so a copy may still sit on the copy of its
                // original's tab (ID plus 10000), which counts as the same tab.
                string sql = "SELECT nID FROM tblDtsFields AS A WHERE nID >= 10000 AND nID IN " +
                                "(SELECT nID + 10000 FROM tblDtsFields AS B WHERE A.tName=B.tName AND A.tTableName=B.tTableName " +
                                    "AND (A.nDestinationTabID=B.nDestinationTabID OR A.nDestinationTabID=B.nDestinationTabID + 10000) AND B.nID < 10000)";
                DataSet ds = _proj.DataStore(DataStoreType.Configuration).ExecuteQuery(sql);
                // An empty result leaves the loop with nothing to do.
                if (ds.Tables[0] != null)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        int nID = MqCenUtils.IfNullL(row["nID"]);
                        int originalID = nID - 10000;
                        // The copy's ID is mapped onto its original before the copy's definition
                        // is removed, so the definition is removed only after the mapping call
                        // returns.
                        fieldsMgr.UpdateFieldID(nID, originalID, true);
                        fieldsMgr.RemoveDefinition(nID);
                    }
                }
            }
            catch (Exception e)
            {
                // Logging here ends this pass but lets RemoveDuplicates go on to the next pass.
                MqEventLog.LogError(e);
            }
            return bSucceeded;
        }
        private bool RemoveDuplicate_Tabs()
        {
            bool bSucceeded = false;
            try {
                // Tabs match on subform name alone, for example tab 10003 pairs with tab 3 only if
                // both have the same tSubFormName.
                string sql = "SELECT nID FROM tblTabs AS A WHERE nID >= 10000 AND nID IN " +
                                "(SELECT nID + 10000 FROM tblTabs AS B WHERE A.tSubFormName=B.tSubFormName AND B.nID < 10000)";
                DataSet ds = _proj.DataStore(DataStoreType.Configuration).ExecuteQuery(sql);
                if (ds.Tables[0] != null)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        int nID = MqCenUtils.IfNullL(row["nID"]);
                        int originalID = nID - 10000;
                        // Fields on the copy tab are repointed to the original tab before the tab
                        // row is deleted, so no field keeps the ID of a deleted tab.
                        SQLStatementBuilder b = new SQLStatementBuilder();
                        b.Start_Update(Field.TBL_DTS_FIELDS);
                        b.AddUpdateSet(Field.FLD_TAB_ID, originalID);
                        b.AddEqualCondition(Field.FLD_TAB_ID, nID);
                        _proj.DataStore(DataStoreType.Configuration).ExecuteScalar(b);

                        SQLStatementBuilder b2 = new SQLStatementBuilder();
                        // Deletes only the copy tab row; the original with ID nID minus 10000
                        // stays.
                        b2.Start_Delete("tblTabs");
                        b2.AddEqualCondition("nID", nID);
                        _proj.DataStore(DataStoreType.Configuration).ExecuteNonQuery(b2);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return bSucceeded;
        }
        private bool RemoveDuplicate_Workflows()
        {
            bool bSucceeded = false;
            try
            {
                // Rules match on name alone, with the same 10000 ID offset as fields and tabs.
                string sql = "SELECT nID FROM tblRule AS A WHERE nID >= 10000 AND nID IN " +
                                "(SELECT nID + 10000 FROM tblRule AS B WHERE A.tName = B.tName AND B.nID < 10000)";
                DataSet ds = _proj.DataStore(DataStoreType.Configuration).ExecuteQuery(sql);
                if (ds.Tables[0] != null)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        int nID = MqCenUtils.IfNullL(row["nID"]);
                        // Nothing is repointed for rules: the copy rule row is deleted, then its
                        // conditions, possible values and UI element links keyed by nRuleID. If
                        // any delete throws, the rest for this rule and all later rules are
                        // skipped.
                        SQLStatementBuilder b2 = new SQLStatementBuilder();
                        b2.Start_Delete("tblRule");
                        b2.AddEqualCondition("nID", nID);
                        _proj.DataStore(DataStoreType.Configuration).ExecuteNonQuery(b2);

                        SQLStatementBuilder b3 = new SQLStatementBuilder();
                        b3.Start_Delete("tblRuleCondition");
                        b3.AddEqualCondition("nRuleID", nID);
                        _proj.DataStore(DataStoreType.Configuration).ExecuteNonQuery(b3);

                        SQLStatementBuilder b4 = new SQLStatementBuilder();
                        b4.Start_Delete("tblPossibleValue");
                        b4.AddEqualCondition("nRuleID", nID);
                        _proj.DataStore(DataStoreType.Configuration).ExecuteNonQuery(b4);

                        SQLStatementBuilder b5 = new SQLStatementBuilder();
                        b5.Start_Delete("tblUIElement_Rule");
                        b5.AddEqualCondition("nRuleID", nID);
                        _proj.DataStore(DataStoreType.Configuration).ExecuteNonQuery(b5);

                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return bSucceeded;
        }
    }
}
