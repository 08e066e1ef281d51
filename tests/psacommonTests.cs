/*
 * Checks that psacommon's quoting makes printf give back each argument unchanged, and that the
 * option indexer returns the value after a name or throws naming the missing option.
 */
using psacommon;
using System;
using System.Diagnostics;
using Xunit;

namespace domain_bu.Tests
{
	public class psacommonTests
	{
		[Theory]
		[InlineData(@"two words")]
		[InlineData(@"say ""hi""")]
		[InlineData(@"a\""b c\\")]
		public void EscapedArgumentArrivesWhole(string arg)
		{
			// The format "[%s]" and the quoted argument are split from one string, so the output
			// equals the bracketed argument only if the quoting survives that split.
			ProcessStartInfo info = new ProcessStartInfo("printf", "[%s] " + ExecUtils.escapeCmdArgument(arg));
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				Assert.Equal("[" + arg + "]", process.StandardOutput.ReadToEnd());
			}
		}

		[Fact]
		public void AbsentOptionFailsWithItsName()
		{
			CmdArgsParser args = new CmdArgsParser(new[] { "--restore", "--domain-name", "a.test" });
			Assert.Equal("a.test", args["--domain-name"]);
			Assert.Contains("--dump-file", Assert.Throws<ApplicationException>(() => args["--dump-file"]).Message);
		}
	}
}
