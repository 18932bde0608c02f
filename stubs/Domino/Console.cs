// Stand-in for the Domino server's console and its selection formulas. The server's state is
// domino-server.xml in the data folder: its name, notes.ini variables, ports (enabled or stopped) and running
// tasks (name, program file, activity, process:thread id, memory); console commands read and change that state
// and the databases (load compact, load fixup), and every change is written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Domino {
	internal class DominoServer {
		private readonly string path = Path.Combine(NotesSession.Folder, "domino-server.xml");
		private readonly XElement state;

		private DominoServer() { state = XElement.Load(path); }

		internal static DominoServer Load() { return new DominoServer(); }

		internal string Name { get { return (string) state.Attribute("name"); } }

		/// <summary>A name without its CN=/O= labels, as the pages show it.</summary>
		internal static string Plain(string name) {
			return string.Join("/", name.Split('/').Select(p => p.Substring(p.IndexOf('=') + 1)));
		}

		internal static bool SameName(string a, string b) {
			return string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);
		}

		private IEnumerable<XElement> Tasks { get { return state.Elements("task"); } }

		private XElement Task(string name) {
			return Tasks.FirstOrDefault(t => new[] { (string) t.Attribute("name"), (string) t.Attribute("file"), "n" + (string) t.Attribute("file") }
				.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
		}

		private XElement Port(string name) {
			return state.Elements("port").FirstOrDefault(p => string.Equals((string) p.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
		}

		private string NewProcess() {
			int next = (int?) state.Attribute("nextprocess") ?? 0x0A00;
			state.SetAttributeValue("nextprocess", next + 0x14);
			return next.ToString("X4") + ":0002";
		}

		internal string Execute(string command) {
			string[] words = command.Trim().Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
			string verb = string.Join(" ", words.Take(2)).ToLowerInvariant();
			string argument = words.Length > 2 ? string.Join(" ", words.Skip(2)) : "";
			string reply;
			if (verb == "show tasks")
				reply = ShowTasks();
			else if (verb == "show mem")
				reply = string.Format("Memory allocated by {0} tasks: {1} KB", Tasks.Count(), Tasks.Sum(t => (int?) t.Attribute("mem") ?? 0));
			else if ((verb == "show config" || verb == "show configuration") && argument.Length > 0)
				reply = argument + "=" + (argument.ToLowerInvariant() == "ports"
					? string.Join(",", state.Elements("port").Where(p => (bool) p.Attribute("enabled")).Select(p => (string) p.Attribute("name")))
					: state.Elements("ini").Where(i => string.Equals((string) i.Attribute("name"), argument, StringComparison.OrdinalIgnoreCase)).Select(i => (string) i.Attribute("value")).FirstOrDefault());
			else if (verb == "load compact" || verb == "load fixup")
				reply = Maintain(words[1].ToLowerInvariant(), argument);
			else if (words.Length >= 2 && words[0].ToLowerInvariant() == "load")
				reply = LoadTask(words[1], string.Join(" ", words.Skip(2)));
			else if (words.Length >= 2 && words[0].ToLowerInvariant() == "tell")
				reply = Tell(words[1], string.Join(" ", words.Skip(2)));
			else if (verb == "restart task" && Task(argument) != null) {
				Task(argument).SetAttributeValue("process", NewProcess());
				reply = (string) Task(argument).Attribute("name") + " restarted";
			}
			else if ((verb == "stop port" || verb == "restart port") && Port(argument) != null) {
				Port(argument).SetAttributeValue("enabled", verb == "restart port");
				reply = "Port " + argument + (verb == "stop port" ? " stopped" : " restarted");
			}
			else if (verb == "restart server") {
				foreach (XElement task in Tasks)
					task.SetAttributeValue("process", NewProcess());
				reply = "Server " + Plain(Name) + " restarted";
			}
			else if (verb == "restart task" || verb == "stop port" || verb == "restart port")
				reply = argument + " is not running";
			else
				reply = "Unknown command: " + command.Trim();
			state.Save(path);
			return reply;
		}

		/// <summary>The table of "show tasks debug": server tasks with process:thread and [program], add-ins by name.</summary>
		private string ShowTasks() {
			StringBuilder table = new StringBuilder("Task                          Description\n");
			table.Append("----------------------------  --------------------------------------------\n");
			foreach (XElement task in Tasks) {
				string name = ((string) task.Attribute("name")).PadRight(20) + "  " + (string) task.Attribute("activity");
				if (task.Attribute("process") == null)
					table.Append("          " + name + "\n");
				else
					table.Append(" " + (string) task.Attribute("process") + " " + name
						+ (task.Attribute("file") == null ? "" : " [n" + (string) task.Attribute("file") + "]") + "\n");
			}
			return table.ToString();
		}

		private string Maintain(string program, string file) {
			string db = Path.Combine(NotesSession.Folder, file.Replace('\\', '/'));
			if (file.Length == 0 || !File.Exists(db))
				return program + ": Database " + file + " does not exist";
			XElement root = XElement.Load(db);
			if (program == "compact")
				root.SetAttributeValue("used", 100);
			else
				root.SetAttributeValue("lastfixup", DateTime.Now.ToString("s"));
			root.Save(db);
			return program == "compact" ? "Compacting " + file + "\nCompacted " + file + ", " + new FileInfo(db).Length + " bytes"
				: "Database Fixup: " + file + " checked";
		}

		/// <summary>Starts the program of a task form (Task_filename) of domadmin.ntf.</summary>
		private string LoadTask(string file, string options) {
			NotesDatabase design = new NotesSession().GetDatabase("", "domadmin.ntf", false);
			foreach (NotesForm form in (NotesForm[]) design.Forms) {
				NotesDocument task = design.CreateDocument();
				task.ReplaceItemValue("Form", form.Name);
				task.ComputeWithForm(false, false);
				if (string.Equals(task.Values("Task_filename")[0].ToString(), file, StringComparison.OrdinalIgnoreCase)) {
					string name = task.Values("Task_name")[0].ToString();
					state.Add(new XElement("task", new XAttribute("name", name), new XAttribute("file", file.ToLowerInvariant()),
						new XAttribute("activity", options.Length > 0 ? "Idle (" + options + ")" : "Idle"), new XAttribute("process", NewProcess()), new XAttribute("mem", 1024)));
					return name + ": Started";
				}
			}
			return "Unable to load " + file + ": File does not exist";
		}

		private string Tell(string name, string command) {
			XElement task = Task(name);
			if (task == null)
				return "Task " + name + " is not running";
			string taskName = (string) task.Attribute("name");
			if (command.ToLowerInvariant() == "quit") {
				task.Remove();
				return taskName + ": Shutdown";
			}
			task.SetAttributeValue("activity", "Last command: " + command);
			return taskName + ": " + command;
		}
	}

	/// <summary>The selection formulas the pages send: Item = "text", @Like(@LowerCase(Item); "pattern") with % and _,
	/// joined by &amp; and | with parentheses. A comparison holds when any value of the item matches.</summary>
	internal class Formula {
		private readonly List<string> tokens = new List<string>();
		private int at;

		private Formula(string text) {
			foreach (Match m in Regex.Matches(text, "\"(?:\\\\.|[^\"\\\\])*\"|@?[\\w$]+|\\S"))
				tokens.Add(m.Value);
		}

		internal static Func<NotesDocument, bool> Parse(string text) {
			Formula formula = new Formula(text);
			Func<NotesDocument, bool> select = formula.Or();
			if (formula.at != formula.tokens.Count)
				throw new COMException("Notes error: Formula error in " + text, -2147217504);
			return select;
		}

		private string Next { get { return at < tokens.Count ? tokens[at] : ""; } }

		private string Take(string expected) {
			string token = Next;
			if (expected != null && !string.Equals(token, expected, StringComparison.OrdinalIgnoreCase))
				throw new COMException("Notes error: Formula error: " + expected + " expected", -2147217504);
			at++;
			return token;
		}

		private string Text() {
			string token = Take(null);
			if (!token.StartsWith("\""))
				throw new COMException("Notes error: Formula error: text expected", -2147217504);
			return Regex.Replace(token.Substring(1, token.Length - 2), "\\\\(.)", "$1");
		}

		private Func<NotesDocument, bool> Or() {
			Func<NotesDocument, bool> left = And();
			while (Next == "|") {
				Take("|");
				Func<NotesDocument, bool> a = left, b = And();
				left = d => a(d) || b(d);
			}
			return left;
		}

		private Func<NotesDocument, bool> And() {
			Func<NotesDocument, bool> left = Term();
			while (Next == "&") {
				Take("&");
				Func<NotesDocument, bool> a = left, b = Term();
				left = d => a(d) && b(d);
			}
			return left;
		}

		private Func<NotesDocument, bool> Term() {
			if (Next == "(") {
				Take("(");
				Func<NotesDocument, bool> inner = Or();
				Take(")");
				return inner;
			}
			if (Next.ToLowerInvariant() == "@like") {
				Take(null); Take("("); Take("@LowerCase"); Take("(");
				string item = Take(null);
				Take(")"); Take(";");
				Regex pattern = new Regex("^" + Regex.Escape(Text()).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline);
				Take(")");
				return d => d.Values(item).Any(v => pattern.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture).ToLowerInvariant()));
			}
			string name = Take(null);
			Take("=");
			string value = Text();
			return d => d.Values(name).Any(v => Convert.ToString(v, CultureInfo.InvariantCulture) == value);
		}
	}
}
