using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

using Org.Mentalis.Security.Ssl;
using Org.Mentalis.Security.Certificates;

namespace Oblatra.Nntp
{
	/// <summary>
	/// Listens for TcpConnections of new clients and will handover the NNTP-
	/// connection to a new NntpProcess-instance. Each NntpProcess runs in it's 
	/// own thread and communicates with the client according to the NNTP-
	/// specification.
	/// </summary>
	public class NntpListener
	{
		// the repository to retrieve messages and groups from
		private Repository rep;
		// called to create a new authentication class
		private NntpCreateAuthenticatorDelegate authenticationFactory;

		/// <summary>
		/// Initializes a listener serving the given repository.
		/// </summary>
		/// <param name="rep">The repository to retrieve messages and groups from.</param>
		/// <param name="authenticationFactory">Called to create an authenticator for each client.</param>
		public NntpListener(Repository rep, NntpCreateAuthenticatorDelegate authenticationFactory)
		{
			this.rep = rep;
			this.authenticationFactory = authenticationFactory;
		}

		/// <summary>
		/// Event handler for messages.
		/// </summary>
		public event NntpWriteMessageEventHandler WriteMessage;

		/// <summary>
		/// Fires the 'WriteMessage'-event.
		/// </summary>
		/// <param name="message">The message to fire to listeners.</param>
		public void OnWriteMessage(string message)
		{
			// With no subscriber the event is null, and invoking it would throw.
			if (WriteMessage != null)
				WriteMessage(message);
		}

		// for the TCP-version
		private TcpListener tcpListener;
		private Thread tcpThread;

		/// <summary>
		/// Will start the listener which listens for NNTP over TCP-sockets
		/// (that is, unsecure mode)
		/// </summary>
		/// <param name="localaddr">Local address to bind to.</param>
		/// <param name="port">Local port to bind to.</param>
		public void StartTcpListener(IPAddress localaddr, int port)
		{
			// create the TcpListener
			this.tcpListener = new TcpListener(localaddr, port);
			// need this to stop it
			this.tcpThread = new Thread(new ThreadStart(startTcp));
			this.tcpThread.Name = "Thread for listening for NNTP over TCP";
			OnWriteMessage("Starting TCP-listener on port " + port);
			this.tcpThread.Start();
		}
		// the TcpThread run method
		private void startTcp()
		{
			// start the TCP-listener
			tcpListener.Start();
			// Pending is polled every 100 ms instead of blocking in AcceptSocket. That way the
			// thread notices stop within about 100 ms, even when no client ever connects.
			while(!stop)
			{
				// check for connection, sleep 100ms if no connection
				while(!stop && (!tcpListener.Pending()))
					Thread.Sleep(100);
				
				// a new client is refering, create a new NntpProcess and
				// let that one handle the communication with the client.
				if (!stop)
				{
					// Pending reported a waiting connection, so this call returns without
					// blocking.
					Socket s = tcpListener.AcceptSocket();
					OnWriteMessage("Received TCP-connection from " + s.RemoteEndPoint.ToString());
					// create an NntpProcess to handle the communication
					NntpProcess proc = new NntpProcess(new NntpTcpSocket(s), rep, authenticationFactory());
					// and let him run in his own thread
					this.processes.Add(proc);
					// New threads are foreground by default, so the process keeps running until
					// each session thread ends.
					Thread t = new Thread(new ThreadStart(proc.Start));
					t.Name = s.RemoteEndPoint.ToString();
					t.Start();
				}
			}
		}

		// a collection of the NntpProcess-es
		private ArrayList processes = new ArrayList();


		// for the secure Ssl-version
		private SecureSocket sslSocket;
		private Thread sslThread;
		// useed to notify other processes that we want to quit (stop == true)
		// volatile is a must!
		private volatile bool stop = false;
		// event to let the listener know that a client has connected.
		private ManualResetEvent sslSocketBlock = new ManualResetEvent(false);

