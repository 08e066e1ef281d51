/*
 * Builds XML requests for pmmcli, runs it as a child process and reads its XML answer. A params
 * object gathers elements under one private values element, and the getters of each subclass wrap
 * those elements in the root name that the request needs. RunPmmCli writes that request text to
 * pmmcli's standard input and reads all of its standard output. A non-zero error-code becomes a
 * PmmCliException that carries the code and the message. Any other answer is handed to
 * PmmCliResponseParser, which reads single child elements of the response.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Linq;

namespace pmm_back_compat_common
{
	public class PmmCliException : Exception
	{
		public PmmCliException(int errCode, string message) : base(message)
		{
			ErrCode = errCode;
		}

		public int ErrCode { get; }
	}

	public static class PmmCliUtils
	{
		/// <summary>
		/// Runs pmmcli, whose path the environment variable PMMCLI gives, with input on its standard
		/// input, and parses its XML response; a response with a non-zero error-code throws.
		/// </summary>
		public static PmmCliResponseParser RunPmmCli(string args, string input)
		{
			// The program path comes from PMMCLI, or else the bare name "pmmcli" is used. The
			// arguments go as one command-line string, so the caller must quote any value that
			// contains spaces or quotes.
			ProcessStartInfo info = new ProcessStartInfo(Environment.GetEnvironmentVariable("PMMCLI") ?? "pmmcli", args);
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			string output;
			try
			{
				using (Process process = Process.Start(info))
				{
					process.StandardInput.Write(input);
					// Closing standard input marks the end of the request; a child that reads to
					// end of input would otherwise wait forever.
					process.StandardInput.Close();
					// The output is read fully before WaitForExit, so a child that fills the pipe
					// cannot block the wait.
					output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
				}
			}
			catch (Win32Exception e)
			{
				// Only a failure to start is mapped here, to code 1; any other exception passes
				// through unchanged.
				throw new PmmCliException(1, "Cannot start pmmcli: " + e.Message);
			}
			// A run that writes nothing, or only whitespace, gets code 1 instead of an XML parse
			// error.
			if (string.IsNullOrWhiteSpace(output))
			{
				throw new PmmCliException(1, "Empty pmmcli response");
			}

			XElement response = XElement.Parse(output);
			// A missing error-code counts as success (0). Text that is not an integer makes the
			// cast throw.
			int code = (int?)response.Element("error-code") ?? 0;
			if (code != 0)
			{
				throw new PmmCliException(code, (string)response.Element("error-message"));
			}
			return new PmmCliResponseParser(response);
		}
	}

	public class PmmCliResponseParser
	{
		private XElement m_response;

		public PmmCliResponseParser(XElement response)
		{
			m_response = response;
		}

		public string GetTaskId()
		{
			return (string)m_response.Element("task-id");
		}

		public string GetSessionId()
		{
			return (string)m_response.Element("session-id");
		}

		public string GetDumpOverview()
		{
			// Gives the element's whole XML, including its own tag, or null when the element is
			// absent.
			return m_response.Element("dump-overview")?.ToString();
		}

		public bool HasRestoringConflicts()
		{
			return m_response.Element("restoring-conflicts") != null;
		}

		public bool IsFinished()
		{
			// The match must be exact, so an absent or other status is neither finished nor
			// stopped.
			return (string)m_response.Element("task-status") == "finished";
		}

		public bool IsStopped()
		{
			return (string)m_response.Element("task-status") == "stopped";
		}

		public string GetFinishedMessage()
		{
			return (string)m_response.Element("finished-message");
		}
	}

	/// <summary>
	/// The values that the params classes share, kept as the elements of their requests to pmmcli.
	/// </summary>
	public class PmmCliParams
	{
		/// <summary>
		/// The root name "values" never reaches pmmcli; Request copies only its children.
		/// </summary>
		private XElement m_values = new XElement("values");

		public void AddDomain(string name)
		{
			// Each call appends a new element, so several domains may be given, unlike the
			// single-valued setters.
			m_values.Add(new XElement("domain", name));
		}

		public void SetXmlInfoFile(string file)
		{
			Set("xml-info-file", file);
		}

		public void SetDumpDir(string dir)
		{
			Set("dump-dir", dir);
		}

		public void SetDumpFtpHost(string host)
		{
			Set("dump-ftp-host", host);
		}

		public void SetDumpFtpLogin(string login)
		{
			Set("dump-ftp-login", login);
		}

		public void SetDumpFtpPassword(string password)
		{
			Set("dump-ftp-password", password);
		}

		protected void Set(string name, string value)
		{
			// Replaces the first element of that name, or adds one at the end. A null value
			// removes the element.
			m_values.SetElementValue(name, value);
		}

		protected string Request(string name)
		{
			// Elements that already have a parent are cloned into the new root, so a request can
			// be built again and again. The order follows the first Set or Add of each name.
			return new XElement(name, m_values.Elements()).ToString();
		}
	}

	public class PmmCliBackupParams : PmmCliParams
	{
		public string GetBackupTaskDescription()
		{
			return Request("backup-task-description");
		}
	}

	public class PmmCliRestoreParams : PmmCliParams
	{
		public void IgnoreRestoringConflicts()
		{
			Set("ignore-restoring-conflicts", "true");
		}

		public void SetSessionId(string sessionId)
		{
			Set("session-id", sessionId);
		}

		public string GetRestoreTaskDescription()
		{
			return Request("restore-task-description");
		}
	}

	public class PmmCliOverviewParams : PmmCliParams
	{
		public string GetDumpSpecification()
		{
			return Request("dump-specification");
		}
	}

	public class PmmCliImportParams : PmmCliParams
	{
		/// <summary>
		/// This field stays outside the XML values and is returned apart from the request.
		/// </summary>
		private string m_fileDestination;

		public void SetFileDestination(string file)
		{
			m_fileDestination = file;
		}

		public string GetDumpStorageCredentials()
		{
			return Request("dump-storage-credentials");
		}

		public string GetDestinationFileSpecification()
		{
			return m_fileDestination;
		}
	}
}
