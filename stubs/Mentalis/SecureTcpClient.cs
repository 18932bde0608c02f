// Stand-in for the Org.Mentalis.Security SSL library (SecureTcpClient and its options), which no
// package registry serves. It holds the members that ServerTester and ILO call and hands the TLS
// work on to System.Net.Security.SslStream.
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Org.Mentalis.Security.Certificates;

namespace Org.Mentalis.Security.Ssl
{
	public enum SecureProtocol { Tls1 }
	public enum ConnectionEnd { Client }
	public enum CredentialVerification { Auto, None }
	public enum SecurityFlags { Default }
	public enum SslAlgorithms { ALL }

	public class SecurityOptions
	{
		public SecureProtocol Protocol;
		public Certificate Certificate;
		public ConnectionEnd Entity;
		public CredentialVerification VerificationType;
		public object Verifier;
		public SecurityFlags Flags;
		public SslAlgorithms AllowedAlgorithms;

		public SecurityOptions(SecureProtocol protocol)
		{
			Protocol = protocol;
		}
	}

	public class SecureNetworkStream : SslStream
	{
		public SecureNetworkStream(Stream inner, SecurityOptions options)
			: base(inner, false, (sender, certificate, chain, errors) =>
				options.VerificationType == CredentialVerification.None || errors == SslPolicyErrors.None)
		{
		}
	}

	/// <summary>
	/// A TCP client whose stream speaks TLS 1.0 or later. The handshake runs at the first GetStream,
	/// so ReceiveTimeout set before it applies.
	/// </summary>
	public class SecureTcpClient : TcpClient
	{
		string host;
		SecurityOptions options;
		SecureNetworkStream stream;

		public SecureTcpClient(string host, int port, SecurityOptions options) : base(host, port)
		{
			this.host = host;
			this.options = options;
		}

		public new SecureNetworkStream GetStream()
		{
			if (stream == null)
			{
				stream = new SecureNetworkStream(base.GetStream(), options);
				stream.AuthenticateAsClient(host, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
			}
			return stream;
		}
	}
}

namespace Org.Mentalis.Security.Certificates
{
	/// <summary>
	/// A client certificate; the callers pass none.
	/// </summary>
	public class Certificate
	{
	}
}

// Imported by the pages and used for nothing: markers so that the imports compile.
namespace Org.Mentalis.Security.Cryptography
{
	internal class NamespaceMarker { }
}

namespace Org.Mentalis.Security.Cryptography.Authentication
{
	internal class NamespaceMarker { }
}
