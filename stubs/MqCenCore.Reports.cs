// Stand-in for the product framework's reports, users setup and COM reference check.
using System;
using System.Collections.Generic;
using System.Data;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public static class Reference
    {
        public static void TestCOM(string progID) => throw new NotImplementedException();
    }

    public class Report
    {
        public enum Format { CSV, CommaSeparatedValue }

        public class ReportParams
        {
            public ConditionExpressionCollection AdditionalConditions { get; set; }
            public Format Format { get; set; }
            public bool TimestampName { get; set; }
        }

        public string Caption => throw new NotImplementedException();
        public VNProject Project => throw new NotImplementedException();
        public string GenerateFile(ReportParams parameters) => throw new NotImplementedException();
        public string GetGeneratedFilePath(Format format, bool timestampName) => throw new NotImplementedException();
        public DataTable GetReportData(ReportParams parameters) => throw new NotImplementedException();
    }

    public class ReportCollection
    {
        internal ReportCollection(VNProject project) { }
        public Report GetFirstWithCaption(string caption) => throw new NotImplementedException();
    }

    public class SetupParams { }

    public class UsersSetup
    {
        public UsersSetup(VNProject project) { }
        public void Setup(SetupParams parameters) => throw new NotImplementedException();
    }
}
