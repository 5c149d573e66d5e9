// Stand-in for the product framework's list grid (ServiceCensusCore).
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    public class ListGrid
    {
        /// <summary>The list's condition on the project's main table; ? marks a parameter.</summary>
        public class DataListConditions
        {
            internal string Condition = "";
            internal object[] Values = new object[0];

            public bool ValueOfChoiceFieldsByName { get; set; }

            /// <summary>Gives the condition's parameters, in order, the values.</summary>
            public void ReplaceParameters(VNProject project, string[] values)
            {
                int i = 0;
                Condition = Regex.Replace(Condition, @"\?", m => "@p" + i++);
                Values = values;
            }
        }

        /// <summary>A list of the records that a stored query (tblQuery) selects.</summary>
        public class DataListInfo
        {
            public DataListInfo(VNProject project, int queryID, int x, int y)
            {
                Conditions.Condition = MqCenUtils.IfNull(project.DataStore().Scalar("SELECT tCondition FROM tblQuery WHERE nID = @p0", queryID));
            }

            public bool AddRecordURL { get; set; }
            public DataListConditions Conditions { get; } = new DataListConditions();
        }

        readonly VNProject _project;
        public ListGrid(VNProject project) { _project = project; }

        /// <summary>
        /// The list as XML: a Record (ID, and URL when AddRecordURL) per selected record, in ID order, with a Field (Name) per
        /// column holding the value as stored (choices by ID).
        /// </summary>
        public string GetXMLList(DataListInfo info)
        {
            string condition = info.Conditions.Condition;
            var table = _project.DataStore().Table("SELECT * FROM " + _project.MainDataTable + (condition == "" ? "" : " WHERE " + condition) + " ORDER BY nID",
                info.Conditions.Values);
            return new XElement("List", table.Rows.Cast<DataRow>().Select(row => new XElement("Record", new XAttribute("ID", row["nID"]),
                info.AddRecordURL ? new XAttribute("URL", _project.Session.PublicURL() + _project.Name + "/" + row["nID"]) : null,
                table.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "nID")
                    .Select(c => new XElement("Field", new XAttribute("Name", c.ColumnName), MqCenUtils.IfNull(row[c])))))).ToString();
        }
    }
}
