namespace GalriVio {
	/// <summary>
	/// A Cached web response
	/// </summary>
	public class CachedResponse {
		public int StatusCode;
		public string StatusDescription;
		public string ContentType;
		public string Url;
		public string File;
		public byte[] Body;

		/// <summary>
		/// Constructor
		/// </summary>
		public CachedResponse() {
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="statusCode">Status code</param>
		/// <param name="statusDescription">Status description</param>
		/// <param name="contentType">Content type</param>
		/// <param name="body">Body</param>
		public CachedResponse(int statusCode, string statusDescription, string contentType, byte[] body) {
			StatusCode = statusCode;
			StatusDescription = statusDescription;
			ContentType = contentType;
			Body = body;
		}
	}
}
