using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Oblatra.Nntp.Tests
{
	/// <summary>
	/// Sessions with an NntpListener on loopback, joined as the console program joins it. The
	/// tests of this class share the ports and so run one after another.
	/// </summary>
	public class NntpListenerTests : IDisposable
	{
		private const int TcpPort = 41190, SslPort = 41563;
		private NntpListener listener;
		// a temporary folder for a repository or a certificate
		private string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		/// <summary>
		/// Stops the listener and removes the temporary folder.
		/// </summary>
		public void Dispose()
		{
			// Stopping frees the fixed ports for the next test.
			if (listener != null)
				listener.Stop();
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		// a listener serving the repository, without authentication
		private NntpListener Listener(Repository rep)
		{
			return listener = new NntpListener(rep, new NntpCreateAuthenticatorDelegate(NoNntpAuthenticator.GetFactory));
		}

		// a session over TCP, past the greeting
		private NntpClient TcpSession(Repository rep)
		{
			Listener(rep).StartTcpListener(IPAddress.Loopback, TcpPort);
			NntpClient client = new NntpClient(TcpPort, null);
			// The greeting is read here because Send returns the next line and would otherwise
			// return the greeting.
			Assert.Equal("200 oblatra news server ready - posting allowed", client.ReadLine());
			return client;
		}

		// starts the SSL-listener with a new self-signed server certificate and returns the certificate
		private X509Certificate2 StartSsl()
		{
			Directory.CreateDirectory(folder);
			string pfx = Path.Combine(folder, "server.pfx");
			using (RSA key = RSA.Create(2048))
			{
				CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				// Server authentication usage (1.3.6.1.5.5.7.3.1). The stub's
				// FindCertificateByUsage matches only certificates with an enhanced key usage
				// extension.
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
				// Valid from a day back, so the certificate is valid at once.
				X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
				// Exported as PFX with its private key, which the server's handshake needs. The
				// password must match the one passed to StartSslListener.
				File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "secret"));
				listener.StartSslListener(IPAddress.Loopback, SslPort, pfx, "secret");
				return certificate;
			}
		}

		// sends each command and checks the reply's code
		private static void Replies(NntpClient client, string code, params string[] commands)
		{
			foreach (string command in commands)
				Assert.StartsWith(code + " ", client.Send(command));
		}

		/// <summary>
		/// A reader's session on the dummy repository, command by command.
		/// </summary>
		[Fact]
		public void ReaderSessionOverTcp()
		{
			NntpClient client = TcpSession(new DummyRepository());
			// clients that are gone before the greeting or a reply is written leave the others served
			TcpClient reset = new TcpClient("127.0.0.1", TcpPort);
			// A zero linger makes Close send a reset instead of a FIN, before the client reads the
			// greeting.
			reset.LingerState = new LingerOption(true, 0);
			reset.Close();
			TcpClient dropped = new TcpClient("127.0.0.1", TcpPort);
			// Takes the greeting, then queues 50 LIST commands (300 bytes) and resets. The
			// server's replies then go to a connection that is gone.
			dropped.GetStream().Read(new byte[100], 0, 100);
			dropped.LingerState = new LingerOption(true, 0);
			dropped.GetStream().Write(Encoding.ASCII.GetBytes(new StringBuilder().Insert(0, "LIST\r\n", 50).ToString()));
			dropped.Close();
			Assert.Equal("201 oblatra news server ready - posting not allowed", client.Send("MODE READER"));
			Assert.Equal("215 list of groups follows", client.Send("LIST"));
			Assert.Equal(new[] { "c-sharp 103 101 n", "visual_basic 110 102 n" }, client.ReadBlock());
			Assert.Equal("211 2 102 110 visual_basic group selected", client.Send("GROUP visual_basic"));
			Assert.Equal("223 110 <110@dummy.example> article retrieved - request text separately", client.Send("NEXT"));
			Assert.Equal("220 102 <102@dummy.example> article retrieved - head and body follow", client.Send("ARTICLE 102"));
			List<string> article = client.ReadBlock();
			// Index 5 is the empty line between head and body.
			Assert.Equal(new[] { "From: Olle Provsson", "Subject: Option strict ger kompileringsfel", "Date: ", "Newsgroups: visual_basic", "Content-Type: ", "" }, article.GetRange(0, 6));
			Assert.Equal("Visual Studio arg på mig ifall jag har \"Option strict\" påslaget, va skall jag göra?", article[7]);
			Assert.Equal("221 110 <110@dummy.example> article retrieved - head follows", client.Send("HEAD <110@dummy.example>"));
			Assert.Contains("Subject: VB vs C#", client.ReadBlock());
			// Expects BODY without an argument to give 102. HEAD by message ID must not have moved
			// the current article from 102.
			Assert.Equal("222 102 <102@dummy.example> article retrieved - body follow", client.Send("BODY"));
			Assert.Equal("När jag försöker använda en variabel utan att dim:a den så blir", client.ReadBlock()[0]);
			Assert.Equal("223 110 <110@dummy.example> article retrieved - request text separately", client.Send("STAT 110"));
			Assert.Equal("224 Overview information follows", client.Send("XOVER 100-200"));
			Assert.Equal(new[] { "102\tOption strict ger kompileringsfel\tOlle Provsson\t\t<102@dummy.example>\t\t\t", "110\tVB vs C#\tNils Demo\t\t<110@dummy.example>\t\t\t" }, client.ReadBlock());
			Assert.Equal("221 Header follows", client.Send("XHDR subject 100-200"));
			Assert.Equal(new[] { "102 Option strict ger kompileringsfel", "110 VB vs C#" }, client.ReadBlock());
			// DATE gives 14 digits, year through second.
			Assert.Matches(@"^111 \d{14}$", client.Send("DATE"));
			Assert.Equal("231 list of new newsgroups follows", client.Send("NEWGROUPS 000101 000000"));
			Assert.Equal(new[] { "c-sharp 103 101 n", "visual_basic 110 102 n" }, client.ReadBlock());
			Assert.Equal("215 good bye", client.Send("QUIT"));
			Assert.True(client.IsClosed());
		}

		/// <summary>
		/// Groups and messages from folders and N.msg files; a post becomes the next file.
		/// </summary>
		[Fact]
		public void FlatfileRepositoryServesAndTakesPosts()
		{
			string group = Path.Combine(folder, "c-sharp");
			Directory.CreateDirectory(group);
			File.WriteAllText(Path.Combine(group, "1.msg"), "From:Sven Testare\nSubject:First\n\nFirst body line\n");
			File.WriteAllText(Path.Combine(group, "2.msg"), "From:Fru Exempel\nSubject:Second\n\nSecond body line\n");
			NntpClient client = TcpSession(new FlatfileRepository(folder));
			Assert.Equal("215 list of groups follows", client.Send("LIST"));
			// Highest 2, lowest 1, posting y.
			Assert.Equal(new[] { "c-sharp 2 1 y" }, client.ReadBlock());
			Assert.Equal("211 2 1 2 c-sharp group selected", client.Send("GROUP c-sharp"));
			Assert.StartsWith("220 2 <2@flatfile.example> ", client.Send("ARTICLE 2"));
			List<string> article = client.ReadBlock();
			Assert.Equal(new[] { "From: Fru Exempel", "Subject: Second" }, article.GetRange(0, 2));
			Assert.Equal("Second body line", article[6]);
			Replies(client, "340", "POST");
			// cross-posted, with a folded header line and a body beyond ASCII
			Replies(client, "240", "From: Olle\r\nNewsgroups: c-sharp,misc\r\nSubject: Posted\r\n and folded\r\nReferences: <2@flatfile.example>\r\n\r\nPosted bödy\r\n.");
			// The next number after 1.msg and 2.msg.
			Assert.True(File.Exists(Path.Combine(group, "3.msg")));
			Assert.StartsWith("222 3 ", client.Send("BODY 3"));
			Assert.Equal("Posted bödy", client.ReadBlock()[0]);
			Assert.Equal("224 Overview information follows", client.Send("XOVER 3-3"));
			// Field 5 of an overview line is References.
			Assert.Equal("<2@flatfile.example>", client.ReadBlock()[0].Split('\t')[5].Trim());
		}

		/// <summary>
		/// AUTHINFO USER, then AUTHINFO PASS.
		/// </summary>
		[Fact]
		public void AuthinfoUserAndPass()
		{
			NntpClient client = TcpSession(new DummyRepository());
			Assert.Equal("381 More authentication information required", client.Send("AUTHINFO USER joe"));
			Assert.Equal("250 Authorization accepted", client.Send("AUTHINFO PASS secret"));
		}

		/// <summary>
		/// An NNTPS session with the certificate of the PFX file.
		/// </summary>
		[Fact]
		public void NntpsSession()
		{
			Listener(new DummyRepository());
			X509Certificate2 certificate = StartSsl();
			NntpClient client = new NntpClient(SslPort, certificate);
			Assert.Equal("200 oblatra news server ready - posting allowed", client.ReadLine());
			Assert.Equal("211 2 101 103 c-sharp group selected", client.Send("GROUP c-sharp"));
			Assert.StartsWith("220 103 ", client.Send("ARTICLE 103"));
			Assert.Contains("Båda använder ju semikolon och måsvingar", client.ReadBlock());
			// a connection that closes before the handshake leaves the listener serving
			new TcpClient("127.0.0.1", SslPort).Close();
			Assert.StartsWith("200 ", new NntpClient(SslPort, certificate).ReadLine());
		}

		/// <summary>
		/// Stop with a session open on each listener.
		/// </summary>
		[Fact]
		public void StopClosesListenersAndSessions()
		{
			NntpClient tcpClient = TcpSession(new DummyRepository());
			NntpClient sslClient = new NntpClient(SslPort, StartSsl());
			Assert.StartsWith("200 ", sslClient.ReadLine());
			listener.Stop();
			Assert.True(tcpClient.IsClosed());
			Assert.True(sslClient.IsClosed());
			// Once stopped, nothing listens, so connecting is refused.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", TcpPort));
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", SslPort));
		}

		/// <summary>
		/// A header with a character beyond ASCII goes out as an encoded word; one without stays.
		/// </summary>
		[Fact]
		public void NonAsciiHeaderIsEncoded()
		{
			NntpClient client = TcpSession(new DummyRepository());
			Replies(client, "211", "GROUP c-sharp");
			Assert.StartsWith("221 101 ", client.Send("HEAD 101"));
			List<string> head = client.ReadBlock();
			Assert.Equal("From: Sven Testare", head[0]);
			// Compared as an exact string, so the charset's spelling "Utf-8" and the B encoding
			// are checked too.
			Assert.Equal("Subject: =?Utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Vadå generics, allt är ju olika!")) + "?=", head[1]);
		}

		/// <summary>
		/// 411, 412, 423, 430 and 421: groups and articles that aren't there.
		/// </summary>
		[Fact]
		public void MissingGroupsAndArticles()
		{
			NntpClient client = TcpSession(new DummyRepository());
			// 412 while no group is selected.
			Replies(client, "412", "ARTICLE 101", "XOVER 100-200", "NEXT");
			Replies(client, "411", "GROUP nosuch");
			Replies(client, "211", "GROUP c-sharp");
			Replies(client, "423", "ARTICLE 102");
			Replies(client, "430", "ARTICLE <102@dummy.example>");
			Replies(client, "223", "STAT 103");
			// 103 is c-sharp's highest, so after STAT 103 there is no next article.
			Replies(client, "421", "NEXT");
		}

		/// <summary>
		/// 501 and 500: lines that the server can't take.
		/// </summary>
		[Fact]
		public void SyntaxErrorsAndUnknownCommands()
		{
			NntpClient client = TcpSession(new DummyRepository());
			Replies(client, "211", "GROUP c-sharp");
			// Month 13 is not a date, and a zone other than GMT is refused.
			Replies(client, "501", "DATE x", "XOVER abc", "ARTICLE abc", "NEWGROUPS 001301 000000", "NEWGROUPS 000101 000000 CET");
			Replies(client, "500", "FOO");
		}

		/// <summary>
		/// 440, 441 and 452: posts and logins that are turned down.
		/// </summary>
		[Fact]
		public void RefusedPostsAndLogins()
		{
			NntpClient client = TcpSession(new DummyRepository());
			Replies(client, "340", "POST");
			Replies(client, "440", "Newsgroups: c-sharp\r\nSubject: Refused\r\n\r\nbody\r\n.");
			Replies(client, "340", "POST");
			Replies(client, "441", "Subject: No group\r\n\r\nbody\r\n.");
			Replies(client, "381", "AUTHINFO USER joe");
			// AUTHINFO USER without PASS leaves later commands answered with 452.
			Replies(client, "452", "GROUP c-sharp");
		}
	}
}