		/// <summary>
		/// Will start the listener which listens for NNTPS over SSL-encrypted
		/// sockets (that is, secure mode)
		/// </summary>
		/// <param name="localaddr">Local address to bind to.</param>
		/// <param name="port">Local port to bind to.</param>
		/// <param name="pfxFile">The PFX file holding the server's certificate.</param>
		/// <param name="pfxPassword">The password of the PFX file.</param>
		public void StartSslListener(IPAddress localaddr, int port, string pfxFile, string pfxPassword)
		{
			// Use the default cert:
			CertificateStore certStore = CertificateStore.CreateFromPfxFile(pfxFile,pfxPassword);
			Certificate defaultCert = certStore.FindCertificateByUsage(new string[] { "1.3.6.1.5.5.7.3.1" } );


			// fire it up, client authentication currently not used.
			SecurityOptions options = new SecurityOptions(SecureProtocol.Tls1, defaultCert, ConnectionEnd.Server);
			// InterNetwork limits this listener to IPv4, so localaddr must be an IPv4 address.
			this.sslSocket = new SecureSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, options);

			// bind to the local port
			sslSocket.Bind(new IPEndPoint(localaddr, port));
			// start to notify listeners
			OnWriteMessage("Starting SSL-listener on port " + port);
			// to not block GUI
			this.sslThread = new Thread(new ThreadStart(startSsl));
			this.sslThread.Name = "Thread for listening for NNTP over SSL/TLS";
			this.sslThread.Start();
		}
		// the SslThread run method
		public void startSsl()
		{
			// start listening to the computer
			sslSocket.Listen(10);

			// Only one accept is pending at a time. The next BeginAccept waits until the callback
			// has built the NntpProcess and set the event, so a slow client holds back the ones
			// behind it.
			IAsyncResult result = null;
			// a flag to notice that we want to stop
			while(!stop)
			{
				// steady now, wait for the next client.
				sslSocketBlock.Reset();
				// Start listening for connections.
				result = sslSocket.BeginAccept(new AsyncCallback(sslConnectCallBack), sslSocket);
				// Wait until a connection is made and processed before 
				// continuing.
				sslSocketBlock.WaitOne();
			}
			result.AsyncWaitHandle.Close();
		}
		// this one is started under new threads every time a client connects to
		// the SSL-port. It will hand the socket over to a new NntpProcess.
		private void sslConnectCallBack(IAsyncResult ar)
		{
			// closing the socket on Stop completes the pending accept
			if (stop)
				return;
			// AsyncState is the listening socket that was passed to BeginAccept.
			SecureSocket s = (SecureSocket) ((SecureSocket) ar.AsyncState).EndAccept(ar);
			OnWriteMessage("Received SSL-connection from " + s.RemoteEndPoint.ToString());
			// create an NntpProcess to handle the communication
			NntpProcess proc;
			// Any failure while creating the process drops only this client. The event must still
			// be set, otherwise startSsl would wait forever and accept nobody else.
			try
			{
				proc = new NntpProcess(new NntpSslSocket(s), rep, authenticationFactory());
			}
			catch (Exception)
			{
				// the client failed the handshake: drop it and wait for the next one
				s.Close();
				sslSocketBlock.Set();
				return;
			}
			this.processes.Add(proc);
			// start that thread
			Thread t = new Thread(new ThreadStart(proc.Start));
			t.Name = s.RemoteEndPoint.ToString();
			t.Start();
			// let the listener know that we are done with the client
			sslSocketBlock.Set();
		}
		/// <summary>
		/// Stops the listener(s) and all child threads.
		/// </summary>
		public void Stop()
		{
			// let other threads know that we want to stop.
			stop = true;
			// wait small while for other threads to detect the new state
			Thread.Sleep(200);
			// The 200 ms sleep is longer than the 100 ms TCP polling interval, so the TCP loop has
			// already seen stop. A null thread means that listener was never started.
			if (this.tcpThread != null)
			{
				OnWriteMessage("Stopping TcpListener");
				// oh for beautiflu Stop(), why?
				tcpListener.Stop();
			}
			
			// Set releases the WaitOne in startSsl so the loop can see stop. Closing the socket
			// completes the pending accept, and its callback returns early because stop is true.
			if (this.sslThread != null)
			{
				OnWriteMessage("Stopping SslListener");
				// but this is so counter intuitive...
				sslSocketBlock.Set();
				// and where is Disconnect()?? ;-/
				this.sslSocket.Close();
			}

			// Sessions are stopped last, once both listeners have been told to stop.
			OnWriteMessage("Closing Sessions");
			// loop the collection of nntpprocesses and s-t-o-p them
			foreach(NntpProcess proc in processes)
				proc.Stop();
		}
	}
}
