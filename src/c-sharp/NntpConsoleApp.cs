using System;
using System.Net;

namespace Oblatra.Nntp
{
	/// <summary>
	/// Starts a NNTP-server using a console to display all events on.
	/// </summary>
	class NntpConsoleApp
	{
		[STAThread]
		static void Main(string[] args)
		{
			// load the repository:
			Repository rep = new FlatfileRepository(args.Length > 0 ? args[0] : @"C:\nntp-rep");

			WriteMessage("Starting EllefenNntp-applikation, version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
			NntpListener nntp = new NntpListener(rep, new NntpCreateAuthenticatorDelegate(NoNntpAuthenticator.GetFactory));
			nntp.WriteMessage+=new NntpWriteMessageEventHandler(WriteMessage);
			nntp.StartTcpListener(IPAddress.Any, 119);
			// The certificate file and its password come from the second and third arguments, with
			// built-in defaults when those are absent.
			nntp.StartSslListener(IPAddress.Any, 563, args.Length > 1 ? args[1] : @"C:\server.pfx", args.Length > 2 ? args[2] : "PFX_PASSWORD");
			
			// The first Enter stops the listeners and sessions. The second keeps the console open
			// so shutdown messages can be read.
			Console.ReadLine();
			nntp.Stop();
			Console.ReadLine();
		}

		/// <summary>
		/// Writes to the console.
		/// </summary>
		/// <param name="message">The message to write.</param>
		public static void WriteMessage(string message)
		{
			Console.WriteLine(message);
		}
	}
}
