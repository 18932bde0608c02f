using System;

namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// Thrown by a page that has already written its error answer, to stop the request.
	/// </summary>
	public class WMIPageException : Exception
	{
	}
}
