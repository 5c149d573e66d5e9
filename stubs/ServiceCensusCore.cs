// Stand-in for the product framework's list grid (ServiceCensusCore).
using System;
using MqCenCore;

namespace ServiceCensusCore
{
    public class ListGrid
    {
        public class DataListConditions
        {
            public bool ValueOfChoiceFieldsByName { get; set; }
            public void ReplaceParameters(VNProject project, string[] values) => throw new NotImplementedException();
        }

        public class DataListInfo
        {
            public DataListInfo(VNProject project, int a, int b, int c) { }
            public bool AddRecordURL { get; set; }
            public DataListConditions Conditions { get; } = new DataListConditions();
        }

        public ListGrid(VNProject project) { }
        public string GetXMLList(DataListInfo info) => throw new NotImplementedException();
    }
}
