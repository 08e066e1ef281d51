using psacommon;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace domain_bu.Tests
{
	public class ProgramTests
	{
		private const string Deprecated = "Utility domain_bu.exe is deprecated\n";
		private const string Restored = Deprecated + "Checking status...\nDomains restored\n";
		/// <summary>
		/// xUnit creates a new class instance for each test, so every test gets its own empty home
		/// folder.
		/// </summary>
		private string m_home = Directory.CreateTempSubdirectory().FullName;

		/// <summary>
		/// Runs domain_bu as a user does, against the pmmcli stand-in kept in m_home, and gives its
		/// exit code and output.
		/// </summary>
		private (int, string) Run(params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "domain_bu"));
			foreach (string arg in args)
			{
				info.ArgumentList.Add(arg);
			}
			info.Environment["PMMCLI"] = Path.Combine(AppContext.BaseDirectory, "pmmcli");
			info.Environment["PMMCLI_HOME"] = m_home;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process process = Process.Start(info))
			{
				// The output is standard output followed by standard error, so "Error:" lines come
				// after the normal lines whatever order they were written in.
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
		}

		/// <summary>
		/// Backs up a domain made present and gives the dump file that the finished message names.
		/// </summary>
		private string Backup(string domain)
		{
			Directory.CreateDirectory(Path.Combine(m_home, "domains", domain));
			(int code, string output) = Run("--backup", "--domain-name", domain);
			Assert.Equal(0, code);
			Assert.StartsWith(Deprecated + "Checking status...\nDump saved to ", output);
			// The dump path is whatever follows "Dump saved to ", with the trailing newline
			// trimmed.
			string file = output.Split("Dump saved to ")[1].Trim();
			Assert.True(File.Exists(file));
			return file;
		}

		[Fact]
		public void HelpRunsNoTask()
		{
			Assert.Equal((0, Deprecated), Run());
			Assert.Equal((0, Deprecated), Run("--help"));
		}

		[Fact]
		public void VersionPrintsAssemblyVersion()
		{
			string version = typeof(ExecUtils).Assembly.GetName().Version.ToString();
			Assert.Equal((0, Deprecated + "9.0-win.build(" + version + ")\n"), Run("--version"));
		}

		[Fact]
		public void DumpCtimePrintsSecondsSinceEpochAndMissingFileFails()
		{
			string file = Path.GetTempFileName();
			// Integer division drops any part of a second, e.g. 1.9 s after the epoch prints 1.
			long seconds = (File.GetCreationTimeUtc(file) - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerSecond;
			Assert.Equal((0, Deprecated + seconds + "\n"), Run("--get-dump-ctime", "--dump-file", file));
			File.Delete(file);
			// Only the exit code is checked for the missing file.
			Assert.Equal(1, Run("--get-dump-ctime", "--dump-file", file).Item1);
		}

		[Fact]
		public void RetiredCommandsDoNothing()
		{
			foreach (string command in new[] { "--bu-test", "--check-dump", "--get-domain-name", "--remove-dump", "--gen-server-keys", "--remove-domain" })
			{
				Assert.Equal((0, Deprecated), Run(command));
			}
			Assert.Equal((0, Deprecated + "--get-dump-desc is not supported any more\n"), Run("--get-dump-desc"));
		}

		[Fact]
		public void UnknownCommandFails()
		{
			Assert.Equal((1, Deprecated + "Error: Unexpected command --frobnicate\n"), Run("--frobnicate"));
		}

		[Fact]
		public void BackupSavesDumpAndAbsentDomainFails()
		{
			Backup("a.test");
			Assert.Equal((11, Deprecated + "Error: Domain b.test is not present\n"), Run("--backup", "--domain-name", "b.test"));
		}

		[Fact]
		public void FtpBackupLandsOnFtpStorage()
		{
			Directory.CreateDirectory(Path.Combine(m_home, "domains", "a.test"));
			// The FTP path /dir/site.xml, with its leading slash trimmed, lands under ftp/h.test
			// in the home folder. The trailing " for u" shows that the login reached pmmcli.
			string file = Path.Combine(m_home, "ftp", "h.test", "dir", "site.xml");
			Assert.Equal((0, Deprecated + "Checking status...\nDump saved to " + file + " for u\n"),
				Run("--ftp-backup", "--domain-name", "a.test", "--dump-file", "x", "--ftp-server", "h.test", "--ftp-path", "/dir/site.xml", "--ftp-login", "u", "--ftp-password", "p"));
			Assert.True(File.Exists(file));
		}

		[Fact]
		public void DumpInfoListsDomains()
		{
			(int code, string output) = Run("--get-dump-info", "--dump-file", Backup("a.test"));
			Assert.Equal(0, code);
			Assert.Contains("<domain>a.test</domain>", output);
		}

		[Fact]
		public void FtpDownloadCopiesDumpToFile()
		{
			string dir = Directory.CreateDirectory(Path.Combine(m_home, "ftp", "h.test", "dir")).FullName;
			File.WriteAllText(Path.Combine(dir, "site.xml"), "<dump />");
			string file = Path.Combine(m_home, "local.xml");
			// A successful download prints only the deprecation line.
			Assert.Equal((0, Deprecated), Run("--ftp-download", "--ftp-server", "h.test", "--ftp-path", "/dir/site.xml", "--ftp-login", "u", "--ftp-password", "p", "--dump-file", file));
			Assert.Equal("<dump />", File.ReadAllText(file));
		}

		[Fact]
		public void RestoreResubmitsOnConflictAndCreatesAbsentDomain()
		{
			string dump = Backup("a.test");
			// a.test still exists, so the first answer reports a conflict and opens a session.
			// domain_bu then resubmits, ignoring the conflict, so exactly one session file is
			// left.
			Assert.Equal((0, Restored), Run("--restore", "--dump-file", dump, "--domain-name", "a.test"));
			Assert.Single(Directory.GetFiles(Path.Combine(m_home, "sessions")));

			Directory.Delete(Path.Combine(m_home, "domains", "a.test"));
			// With the folder removed there is no conflict, and the restore creates the domain
			// again.
			Assert.Equal((0, Restored), Run("--restore", "--dump-file", dump, "--domain-name", "a.test"));
			Assert.True(Directory.Exists(Path.Combine(m_home, "domains", "a.test")));
		}
	}
}
