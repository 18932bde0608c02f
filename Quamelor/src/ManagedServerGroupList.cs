/*
 * An ArrayList with no added members; it holds any object callers add.
 */
using System.Collections;

namespace Quamelor
{
	public class ManagedServerGroupList : ArrayList
	{
		public ManagedServerGroupList() 
		{
		}
	}
}
