/*
 * Test routines that run against a live census session and report each outcome as a bool. Each
 * public method opens its own trusted session through GetSession, takes the resources, help desk
 * or users project, changes records and checks the result. Three of the methods return true
 * whatever happens, so only the recent-user auto-assign, history and work-team checks can report
 * failure. Two of the methods hand the project or session they opened to TestAutoAssign and
 * TestWorkTeams.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace VNConfigUtils
{
	public class TestTaskExecuter
	{
		/// <summary>
		/// Reads the user and session file from the service's logon info file, then opens a trusted
		/// session with them. A new session is opened on every call, and nothing in this class
		/// closes it.
		/// </summary>
		public MqCensusSessionCore GetSession()
		{
            MqCensusSessionCore session = new MqCensusSessionCore();
			VNLogonInfoFile liFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            session.OpenTrustedSession(liFile.User, liFile.CenSessionFile, "<trusted-session-key>");
			return session;
		}

        public bool CreateGoogleActionsToExecute()
        {
            // The session from GetSession is not kept; only the project reached through it is
            // used.
            VNProject project = GetSession().Projects.GetResourcesProject();
            FieldValueCollection fv = project.FieldValuesToSave();
            // The integration source is added once, before the loops. Since fv is never cleared
            // here, it is still in fv for every update below.
            fv.Add(Asset.DtsFields.IntegrationSource, (int)IntegrationSource.Windows, "");
            // IDs come from the project's query 35, and the loops below index up to 29, so a
            // result with fewer than 30 IDs throws IndexOutOfRangeException partway through.
            int [] assetIDs = project.Records.GetIDs(project.Queries.Get(35));
            // Entries 0-11 get a Suspend action (12 records), 12-21 get Reset (10 records) and
            // 22-29 get UnEnroll (8 records). All of them carry the same text argument.
            for (int i = 0; i < 12; i++)
            {
                fv.Add(Asset.DtsFields.ToDoActions, (int)GmailAssetActionTypes.Suspend, "test CreateGoogleActionsToExecute");
                project.Records.Update(assetIDs[i], fv);
            }
            for (int i = 12; i < 22; i++)
            {
                fv.Add(Asset.DtsFields.ToDoActions, (int)GmailAssetActionTypes.Reset, "test CreateGoogleActionsToExecute");
                project.Records.Update(assetIDs[i], fv);
            }
            for (int i = 22; i < 30; i++)
            {
                fv.Add(Asset.DtsFields.ToDoActions, (int)GmailAssetActionTypes.UnEnroll, "test CreateGoogleActionsToExecute");
                project.Records.Update(assetIDs[i], fv);
            }
            return true;
        }

        public bool TestAutoAssignFromRecentUser()
        {
            bool ret = false;
            MqCensusSessionCore session = this.GetSession();
            VNProject project = session.Projects.GetResourcesProject();
            FieldValueCollection fv = project.FieldValuesToSave();
            Asset a = session.AssetCollection.FindFirstWithSerialNumber("S4NB115", 314, AssetCollection.FieldsSetEnum.Fields_for_Project);

            // Three built-in user names joined by newlines. The check after the allocator runs
            // expects the first of them.
            string recentUsers = UserAccount.BuiltinUsers.Donald_Nathan.UserName + "@yourcompany\n" +
                UserAccount.BuiltinUsers.Chris_Hubbard.UserName + "@yourcompany\n" +
                UserAccount.BuiltinUsers.Daniel_Ambler.UserName + "@yourcompany";
            
            // lastLogon is null when the asset has no history, and the seeding block is then
            // skipped. Otherwise seeding runs only when the latest change is more than 3 days old.
            DtsRecHistoryChange lastUpdate = a.DtsRecAsset.History.GetMostRecentChange("");
            DateTime? lastLogon = lastUpdate == null ? null : (DateTime?)lastUpdate.TimeStamp;
            if (lastLogon != null && lastLogon < DateTime.Now.AddDays(-3))
            {
                // Status value 2 is written before the backdated history entry is built.
                fv.Add(Asset.DtsFields.Status, 2, "");
                a.DtsRecAsset.Update(fv);

                DtsRecHistoryChange change = new DtsRecHistoryChange(project);
                change.DtsRecordID = a.DtsRecAsset.ID;
                // The revision is read again after the status update above, so the new entry
                // follows that update's revision; a latest revision of 7 gives 8.
                change.Revision = a.DtsRecAsset.History.GetMostRecentChange("").Revision + 1;
                change.FieldID = Asset.DtsFields.RecentUsers.ID;
                change.SourceIP = project.Session.SessionContext.ClientIPAddress;
                change.SourceName = project.Session.SessionContext.SessionID.ToString();
                change.PreviousValue = "";
                change.NewValue = recentUsers;
                // Backdated by 3 days, so the recorded change is already 3 days old when the
                // allocator runs with its 2-day setting below.
                change.TimeStamp = DateTime.Now.AddDays(-3);
                change.UserName = project.Session.GetUserName();
                change.Add();
                // The same value is then written to the field itself, after its history row
                // exists.
                fv.Add(Asset.DtsFields.RecentUsers, recentUsers, "");
                a.DtsRecAsset.Update(fv);
            }

            AssetAutoAllocator allocator = new AssetAutoAllocator(project);
            var ap = new AssetAutoAllocator.AutoAssignParams();
            ap.AssignAfterConsecutiveDays = 2;
            // The logon-count threshold copies the day threshold, so both are 2.
            ap.AssignAfterConsecutiveLogons = ap.AssignAfterConsecutiveDays;
            allocator.AssignFromRecentUser(a, ap);
            // Passes only if the allocator set the allocation to the first user in recentUsers.
            if (a.AllocatedToPerson == UserAccount.BuiltinUsers.Donald_Nathan.ID)
            {
                ret = true;
            }

            return ret;
        }

        public bool TestCIOWithHistory()
        {
            bool ret = false;
            MqCensusSessionCore session = this.GetSession();
            VNProject project = session.Projects.GetResourcesProject();
            FieldValueCollection fv = project.FieldValuesToSave();
            Asset a = session.AssetCollection.FindFirstWithSerialNumber("S4NL125", 314, AssetCollection.FieldsSetEnum.Fields_for_Project);
            // Taken before the change, so the history query below returns only entries from this
            // run onward.
            DateTime before = DateTime.Now;
            int val = 0;
            // change value
            if (a.AllocatedToPerson == UserMacros.None.ID)
                val = UserAccount.BuiltinUsers.Chris_Hubbard.ID;
            else
                val = UserMacros.None.ID;
            // The toggle turns None into the built-in user's ID and any other allocation into
            // None, so the update is always a real change.
            fv.Add(Asset.DtsFields.Allocated_To_Person, val, "");
            if (a.DtsRecAsset.Update(fv))
            {
                // Get history for asset
                DtsRecHistoryQuery h = new DtsRecHistoryQuery(project);
                // Loads history since before for the allocation and status fields. A Status entry
                // must also be present, or the test fails at the second Find.
                h.Load(before, a.ID, new int[] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Status.ID });
                var changes = h.Changes;
                var ch = changes.Find(c => c.FieldID == Asset.DtsFields.Allocated_To_Person.ID);
                if (ch != null)
                {
                    // History holds the choice name rather than the raw ID, so val is converted
                    // before the comparison.
                    var newValueName = project.Fields.GetField(Asset.DtsFields.Allocated_To_Person).ConvertToChoiceNameIfNeeded(val.ToString());
                    if (ch.NewValue == newValueName)
                    {
                        ch = changes.Find(c => c.FieldID == Asset.DtsFields.Status.ID);
                        if (ch != null)
                        {
                            // Second round: reset the start time, toggle again from the asset's
                            // current allocation and repeat the same check on the reused query
                            // object.
                            before = DateTime.Now;
                            // change value
                            if (a.AllocatedToPerson == UserMacros.None.ID)
                                val = UserAccount.BuiltinUsers.Chris_Hubbard.ID;
                            else
                                val = UserMacros.None.ID;
                            fv.Add(Asset.DtsFields.Allocated_To_Person, val, "");
                            a.DtsRecAsset.Update(fv);
                            h.Load(before, a.ID, new int[] { Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Status.ID });
                            changes = h.Changes;
                            ch = changes.Find(c => c.FieldID == Asset.DtsFields.Allocated_To_Person.ID);
                            if (ch != null)
                            {
                                newValueName = project.Fields.GetField(Asset.DtsFields.Allocated_To_Person).ConvertToChoiceNameIfNeeded(val.ToString());
                                if (ch.NewValue == newValueName)
                                {
                                    ret = true;
                                }
                            }
                        }
                    }
                }
            }
            // ret is true only if both rounds found a matching allocation entry and the first
            // round also found a Status entry.
            return ret;
        }

        public bool TestCalculateChargeableCost()
        {
            MqCensusSessionCore session = this.GetSession();
            // The charge formula choice table is created before help desk record 1 gets a
            // chargeable cost of 100. The result is never inspected.
            ApplicationSetup setup = new ApplicationSetup();
            setup.CreateChoiceTable_ChargeFormula(session);
            HDTicket t = new HDTicket(session.Projects.GetHelpDeskProject().Records.GetRecord(1, false));
            t.UpdateChargeableCost(100);

            return true;
        }
        public bool TestAutoAssign_Immediate()
        {
            MqCensusSessionCore session = this.GetSession();
            VNProject project = session.Projects.GetResourcesProject();
            // The delegated test's outcome is not checked, so this always returns true.
            new TestAutoAssign().TestAutoAssign_Immediate(project);
            return true;
        }
        public bool TestWorkTeamMembers()
        {
            MqCensusSessionCore session = this.GetSession();
            TestWorkTeams t = new TestWorkTeams();
            return t.TestWorkTeamMembers(session);
        }
    }
}
