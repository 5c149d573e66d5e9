/*
 * Builds one CSV report from a project and, when the Tbl_DTS project has a report with the same
 * caption, appends that report's data rows to the same file. The second file's header is dropped
 * so the result keeps a single header line. Nothing happens when the project or report is null.
 */
using System.IO;
using System.Text;
using MqCenCore;
using MqUtilsNET;

namespace VNConfigUtils
{
    class CustomReports
    {
        public void GenerateMergedCSVReports(VNProject project, Report rpt)
        {
            if (project != null && rpt != null)
            {
                MqEventLog.LogInformation("Generating Report " + rpt.Caption + " from " + project.Name);
                var paras = new Report.ReportParams {Format = Report.Format.CommaSeparatedValue};
                var file = rpt.GenerateFile( paras);
                // The match is by caption only. If no Tbl_DTS report has that caption, the first
                // file is left as generated.
                var dtsReport = project.Session.Projects.Get(VNProject.ProjTemplate.Tbl_DTS).Reports.GetFirstWithCaption(rpt.Caption);
                if (dtsReport != null)
                {
                    var dtsFile = dtsReport.GenerateFile( paras);
                    MergeCSVFiles(file, dtsFile);
                }
                MqEventLog.LogInformation("Report " + rpt.Caption + " from " + project.Name+ " was generated in the path:\n"+file);
            }
        }

        /// <summary>
        /// Appends everything in file2 after its first line to the end of file1. The text is joined
        /// directly after file1's last byte, so file1 should end with a line break.
        /// </summary>
        void MergeCSVFiles(string file1, string file2)
        {
            string rowsAfterHeader;

            using (var reader = new StreamReader(file2))
            {
                reader.ReadLine();
                rowsAfterHeader = reader.ReadToEnd();
                reader.Close();
            }

            using (var stream = new FileStream(file1, FileMode.Append, FileAccess.Write))
            {
                // GetBytes never emits the byte-order mark even though the encoding enables it, so
                // no mark appears in the middle of file1.
                var bytes = new UTF8Encoding(true).GetBytes(rowsAfterHeader);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                stream.Close();
            }
            
        }


    }
}
