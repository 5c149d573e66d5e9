/*
 * Builds a CSV report from a project. When the Assets project has a report with the same caption,
 * it appends that report's data rows to the first file, so one CSV holds both.
 */
using MqUtilsNET;

using System.IO;
using System.Linq;
using System.Text;
using VNDBUtils;
using MqCenCore;
using System;

namespace VNConfigUtils
{
	class CustomReports
	{
		public void GenerateMergedCSVReports(VNProject project, Report rpt)
		{
			if (project != null && rpt != null)
			{
				MqEventLog.LogInformation("Generating Report " + rpt.Caption + " from " + project.Name, MqEventLog.EventLogLevel.Medium);
				Report.ReportParams reportParams = new Report.ReportParams();
				reportParams.Format = Report.Format.csv;
				string file1 = rpt.GenerateFile(reportParams);
				// The match is by caption only. If no Assets report has that caption, file1 is
				// left as generated.
				Report assetsReport = project.Session.Projects.Get(VNProject.ProjTemplate.Assets).Reports.GetFirstWithCaption(rpt.Caption);

				if (assetsReport != null)
				{
					string file2 = assetsReport.GenerateFile(reportParams);
					MergeCSVFiles(file1, file2);
				}
				MqEventLog.LogInformation("Report " + rpt.Caption + " from " + project.Name + " was generated in the path:\n" + file1, MqEventLog.EventLogLevel.Medium);

			}
		}

		private void MergeCSVFiles(string file1, string file2)
		{
			string linesToAdd;
			using (var r = new StreamReader(file2))
			{
				r.ReadLine();//skip headers
				// If file2 holds only its header line, this is empty and nothing is appended.
				linesToAdd = r.ReadToEnd();
				r.Close();
			}

			using (var stream = new FileStream(file1, FileMode.Append, FileAccess.Write))
			{
				// GetBytes emits no byte-order mark even with true, so the text appended to file1
				// carries no BOM.
				Byte[] info = new UTF8Encoding(true).GetBytes(linesToAdd);
				stream.Write(info, 0, info.Length);
				stream.Flush();
				stream.Close();
			}
		}
	}
}
