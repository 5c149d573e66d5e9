/*
 * Calls Reference.TestCOM for each of five fixed COM class names in order, then lists them all in
 * a message box.
 */
using MqCenCore;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace VNConfigUtils
{
    class ReferencesChecker
    {
        public void CheckAdminReferences()
        {
            List<string> refs = new List<string>(){"Access.Application", "ADODB.Recordset", "DAO.Recordset", "stdole.StdFont", "VBA.Collection" };
            foreach (var aRef in refs)
            {
                Reference.TestCOM(aRef);
            }
            MessageBox.Show("Finished checking references " + string.Join(", ", refs.ToArray()));
        }
    }
}
