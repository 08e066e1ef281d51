/*
 * Console tool that turns one command-line switch into an action plus a filled parameter object,
 * then drives an external CLI through PmmCliUtils.RunPmmCli to back up, restore, import or
 * describe a dump. Main calls ParseOptions first, and only when it returns true does Run dispatch
 * on m_action to the matching Do method, which reads the options object ParseOptions set. Backup
 * and restore go through ExecPmmCli, which polls the task status once a second until it finishes
 * or stops. Failures become exit codes: a PmmCliException supplies its own code, and any other
 * exception gives 1.
 */
using pmm_back_compat_common;
using psacommon;
using System;
using System.IO;
using System.Threading;

namespace domain_bu
{
	class Program
	{
		#region Private fields

		/// <summary>
		/// Stays None unless ParseOptions picks an action, and Run throws on None. Only the options
		/// field matching the chosen action is set; the other three stay null.
		/// </summary>
		private Action m_action = Action.None;
		private PmmCliBackupParams m_backupOptions = null;
		private PmmCliRestoreParams m_restoreOptions = null;
		private PmmCliOverviewParams m_overviewOptions = null;
		private PmmCliImportParams m_importOptions = null;

		private enum Action
		{
			None,
			Backup,
			Restore,
			Import,
			Info,
		};

		#endregion

		#region Public static methods

		/// <summary>
		/// Returns the process exit code. Help, version and the other switches that ParseOptions
		/// handles itself end with 0 without calling Run.
		/// </summary>
		static int Main(string[] args)
		{
			Console.WriteLine("Utility domain_bu.exe is deprecated");

			try
			{
				Program obj = new Program();

				if (!obj.ParseOptions(args))
				{
					return 0;
				}

				obj.Run();
			}
			catch (PmmCliException e)
			{
				Log.Write(LogType.Error, e);

				return e.ErrCode;
			}
			catch (System.Exception e)
			{
				Log.Write(LogType.Error, e);

				return 1;
			}

			return 0;
		}

		#endregion

        #region Public methods

		/// <summary>
		/// Only the first argument selects the command. Returns false when the switch is fully
		/// handled here or needs no work, and true only when m_action and its options object have
		/// been set. An unknown switch throws ApplicationException, which Main turns into exit code
		/// 1.
		/// </summary>
		public bool ParseOptions(string[] args)
		{
			CmdArgsParser _args = new CmdArgsParser(args);

			if (args.Length == 0 || _args[0] == "-h" || _args[0] == "--help")
			{
				return false;
			}

			switch (_args[0])
			{
				case "--bu-test":
					return false;

				case "--version":
					PrintVersion();
					return false;

				case "--check-dump":
					return false;

				case "--get-dump-desc":
					Console.WriteLine("--get-dump-desc is not supported any more");
					return false;

				case "--get-domain-name":
				case "--remove-dump":
				case "--gen-server-keys":
				case "--remove-domain":
					return false;

				case "--get-dump-ctime":
					PrintCtime(_args["--dump-file"]);
					return false;

				case "--get-dump-info":
					m_action = Action.Info;
					m_overviewOptions = new PmmCliOverviewParams();
					m_overviewOptions.SetXmlInfoFile(_args["--dump-file"]);
					break;

				case "--innerbackup":
				case "--backup":
					m_action = Action.Backup;
					m_backupOptions = new PmmCliBackupParams();
					m_backupOptions.AddDomain(_args["--domain-name"]);
					break;

				case "--ftp-backup":
					{
						m_action = Action.Backup;
						m_backupOptions = new PmmCliBackupParams();
						m_backupOptions.AddDomain(_args["--domain-name"]);
						// Only for this command is the XML info file set from --dump-file; the
						// --ftp-path file name is also passed to SetXmlInfoFile a few lines below.
						m_backupOptions.SetXmlInfoFile(_args["--dump-file"]);

						m_backupOptions.SetDumpFtpHost(_args["--ftp-server"]);
						string path = _args["--ftp-path"];
						// The FTP path is split into directory and file name, so "dumps\a.xml"
						// gives the directory "dumps" and the file "a.xml".
						m_backupOptions.SetDumpDir(Path.GetDirectoryName(path));
						m_backupOptions.SetXmlInfoFile(Path.GetFileName(path));

						// Login and password are optional and are passed on only when given on the
						// command line.
						if (_args.Contains("--ftp-login"))
						{
							m_backupOptions.SetDumpFtpLogin(_args["--ftp-login"]);
						}
						if (_args.Contains("--ftp-password"))
						{
							m_backupOptions.SetDumpFtpPassword(_args["--ftp-password"]);
						}
					}
					break;

				case "--ftp-download":
					{
						m_action = Action.Import;
						m_importOptions = new PmmCliImportParams();

						m_importOptions.SetDumpFtpHost(_args["--ftp-server"]);
						string path = _args["--ftp-path"];
						m_importOptions.SetDumpDir(Path.GetDirectoryName(path));
						m_importOptions.SetXmlInfoFile(Path.GetFileName(path));

						if (_args.Contains("--ftp-login"))
						{
							m_importOptions.SetDumpFtpLogin(_args["--ftp-login"]);
						}
						if (_args.Contains("--ftp-password"))
						{
							m_importOptions.SetDumpFtpPassword(_args["--ftp-password"]);
						}

						m_importOptions.SetFileDestination(_args["--dump-file"]);
					}
					break;

				case "--restore":
					m_action = Action.Restore;
					m_restoreOptions = new PmmCliRestoreParams();
					m_restoreOptions.SetXmlInfoFile(_args["--dump-file"]);
					m_restoreOptions.AddDomain(_args["--domain-name"]);
					break;

				default:
					throw new ApplicationException("Unexpected command " + _args[0]);
			}

			return true;
		}

