using System;
using System.Text.RegularExpressions;

namespace psacommon
{
	public class CmdArgsParser
	{
		private string[] m_args;

		public CmdArgsParser(string[] args)
		{
			m_args = args;
		}

		public string this[int index]
		{
			get { return m_args[index]; }
		}

		/// <summary>
		/// The value that follows the option; an absent option fails with its name.
		/// </summary>
		public string this[string name]
		{
			get
			{
				int i = Array.IndexOf(m_args, name);
				if (i < 0 || i + 1 == m_args.Length)
				{
					throw new ApplicationException("Option " + name + " is required");
				}
				return m_args[i + 1];
			}
		}

		public bool Contains(string name)
		{
			return Array.IndexOf(m_args, name) >= 0;
		}
	}

	public enum LogType
	{
		Error,
	};

	public static class Log
	{
		public static void Write(LogType type, Exception e)
		{
			Console.Error.WriteLine(type + ": " + e.Message);
		}
	}

	public static class ExecUtils
	{
		/// <summary>
		/// Quotes one argument so that a command line parser gives it back whole: backslashes are
		/// doubled where they come before a quote, the inner one escaped or the closing one.
		/// </summary>
		public static string escapeCmdArgument(string arg)
		{
			string quoted = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
			return "\"" + Regex.Replace(quoted, @"(\\+)$", "$1$1") + "\"";
		}
	}
}
