namespace Quamelor.MobileAdmin
{
	/// <summary>
	/// A form has dependencies on other AD objects. Some objects to save may have
	/// readonly data so as not truly to save these fields. Some data may 
	/// be stored in another object or in a schema extension.
	/// These objects may not be changed because the user does not have permission,
	/// or the objects are protected.
	/// </summary>
	public class MobileAdminPermissionException : System.Exception
	{
		MobileAdminDocument doc = null;

		/// <summary>
		/// Sets basic properties of the exception
		/// </summary>
		/// <param name="doc">
		/// The MobileAdminDocument. All of the view code will have a reference to the document.
		/// The document stores all of the requests that the user cannot be granted.
		/// </param>
		public MobileAdminPermissionException( MobileAdminDocument doc )
		{
			this.doc = doc;
		}

		/// <summary>
		/// This property is used when writing the information to the screen.
		/// It is the <see cref="MobileAdminDocument" /> holding the requests that could not be granted
		/// </summary>
		public MobileAdminDocument PermissionFailDescription
		{
			get
			{
				return doc;
			}
		}
	}
}
