/*
 * Checks that the work team members macro for Team A, resolved on a built-in user's record, yields
 * exactly four expected built-in user IDs.
 */
using MqCenCore;

namespace VNConfigUtils
{
    class TestWorkTeams
    {
        public bool TestWorkTeamMembers(MqCensusSessionCore session)
        {
            bool ret = false;
            VNProject usersProject = session.Projects.GetUsersProject();
            UserAccount user = usersProject.Records.GetRecord(UserAccount.BuiltinUsers.Robert_Green.ID, false) as UserAccount;
            string resolvedMembers = user.ResolveFormula(BuiltInMacro.BuildMacroName("work team members", "Team A"), null, 0, 0);
            // Compared as strings, so the resolved IDs must match in the same order as the list
            // built here.
            if (resolvedMembers == FilterFormula.BuildListOfIDs(new int[] { UserAccount.BuiltinUsers.Administrator.ID, UserAccount.BuiltinUsers.Brenda_Waters.ID, UserAccount.BuiltinUsers.Daniel_Ambler.ID, UserAccount.BuiltinUsers.Donald_Nathan.ID }))
                ret = true;
            return ret;
        }
    }
}
