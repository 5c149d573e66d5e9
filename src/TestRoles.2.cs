using MqCenCore;
using VNDBUtils;

namespace VNConfigUtils
{
    class TestRoles
    {
        /// <summary>
        /// Applies the asset provisioning rules of a role to its users.
        /// </summary>
        /// <param name="session"></param>
        public void ApplyAssetProvisioningRulesToUsers(MqCensusSessionCore session)
        {
            // This always works on record 2 of the role integration project.
            Role r = new Role(session.Projects.Get(VNProject.ProjTemplate.integrationRolesMgmt).Records.GetRecord(2, false));
            r.ApplyAssetProvisioningRulesToUsers();
        }
    }
}
