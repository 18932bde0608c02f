// Stand-in for cmd.exe and the programs it starts on a managed Windows server: a command line that Win32_Process
// Create is given runs on this machine in bash. "cmd.exe /c <line>" takes cmd's quote rule (a leading quote and the
// last one are dropped unless they enclose a program's name alone), "..." becomes a word as cmd reads it, a lone &
// runs the next command after this one, and a path X:\... under one of the server's shares (Win32_Share) is the
// share's folder <data folder>/<server>/<share>/..., the folder that the pages' SharesFolder setting maps
// \\<server>\<share> to. A program "name.exe" runs as "name", looked for in the current folder first, as cmd.exe
// does (nslookup.exe is Debian's nslookup). "net send <name>
// <text>" is the messenger service: the text is added to <data folder>/<name>/Messenger.txt when <name> is a server
// with a data file, else net send's answer for a name not on the network is printed.
// stubs/Wmi/cmd is this cmd.exe on this machine, where a path /... is a path of this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WmiCmd")]

namespace System.Management
{
	internal static class WmiShell
	{
		private const string Programs = "PATH=\".:$PATH\"\n" +
			"net() { if [ \"$1\" != send ]; then echo 'The syntax of this command is:'; return 1; fi\n" +
			" if [ -f \"$WMI_DATA/$2.xml\" ]; then mkdir -p \"$WMI_DATA/$2\"; printf '%s\\n' \"$3\" >> \"$WMI_DATA/$2/Messenger.txt\"\n" +
			"  echo \"The message was successfully sent to $2.\"; return 0; fi\n" +
			" printf 'An error occurred while sending a message to %s.\\n\\nThe message alias could not be found on the network.\\n\\n" +
			"More help is available by typing NET HELPMSG 2273.\\n' \"$2\"; return 2; }\n";

		private static readonly Regex DrivePath = new Regex(@"^[A-Za-z]:[\\/]");
		private static Dictionary<uint, Process> running = new Dictionary<uint, Process>();

		/// <summary>Starts the command line as the server's process id; its instance goes when it ends.</summary>
		internal static void Start(WmiStore store, XmlElement ns, string commandLine, string directory, uint id)
		{
			Match cmd = Regex.Match(commandLine, @"^""?(?:[^""]*\\)?cmd(?:\.exe)?""?\s+/c\s+", RegexOptions.IgnoreCase);
			string line = cmd.Success ? QuoteRule(store, ns, commandLine.Substring(cmd.Length)) : commandLine;
			ProcessStartInfo start = new ProcessStartInfo("bash", "-c " + Quote(Programs + Translate(store, ns, line)));
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			start.EnvironmentVariables["WMI_DATA"] = WmiStore.DataFolder;
			string folder = directory == null ? null : Local(store, ns, directory);
			start.WorkingDirectory = folder != null && Directory.Exists(folder) ? folder : WmiStore.DataFolder;
			Process process = new Process();
			process.StartInfo = start;
			process.EnableRaisingEvents = true;
			process.OutputDataReceived += delegate { };
			process.ErrorDataReceived += delegate { };
			process.Exited += delegate
			{
				lock (running)
					running.Remove(id);
				try
				{
					store.Delete(ns.GetAttribute("name"), new ManagementPath("Win32_Process.Handle=\"" + id + "\""));
				}
				catch (ManagementException)
				{
				}
			};
			lock (running)
				running[id] = process;
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
		}

