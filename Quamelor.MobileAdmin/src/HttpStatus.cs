namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// HTTP status codes the pages set on their responses.
	/// </summary>
	public class HttpStatus
	{
		public const int BAD_REQUEST = 400;
	}
}
