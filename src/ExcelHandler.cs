/*
 * Runs spreadsheet imports and validation against a census session. Both import entry points turn
 * command-line arguments into a file path and debug flag through ExcelArguments, and build an
 * ExcelImporter with a batch size of 100 and a createFiles count of 10. Only when the importer
 * reports something to import do they run setup, call DisableScheduledImport on the CMIDBATest
 * project, and start the import. ExcelValidator checks either one file or every file in a
 * directory. GoBack writes fixed enabled and interval values to two DTS records of the same
 * project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RecordImporter;
using MqUtilsNET;
using MqCenCore;
using static MqCenCore.VNProject;
using static MqCenCore.ImportRule;

namespace VNConfigUtils
{
	partial class ExcelHandler
	{
		private MqCensusSessionCore _session;
		private int batchSize;
		private int createFiles;
		private string filepath;
		private ExcelImporter xlsxImporter;
		private bool _debug;
		private bool waitForThreads;

		public ExcelHandler(MqCensusSessionCore session, bool debug)
		{
			_session = session;
			_debug = debug;
		}
		internal void ImportAssetsFromExcel(string[] arguments)
		{
			batchSize = 100;
			createFiles = 10;
			filepath = ExcelArguments(arguments, out var debug);
			xlsxImporter = new ExcelImporter(_session, debug, batchSize, createFiles);

			// An empty path from ExcelArguments still goes to AnythingToImport, which decides
			// whether any work follows.
			if (xlsxImporter.AnythingToImport(ImportEntityType.Assets, filepath))
			{
				ExcelImporter.SetupAssets(_session);
				ExcelImporter.DisableScheduledImport(
					_session.Projects.Get(ProjTemplate.CMIDBATest),
					DtsConfigId.ImportXLSXAssets);

				xlsxImporter.RemoveOldStuff_forAssets();
				// GetResult blocks until the asynchronous import completes, so waitForThreads is
				// set only after it finishes.
				xlsxImporter.ImportAssets(true, filepath).GetAwaiter().GetResult();
				waitForThreads = true;
			}
		}

		/// <summary>
		/// Arguments from index 2 onward are trimmed of quotes, a "d" in any case turns debug on,
		/// and the rest are joined with spaces to rebuild a path split across arguments: {a, b,
		/// "C:\My", "Data.xlsx", d} gives "C:\My Data.xlsx" with debug true. Returns an empty
		/// string unless the joined path is an existing file.
		/// </summary>
		private string ExcelArguments(string[] arguments, out bool debug)
		{
			string filePath = string.Empty;
			debug = false;
			// Session-level debug forces debug on whatever the arguments say.
			if (_debug)
			{
				debug = true;
			}
			if (arguments != null && arguments.Length > 2)
			{
				List<string> parts = new List<string>();
				for (int i = 2; i < arguments.Length; i++)
				{
					string arg = arguments[i];
					if (!string.IsNullOrWhiteSpace(arg))
					{
						arg = arg.Trim('"');
						if (string.Equals(arg, "d", StringComparison.OrdinalIgnoreCase))
						{
							debug = true;
						}
						else
						{
							parts.Add(arg);
						}
					}
				}
				string expandedPath = string.Join(" ", parts);
				if (File.Exists(expandedPath))
				{
					filePath = expandedPath;
				}
			}

			return filePath;
		}

		internal void ImportUsersFromExcel(string[] arguments)
		{
			// Locals shadow the class fields, so filepath and xlsxImporter keep their earlier
			// values.
			int batchSize = 100;
			int createFiles = 10;
			string filePath = ExcelArguments(arguments, out var debug);
			
			ExcelImporter excelImporter = new ExcelImporter(_session, debug, batchSize, createFiles);
			if (excelImporter.AnythingToImport(ImportEntityType.Users, filePath))
			{
				VNProject cmidbaTest = _session.OpenProject((int) ProjTemplate.CMIDBATest);
				ExcelImporter.SetupUsers(cmidbaTest);
				ExcelImporter.DisableScheduledImport(
					cmidbaTest, DtsConfigId.ImportXLSXUsers);

				excelImporter.ImportUsers(true, filePath);
				waitForThreads = true;
			}
		}

		internal string ExcelValidator(string path, int configuration)
		{
			string errors = string.Empty;
			if (File.Exists(path))
			{
				ExcelImportValidator importValidator = new ExcelImportValidator(_session, path, configuration);
				errors = importValidator.GetErrors();
			}
			else
			{
				// A path that is not an existing file is treated as a directory, and only its
				// top-level files are validated; Directory.GetFiles throws if the directory does
				// not exist.
				string[] files = Directory.GetFiles(path);
				ExcelImporter excelImporter = new ExcelImporter(_session);
				errors = excelImporter.ValidateFiles(files, configuration);
			}
			return errors;
		}

		/// <summary>
		/// a 'bug' was disabling dts and enabling the schedule import again without updating the config
		/// but the cmidbatest project had the wrong setting, so it updates that again
		/// </summary>
		internal void GoBack()
		{
			VNProject cmidbaTest = _session.Projects.Get(ProjTemplate.CMIDBATest);

			//CMIDBATest Project
			DtsRecord dtsRecord = cmidbaTest.Records.GetRecord((int)DtsRecType.ImportScanindexesImportScanindexes, false);
			FieldValueCollection fieldValues = cmidbaTest.FieldValuesToSave();
			fieldValues.Add(ConfigurationItem.DtsFields.Enabled, 1);
			fieldValues.Add(ConfigurationItem.DtsFields.Interval, 2);
			fieldValues.Add(ConfigurationItem.DtsFields.IntervalUnits, 2);
			dtsRecord.Update(fieldValues);

			dtsRecord = cmidbaTest.Records.GetRecord((int)DtsRecType.ImportVerifyIndexesImportVerifyIndexes, false);
			// The same collection (Enabled 1, Interval 2, IntervalUnits 2) is reused for the
			// second record.
			dtsRecord.Update(fieldValues);
		}
	}
}