		/// <summary>cmd.exe on this machine (stubs/Wmi/cmd): "/c &lt;line&gt;" runs here with this process's input and output.</summary>
		internal static int Run(string[] args)
		{
			string line = String.Join(" ", args);
			Match cmd = Regex.Match(line, @"^/c\s+", RegexOptions.IgnoreCase);
			line = cmd.Success ? QuoteRule(null, null, line.Substring(cmd.Length)) : line;
			ProcessStartInfo start = new ProcessStartInfo("bash", "-c " + Quote(Programs + Translate(null, null, line)));
			start.UseShellExecute = false;
			start.EnvironmentVariables["WMI_DATA"] = WmiStore.DataFolder;
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		internal static void Kill(uint id)
		{
			Process process;
			lock (running)
				if (!running.TryGetValue(id, out process))
					return;
			try
			{
				process.Kill();
			}
			catch (InvalidOperationException)
			{
			}
		}

		// cmd /c keeps the quotes only around a program's name alone: two quotes, no special character, a space inside.
		private static string QuoteRule(WmiStore store, XmlElement ns, string line)
		{
			int last = line.LastIndexOf('"');
			if (!line.StartsWith("\"") || last == 0)
				return line;
			string inner = line.Substring(1, last - 1);
			string program = Local(store, ns, inner);
			if (line.Split('"').Length == 3 && inner.IndexOfAny("&<>()@^|".ToCharArray()) < 0 && program != null && File.Exists(program))
				return line;
			return inner + line.Substring(last + 1);
		}

		private static string Translate(WmiStore store, XmlElement ns, string line)
		{
			StringBuilder bash = new StringBuilder();
			bool program = true;
			for (int i = 0; i < line.Length; )
			{
				char c = line[i];
				if (c == '"')
				{
					int end = line.IndexOf('"', i + 1);
					end = end < 0 ? line.Length : end;
					bash.Append(Word(store, ns, line.Substring(i + 1, end - i - 1)));
					i = end + 1;
					program = false;
				}
				else if (c == '&')
				{
					bool pair = i + 1 < line.Length && line[i + 1] == '&';
					bash.Append(pair ? "&&" : bash.ToString().EndsWith(">") ? "&" : ";");
					program = !bash.ToString().EndsWith(">&");
					i += pair ? 2 : 1;
				}
				else if (Char.IsWhiteSpace(c) || "<>|".IndexOf(c) >= 0)
				{
					bash.Append(c);
					program |= c == '|';
					i++;
				}
				else
				{
					int end = line.IndexOfAny(" \t\"<>|&".ToCharArray(), i);
					end = end < 0 ? line.Length : end;
					string word = line.Substring(i, end - i).Replace("^", "");
					if (program && word.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && word.IndexOfAny(@"\/:".ToCharArray()) < 0)
						word = word.Substring(0, word.Length - 4);
					bash.Append(Regex.IsMatch(word, @"^[\w.,=:+-]+$") ? word : Word(store, ns, word));
					program = false;
					i = end;
				}
			}
			return bash.ToString();
		}

		// A word of the command line as one bash word; a path of the server as its local folder.
		private static string Word(WmiStore store, XmlElement ns, string word)
		{
			return Quote(Local(store, ns, word) ?? word);
		}

		private static string Quote(string text)
		{
			return "'" + text.Replace("'", "'\\''") + "'";
		}

		/// <summary>The local file of a path on the server, through the share whose path holds it best; a path of this
		/// machine (/...) with \ as / and no trailing spaces, as Windows reads a path; else null.</summary>
		internal static string Local(WmiStore store, XmlElement ns, string path)
		{
			if (path.StartsWith("/"))
				return path.Replace('\\', '/').TrimEnd(' ');
			XmlElement shares = ns == null ? null : WmiStore.Class(ns, "Win32_Share");
			if (shares == null || !DrivePath.IsMatch(path))
				return null;
			path = path.Replace('/', '\\');
			string best = null, bestPath = null;
			foreach (XmlElement share in shares.SelectNodes("instance"))
			{
				string sharePath = WmiStore.Attribute(share, "Path").TrimEnd('\\') + "\\";
				if (sharePath.Length > 1 && (path + "\\").StartsWith(sharePath, StringComparison.OrdinalIgnoreCase) &&
					(bestPath == null || sharePath.Length > bestPath.Length))
				{
					best = WmiStore.Attribute(share, "Name");
					bestPath = sharePath;
				}
			}
			if (best == null)
				return null;
			string folder = Directory.CreateDirectory(Path.Combine(Path.Combine(WmiStore.DataFolder, store.ServerName), best)).FullName;
			string rest = path.Length > bestPath.Length ? path.Substring(bestPath.Length) : "";
			return Path.Combine(folder, rest.Replace('\\', '/'));
		}
	}
}
