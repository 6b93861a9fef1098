using System.IO;
using System.Net.Sockets;
using Org.Mentalis.Security.Ssl;

namespace Oblatra.Nntp
{
	/// <summary>
	/// Abstract class for TCP-sockets and SSL-sockets. Additional methods are also
	/// available.
	/// </summary>
	public abstract class NntpSocket
	{
		/// <summary>
		/// Closes the underlying Socket. Won't close any
		/// streams returned by GetStream()!
		/// </summary>
		public abstract void Close();
		/// <summary>
		/// Returns a usable stream to read/write to the connection.
		/// </summary>
		/// <returns>A stream wrapping the underlying Socket.</returns>
		public abstract Stream GetStream();
	}


	/// <summary>
	/// A TCP-socket without SSL-encryption. Connection to a NNTP-server
	/// will only support read mode and authenticating but not posting messages.
	/// </summary>
	public class NntpTcpSocket : NntpSocket
	{
		private Socket socket;

		/// <summary>
		/// Constructs an instance using a regular Socket.
		/// </summary>
		/// <param name="socket">The socket for input and output.</param>
		public NntpTcpSocket(Socket socket) {this.socket = socket;}

		#region NntpSocket Members

		// Pretty boring stuff below
		public override void Close()
		{
			// A socket the peer has already disconnected is left alone. Streams obtained from
			// GetStream are never closed here.
			if (socket.Connected)
				socket.Close();
		}
		public override Stream GetStream()
		{
			// Each call creates a new NetworkStream over the same socket. This constructor does
			// not take ownership, so closing the stream leaves the socket open.
			return new NetworkStream(this.socket);
		}

		#endregion
	}

	/// <summary>
	/// A TCP-socket with SSL-encryption. Connection to a NNTPS-server
	/// will support all features, including posting and authenticating.
	/// </summary>
	public class NntpSslSocket : NntpSocket
	{
		private SecureSocket socket;

		/// <summary>
		/// Constructs an instance using a SecureSocket.
		/// </summary>
		/// <param name="socket">The socket for input and output.</param>
		public NntpSslSocket(SecureSocket socket)  {this.socket = socket;}

		#region NntpSocket Members

		// Pretty boring stuff below
		public override void Close()
		{
			if (socket.Connected)
				socket.Close();
		}
		public override Stream GetStream()
		{
			// Each call wraps the same SecureSocket in a new stream.
			return new SecureNetworkStream(socket);
		}

		#endregion
	}
}
