using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace Oblatra.Nntp.Tests
{
	/// <summary>
	/// A news client on loopback, over TCP or through TLS, that takes only lines ending in CRLF.
	/// </summary>
	public class NntpClient
	{
		private StreamReader reader;
		private StreamWriter writer;

		/// <summary>
		/// Connects, waiting for the listener's thread to start listening.
		/// </summary>
		/// <param name="port">The loopback port.</param>
		/// <param name="serverCertificate">The certificate that the server must present, or null for plain TCP.</param>
		public NntpClient(int port, X509Certificate2 serverCertificate)
		{
			TcpClient tcp = null;
			// Retries while the listener's thread may not yet be listening. Tries 0 to 49 are
			// caught and followed by a 100 ms sleep, so the 51st refused connect, about 5 s in,
			// throws.
			for (int tries = 0; tcp == null; tries++)
			{
				try { tcp = new TcpClient("127.0.0.1", port); }
				catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
			}
			// Reads time out after 5 s and throw IOException instead of blocking, so a server that
			// neither replies nor closes fails the test. IsClosed counts such a timeout as not
			// closed.
			tcp.ReceiveTimeout = 5000;
			Stream stream = tcp.GetStream();
			if (serverCertificate != null)
			{
				// Accepts only the certificate whose hash matches the given one. This lets a
				// self-signed certificate through despite its chain errors.
				SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => certificate.GetCertHashString() == serverCertificate.GetCertHashString());
				ssl.AuthenticateAsClient("localhost");
				stream = ssl;
			}
			// Without a BOM, so the first command goes out as plain ASCII.
			reader = new StreamReader(stream, new UTF8Encoding(false));
			writer = new StreamWriter(stream, new UTF8Encoding(false));
			writer.AutoFlush = true;
		}

		/// <summary>
		/// Reads a line, which must end in CRLF; null when the server has closed.
		/// </summary>
		public string ReadLine()
		{
			StringBuilder line = new StringBuilder();
			int c;
			// Reads char by char, since StreamReader.ReadLine also ends a line at a bare LF or CR
			// and would hide a missing CR.
			while ((c = reader.Read()) != '\n')
			{
				if (c == -1)
				{
					// End of stream is allowed only between lines; a partial line fails the test.
					Assert.Equal(0, line.Length);
					return null;
				}
				line.Append((char) c);
			}
			Assert.EndsWith("\r", line.ToString());
			return line.ToString(0, line.Length - 1);
		}

		/// <summary>
		/// Reads the lines of a multi-line reply up to the closing dot.
		/// </summary>
		public List<string> ReadBlock()
		{
			List<string> lines = new List<string>();
			for (string line = ReadLine(); line != "."; line = ReadLine())
				lines.Add(Assert.IsType<string>(line));
			return lines;
		}

		/// <summary>
		/// Sends text and a CRLF, and reads the reply's first line.
		/// </summary>
		public string Send(string text)
		{
			writer.Write(text + "\r\n");
			return ReadLine();
		}

		/// <summary>
		/// Whether the server has closed the connection, by a FIN or a reset, rather than timed out.
		/// </summary>
		public bool IsClosed()
		{
			try { return ReadLine() == null; }
			catch (IOException e) { return e.GetBaseException() is SocketException s && s.SocketErrorCode == SocketError.ConnectionReset; }
		}
	}
}
