using System.IO;
using Quamelor;
using SystemPages.Tests;

namespace NetPages.Tests
{
	/// <summary>The sample server's shares are the folders wmi/SAMPLESRV/&lt;share&gt; of the install folder.</summary>
	public abstract class NetPageTest : SystemPageTest
	{
		protected NetPageTest()
		{
			MobileAdminSettings.Instance.SetRegValue("SharesFolder", Path.GetDirectoryName(DataFile));
		}

		protected string Shared(string file)
		{
			return Path.Combine(Path.GetDirectoryName(DataFile), "SAMPLESRV", file);
		}
	}
}
