using System.Collections;

namespace Quamelor
{
	public class MobileAdminSettingsList : ArrayList
	{
	}
}
