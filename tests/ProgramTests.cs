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

		/// <summary>
		/// Runs domain_bu as a user does, with pmmcli nowhere, and gives its exit code and output.
		/// </summary>
		private static (int, string) Run(params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "domain_bu"));
			foreach (string arg in args)
			{
				info.ArgumentList.Add(arg);
			}
			info.Environment["PMMCLI"] = "/nonexistent/pmmcli";
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output);
			}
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
			long seconds = (File.GetCreationTimeUtc(file) - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerSecond;
			Assert.Equal((0, Deprecated + seconds + "\n"), Run("--get-dump-ctime", "--dump-file", file));
			File.Delete(file);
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
	}
}
