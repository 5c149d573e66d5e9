/*
 * Holds an approver-macro setup step for a project; its body is empty.
 */
using MqCenCore;
using VNDBUtils;

namespace VNConfigUtils
{
    class Belnenia
    {
        public void SetupApproverMacros(VNProject configProj)
        {
        }
    }
}
