// Stand-in for the Task Scheduler 1.0 interop library (namespace TaskScheduler) and for the scheduler
// service of a managed server: each server's tasks and their triggers live in one data file,
// <TASKSCHEDULER_DATA or the folder of this assembly>/<server>.tasks.xml. Task.Run starts the task's
// program on this machine, as the WMI stand-in's Win32_Process.Create does, and keeps its exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace TaskScheduler {
	public class ScheduledTasks {
		private readonly string file;

		public ScheduledTasks(string computer) {
			string folder = Environment.GetEnvironmentVariable("TASKSCHEDULER_DATA");
			if (string.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(typeof(ScheduledTasks).Assembly.Location);
			Directory.CreateDirectory(folder);
			file = Path.Combine(folder, computer.TrimStart('\\') + ".tasks.xml");
		}

		private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(List<Task>));

		internal List<Task> Load() {
			if (!File.Exists(file))
				return new List<Task>();
			using (FileStream s = File.OpenRead(file))
				return (List<Task>) serializer.ReadObject(s);
		}

		internal void Store(List<Task> tasks) {
			tasks.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
			using (FileStream s = File.Create(file))
				serializer.WriteObject(s, tasks);
		}

		private static string JobName(string name) {
			return name.EndsWith(".job", StringComparison.OrdinalIgnoreCase) ? name : name + ".job";
		}

		private Task Find(List<Task> tasks, string name) {
			return tasks.Find(t => string.Equals(JobName(t.Name), JobName(name), StringComparison.OrdinalIgnoreCase));
		}

		public string[] GetTaskNames() {
			return Load().ConvertAll(t => JobName(t.Name)).ToArray();
		}

		public Task OpenTask(string name) {
			Task task = Find(Load(), name);
			if (task != null)
				task.owner = this;
			return task;
		}

		public Task CreateTask(string name) {
			if (string.IsNullOrEmpty(name) || Find(Load(), name) != null)
				throw new ArgumentException("The task '" + name + "' already exists or has no name.");
			Task task = new Task();
			task.Name = name.EndsWith(".job", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
			task.owner = this;
			return task;
		}

		public bool DeleteTask(string name) {
			List<Task> tasks = Load();
			Task task = Find(tasks, name);
			if (task == null)
				return false;
			tasks.Remove(task);
			Store(tasks);
			return true;
		}

		internal void Save(Task task) {
			List<Task> tasks = Load();
			Task old = Find(tasks, task.Name);
			if (old != null)
				tasks.Remove(old);
			tasks.Add(task);
			Store(tasks);
		}
	}

	[Flags]
	public enum TaskFlags {
		Disable = 0x4
	}

	[DataContract(Namespace = "")]
	public class Task {
		internal ScheduledTasks owner;
		[DataMember] private string name, application = "", directory = "", comment = "", account, password;
		[DataMember] private TaskFlags flags;
		[DataMember] private int exitCode;
		[DataMember] private TriggerList triggers = new TriggerList();

		public string Name { get { return name; } internal set { name = value; } }
		public string ApplicationName { get { return application; } set { application = value ?? ""; } }
		public string WorkingDirectory { get { return directory; } set { directory = value ?? ""; } }
		public string Comment { get { return comment; } set { comment = value ?? ""; } }
		public TaskFlags Flags { get { return flags; } set { flags = value; } }
		public TriggerList Triggers { get { return triggers; } }
		public int ExitCode { get { return exitCode; } }

		/// <summary>Throws as the service does while no account has been set for the task.</summary>
		public string AccountName {
			get {
				if (account == null)
					throw new COMException("No account information could be found for the task.", unchecked((int) 0x8004130F));
				return account;
			}
		}

		public void SetAccountInformation(string accountName, string password) {
			account = accountName;
			this.password = password;
		}

		/// <summary>Checks the account set on the task, then stores the task in the server's file.</summary>
		public void Save() {
			if (account != null && account.Trim().Length == 0)
				throw new COMException("The account name could not be resolved.", unchecked((int) 0x80070534));
			owner.Save(this);
		}

		/// <summary>Runs the task's program now, waits for it and records its exit code.</summary>
		public void Run() {
			if ((flags & TaskFlags.Disable) != 0)
				throw new COMException("The task is disabled.", unchecked((int) 0x80041326));
			ProcessStartInfo info = new ProcessStartInfo(application);
			info.UseShellExecute = false;
			if (directory.Length > 0)
				info.WorkingDirectory = directory;
			using (Process process = Process.Start(info)) {
				process.WaitForExit();
				exitCode = process.ExitCode;
			}
			Task stored = owner.OpenTask(name);
			if (stored != null) {
				stored.exitCode = exitCode;
				owner.Save(stored);
			}
		}
	}

	[CollectionDataContract(Namespace = "")]
	public class TriggerList : List<Trigger> {
		public new int Add(Trigger trigger) {
			base.Add(trigger);
			return Count - 1;
		}
	}
}
