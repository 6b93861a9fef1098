// Stand-in for the Mentalis.org Security Library (Org.Mentalis.Security.Ssl), which no package
// registry here serves: only the members that EllefenNntp calls, done with .NET's own Socket and
// SslStream. This machine's TLS library refuses SSL 3 and TLS 1.0, so the protocol versions that
// SecurityOptions asks for are left to the system.
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Org.Mentalis.Security.Certificates;

namespace Org.Mentalis.Security.Ssl
{
	/// <summary>
	/// The protocol versions to speak.
	/// </summary>
	[Flags]
	public enum SecureProtocol
	{
		/// <summary>TLS 1.0.</summary>
		Tls1 = 2
	}

	/// <summary>
	/// Which end of a connection a socket is.
	/// </summary>
	public enum ConnectionEnd
	{
		/// <summary>The server, which presents the certificate.</summary>
		Server
	}

	/// <summary>
	/// How a SecureSocket secures its connections.
	/// </summary>
	public class SecurityOptions
	{
		/// <summary>
		/// Initializes the options.
		/// </summary>
		/// <param name="protocol">The protocol versions asked for (left to the system).</param>
		/// <param name="certificate">The certificate that the server presents.</param>
		/// <param name="entity">Which end of the connection the socket is.</param>
		public SecurityOptions(SecureProtocol protocol, Certificate certificate, ConnectionEnd entity)
		{
			Certificate = certificate;
		}

		/// <summary>
		/// The certificate that the server presents.
		/// </summary>
		public Certificate Certificate { get; }
	}

	/// <summary>
	/// A socket whose accepted connections are secured with the options' certificate.
	/// </summary>
	public class SecureSocket
	{
		// the plain socket and the options for its connections
		internal readonly Socket Socket;
		internal readonly SecurityOptions Options;

		/// <summary>
		/// Creates a socket.
		/// </summary>
		/// <param name="addressFamily">The address family.</param>
		/// <param name="socketType">The socket type.</param>
		/// <param name="protocolType">The protocol type.</param>
		/// <param name="options">How its connections are secured.</param>
		public SecureSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, SecurityOptions options)
			: this(new Socket(addressFamily, socketType, protocolType), options)
		{
		}

		private SecureSocket(Socket socket, SecurityOptions options)
		{
			Socket = socket;
			Options = options;
		}

		/// <summary>
		/// Binds the socket to a local end point.
		/// </summary>
		/// <param name="localEP">The local end point.</param>
		public void Bind(EndPoint localEP)
		{
			Socket.Bind(localEP);
		}

		/// <summary>
		/// Starts listening for connections.
		/// </summary>
		/// <param name="backlog">The most pending connections.</param>
		public void Listen(int backlog)
		{
			Socket.Listen(backlog);
		}

		/// <summary>
		/// Begins to accept a connection.
		/// </summary>
		/// <param name="callback">Called when a connection is accepted.</param>
		/// <param name="state">Handed on as the result's AsyncState.</param>
		/// <returns>The pending operation.</returns>
		public IAsyncResult BeginAccept(AsyncCallback callback, object state)
		{
			return Socket.BeginAccept(callback, state);
		}

		/// <summary>
		/// Ends accepting a connection.
		/// </summary>
		/// <param name="asyncResult">The operation that BeginAccept began.</param>
		/// <returns>The accepted connection, secured with the same options.</returns>
		public SecureSocket EndAccept(IAsyncResult asyncResult)
		{
			return new SecureSocket(Socket.EndAccept(asyncResult), Options);
		}

		/// <summary>
		/// The remote end point of a connection.
		/// </summary>
		public EndPoint RemoteEndPoint
		{
			get { return Socket.RemoteEndPoint; }
		}

		/// <summary>
		/// Whether the socket was connected at its last operation.
		/// </summary>
		public bool Connected
		{
			get { return Socket.Connected; }
		}

		/// <summary>
		/// Closes the socket.
		/// </summary>
		public void Close()
		{
			Socket.Close();
		}
	}

	/// <summary>
	/// A stream over an accepted connection: it does the server side of the handshake with the
	/// options' certificate, then reads and writes the decrypted bytes.
	/// </summary>
	public class SecureNetworkStream : SslStream
	{
		/// <summary>
		/// Does the handshake over an accepted connection.
		/// </summary>
		/// <param name="socket">The accepted connection.</param>
		public SecureNetworkStream(SecureSocket socket) : base(new NetworkStream(socket.Socket), false)
		{
			AuthenticateAsServer(socket.Options.Certificate.X509);
		}
	}
}