		#endregion

		#region Private methods

		private void PrintCtime(string path)
		{
			FileInfo fi = new FileInfo(path);
			if (!fi.Exists)
			{
				throw new PmmCliException(1, "File '" + path + "' not found");
			}

			// Converting to UTC before subtracting the epoch keeps the result independent of the
			// local time zone. A file created 10.7 seconds after the epoch gives 107000000 ticks,
			// and the integer division by 10000000 prints 10.
			DateTime tutc = fi.CreationTime.ToUniversalTime();

			// seconds from 01.01.1970 00:00:00 +0000
			Console.WriteLine(((tutc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond).ToString());
		}

		private void PrintVersion()
		{
			string version = string.Format("{1}-win.build({0})", typeof(Program).Assembly.GetName().Version.ToString(), "9.0");
			Console.WriteLine(version);
		}

		/// <summary>
		/// Must be called only after ParseOptions has returned true, because it relies on m_action
		/// and the matching options object.
		/// </summary>
		public void Run()
		{
			switch (m_action)
			{
				case Action.Backup:
					DoBackup();
					break;
				case Action.Restore:
					DoRestore();
					break;
				case Action.Import:
					DoImport();
					break;
				case Action.Info:
					DoInfo();
					break;
				default:
					throw new PmmCliException(1, "Unknown command");
			}
		}

		private void DoInfo()
		{
			string args = ExecUtils.escapeCmdArgument("--get-dump-overview");
			string input = m_overviewOptions.GetDumpSpecification();

			PmmCliResponseParser o = PmmCliUtils.RunPmmCli(args, input);
			string output = o.GetDumpOverview();
			// A missing overview is reported as a failure with exit code 1 instead of printing an
			// empty line.
			if (output == null)
			{
				throw new PmmCliException(1, "Empty dump overview result");
			}

			Console.WriteLine(output);
		}

		private void DoImport()
		{
			if (m_importOptions == null)
			{
				throw new PmmCliException(1, "No options for restore");
			}

			string args = ExecUtils.escapeCmdArgument("--import-file-as-dump");
			// The destination goes as an escaped argument and the credentials go as input; unlike
			// backup and restore, the import task is not polled.
			args += " " + ExecUtils.escapeCmdArgument(m_importOptions.GetDestinationFileSpecification());
			string input = m_importOptions.GetDumpStorageCredentials();

			PmmCliUtils.RunPmmCli(args, input);
		}

		private void DoRestore()
		{
			if (m_restoreOptions == null)
			{
				throw new PmmCliException(1, "No options for restore");
			}

			string args = ExecUtils.escapeCmdArgument("--restore");
			string input = m_restoreOptions.GetRestoreTaskDescription();

			PmmCliResponseParser o = ExecPmmCli(args, input);

			// Check restore conflicts
			if (o.HasRestoringConflicts())
			{
				// The first run reported conflicts, so ExecPmmCli returned without polling. The
				// request is sent again with conflicts ignored and the session id from the first
				// response, and this second call is polled.
				m_restoreOptions.IgnoreRestoringConflicts();
				string sessionId = o.GetSessionId();
				if (sessionId == null)
				{
					throw new PmmCliException(1, "Empty session id in responce");
				}
				m_restoreOptions.SetSessionId(sessionId);
				input = m_restoreOptions.GetRestoreTaskDescription();
				ExecPmmCli(args, input);
			}
		}

		private void DoBackup()
		{
			if (m_backupOptions == null)
			{
				throw new PmmCliException(1, "No options for backup");
			}

			string args = ExecUtils.escapeCmdArgument("--make-dump");
			string input = m_backupOptions.GetBackupTaskDescription();

			ExecPmmCli(args, input);
		}
			
		/// <summary>
		/// Responses with restore conflicts come back at once; otherwise a task id is required
		/// (exit code 3 if absent) and its status is queried.
		/// </summary>
		private PmmCliResponseParser ExecPmmCli(string args, string input)
		{
			PmmCliResponseParser obj = PmmCliUtils.RunPmmCli(args, input);
			if (obj.HasRestoringConflicts())
			{
				return obj;
			}

			string taskId = obj.GetTaskId();
			if (taskId == null)
			{
				throw new PmmCliException(3, "Empty task id returned");
			}

			string getStatusCmd = ExecUtils.escapeCmdArgument("--get-task-status") + " " + ExecUtils.escapeCmdArgument(taskId);
			// There is no timeout: each pass runs the CLI once, returns on finished, throws with
			// code 5 on stopped, and otherwise waits 1000 ms.
			while (true)
			{
				PmmCliResponseParser statusObj = PmmCliUtils.RunPmmCli(getStatusCmd, null);
				Console.WriteLine("Checking status...");
				if (statusObj.IsFinished())
				{
					Console.WriteLine(statusObj.GetFinishedMessage());
					return statusObj;
				}
				if (statusObj.IsStopped())
				{
					throw new PmmCliException(5, "Stopped");
				}
				Thread.Sleep(1000);
			}
		}

		#endregion
	}
}
