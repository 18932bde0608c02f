using System;
using System.IO;
using Xunit;

namespace EvdeTia.Tests
{
	[Collection("Console")]
	public class EvdeTiaTests
	{
		static string Run(params string[] args)
		{
			TextWriter old = Console.Out;
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			try { Assert.Equal(0, EvdeTia.Main(args)); }
			finally { Console.SetOut(old); }
			return sw.ToString();
		}

		[Fact]
		public void NoArgumentsAndUninstallWithoutAssemblyPrintUsage()
		{
			Assert.Contains("Usage: EvdeTia.exe [/u] assemblyname", Run());
			Assert.Contains("Usage: EvdeTia.exe [/u] assemblyname", Run("/u"));
		}

		[Fact]
		public void InstallOfMissingFileDoesNothing()
		{
			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dll");
			Assert.Equal("", Run(missing));
			Assert.False(File.Exists(missing + ".InstallState"));
		}

		[Fact]
		public void InstallOfAFileThatIsNoAssemblyFails()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "not an assembly");
			TextWriter old = Console.Out;
			Console.SetOut(new StringWriter());
			try { Assert.Equal(1, EvdeTia.Main(new[] { file })); }
			finally { Console.SetOut(old); File.Delete(file); }
		}
	}
}
