// A plain stand-in for pmmcli, the backup manager's program, which is not rebuilt here. Its state is
// in the folder PMMCLI_HOME: domains/NAME is a present domain, dumps/ and ftp/HOST/DIR/ hold dumps.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace pmmcli
{
	class Program
	{
		#region Private fields

		private static string m_home = Environment.GetEnvironmentVariable("PMMCLI_HOME");

		#endregion

		#region Public static methods

		static int Main(string[] args)
		{
			string text = Console.In.ReadToEnd();
			XElement request = text.Length > 0 ? XElement.Parse(text) : null;
			XElement response;
			try
			{
				response = Answer(args, request);
			}
			catch (Exception e)
			{
				response = new XElement("response", new XElement("error-code", 11), new XElement("error-message", e.Message));
			}
			Console.WriteLine(response);
			return 0;
		}

		#endregion

		#region Private methods

		private static XElement Answer(string[] args, XElement request)
		{
			switch (args[0])
			{
				case "--make-dump":
					{
						foreach (string domain in request.Elements("domain"))
						{
							if (!Directory.Exists(Home("domains", domain)))
							{
								throw new ApplicationException("Domain " + domain + " is not present");
							}
						}
						string file = request.Element("dump-ftp-host") == null ? Home("dumps", Guid.NewGuid() + ".xml") : FtpFile(request);
						Directory.CreateDirectory(Path.GetDirectoryName(file));
						new XElement("dump", request.Elements("domain")).Save(file);
						string login = (string)request.Element("dump-ftp-login");
						return Task("Dump saved to " + file + (login == null ? "" : " for " + login));
					}

				case "--get-task-status":
					return XElement.Load(Home("tasks", args[1]));

				case "--get-dump-overview":
					return new XElement("response", new XElement("dump-overview", Dump(request).Elements()));

				case "--restore":
					{
						XElement dump = Dump(request);
						bool conflicts = false;
						foreach (string domain in request.Elements("domain"))
						{
							if (!dump.Elements("domain").Any(e => (string)e == domain))
							{
								throw new ApplicationException("The dump has no domain " + domain);
							}
							conflicts |= Directory.Exists(Home("domains", domain));
						}
						string sessionId = (string)request.Element("session-id");
						if (conflicts && (request.Element("ignore-restoring-conflicts") == null || sessionId == null || !File.Exists(Home("sessions", sessionId))))
						{
							return new XElement("response", new XElement("restoring-conflicts"), new XElement("session-id", Record("sessions", new XElement("session"))));
						}
						foreach (string domain in request.Elements("domain"))
						{
							Directory.CreateDirectory(Home("domains", domain));
						}
						return Task("Domains restored");
					}

				case "--import-file-as-dump":
					File.Copy(FtpFile(request), args[1], true);
					return new XElement("response");

				default:
					throw new ApplicationException("Unknown command " + args[0]);
			}
		}

		private static string Home(params string[] names)
		{
			return Path.Combine(names.Prepend(m_home).ToArray());
		}

		private static XElement Dump(XElement request)
		{
			return XElement.Load((string)request.Element("xml-info-file"));
		}

		/// <summary>
		/// The file that an FTP storage names; a login without a password is refused.
		/// </summary>
		private static string FtpFile(XElement request)
		{
			if (request.Element("dump-ftp-login") != null && request.Element("dump-ftp-password") == null)
			{
				throw new ApplicationException("FTP login without a password is refused");
			}
			return Home("ftp", (string)request.Element("dump-ftp-host"), ((string)request.Element("dump-dir")).TrimStart('/'), (string)request.Element("xml-info-file"));
		}

		/// <summary>
		/// Records a finished task with the message and answers its id.
		/// </summary>
		private static XElement Task(string message)
		{
			XElement task = new XElement("response", new XElement("task-status", "finished"), new XElement("finished-message", message));
			return new XElement("response", new XElement("task-id", Record("tasks", task)));
		}

		private static string Record(string folder, XElement content)
		{
			string id = Guid.NewGuid().ToString();
			Directory.CreateDirectory(Home(folder));
			content.Save(Home(folder, id));
			return id;
		}

		#endregion
	}
}
