using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace EvdeTia
{
	/// <summary>
	/// Mono's AssemblyInstaller neither finds the assembly's [RunInstaller(true)] installers nor
	/// writes the log: this one creates them, runs each step on them with its context, and logs
	/// each step to "&lt;assemblyname&gt;.InstallLog".
	/// </summary>
	public class RunInstallerAssemblyInstaller : AssemblyInstaller
	{
		private ArrayList installers;
		private string assemblyPath;

		public RunInstallerAssemblyInstaller(string assemblyPath, string[] commandLine)
			: base(assemblyPath, commandLine)
		{
			this.assemblyPath = assemblyPath;
		}

		private delegate void Step(Installer installer);

		private void Run(string name, Step step)
		{
			if (Context == null)
				Context = new InstallContext(null, CommandLine);
			if (installers == null)
			{
				installers = new ArrayList();
				foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
				{
					RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
					if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(type) && !type.IsAbstract)
						installers.Add(Activator.CreateInstance(type));
				}
			}
			foreach (Installer installer in installers)
			{
				File.AppendAllText(assemblyPath + ".InstallLog", DateTime.Now + " " + name + " " + installer.GetType().FullName + Environment.NewLine);
				installer.Context = Context;
				step(installer);
			}
		}

		public override void Install(IDictionary state) { Run("Install", delegate(Installer i) { i.Install(state); }); }

		public override void Commit(IDictionary state) { Run("Commit", delegate(Installer i) { i.Commit(state); }); }

		public override void Rollback(IDictionary state) { Run("Rollback", delegate(Installer i) { i.Rollback(state); }); }

		public override void Uninstall(IDictionary state) { Run("Uninstall", delegate(Installer i) { i.Uninstall(state); }); }
	}
}
