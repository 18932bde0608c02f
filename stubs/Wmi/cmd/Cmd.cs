// Stand-in for cmd.exe on this machine (the script cmd.exe beside it runs this program, as Mono starts a program
// found on PATH by its bare name): "cmd.exe /c <line>" runs the line through the WMI stand-in's command stand-in
// (stubs/Wmi/Shell.cs) here, with this process's input and output, and exits with its exit code.
namespace System.Management
{
	internal static class Cmd
	{
		private static int Main(string[] args)
		{
			return WmiShell.Run(args);
		}
	}
}
