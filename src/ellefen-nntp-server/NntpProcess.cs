/*
 * Runs one NNTP client session over a socket. Start sends the greeting and then reads lines until
 * the client quits or disconnects, or Stop is called, passing each line to a command handler. The
 * handlers share the selected group and the current article number, so GROUP has to come before
 * XOVER, the article commands and NEXT. Replies go through a writer that echoes to the console,
 * while article bodies go through a second UTF-8 writer on the same stream. The authenticator
 * decides read and post permission, and groups and articles come from the repository.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace Oblatra.Nntp
{
	public class NntpProcess 
	{

		NntpSocket socket;
		Stream stream;
		StreamDebugWriter writer;
		StreamReader reader;
		Repository rep;
		/// <summary>
		/// Set by a successful GROUP and null until then; XOVER, the article commands and NEXT
		/// reply 412 while it is null.
		/// </summary>
		Group selectedGroup;
		/// <summary>
		/// Checked after each command to end the loop in Start; set by QUIT, Stop, end of input or
		/// an IOException.
		/// </summary>
		bool stop=false;
		/// <summary>
		/// Current article number. GROUP sets it to the group's first ID, and a numeric article
		/// command or NEXT moves it; NEXT treats 0 as no current article and replies 420.
		/// </summary>
		int selectedMessageIndex=0;
		NntpAuthenticator authenticator;

		public event NntpWriteMessageEventHandler WriteMessage;

		/// <summary>
		/// Does nothing when no handler is attached, so callers need not check first.
		/// </summary>
		public void OnWriteMessage(string message) {
			if (WriteMessage!=null) WriteMessage(message);
		}

		/// <summary>
		/// A null repository or authenticator throws ArgumentException to the caller; the reader
		/// and both writers share the stream taken from the socket.
		/// </summary>
		public NntpProcess(NntpSocket socket, Repository rep, NntpAuthenticator authenticator)
		{
			verifyNotNullParameter(rep,"rep");
			verifyNotNullParameter(authenticator,"authenticator");
			this.rep=rep;
			this.authenticator=authenticator;
			this.socket=socket;
			stream=socket.GetStream();
			writer = new StreamDebugWriter(stream);
			// Each reply is flushed at once, so the client never waits on buffered text, and
			// output stays in order with the body writer.
			writer.AutoFlush=true;
			reader = new StreamReader(stream,new UTF8Encoding(false));
		} 

		public void Stop() {
			stop=true;
			socket.Close();
		}

		/// <summary>
		/// Blocks until the session ends. The loop is do-while, so one read is still tried after a
		/// failed greeting; a null or failed read then ends it.
		/// </summary>
		public void Start() {
			try {
				writer.WriteLine("200 oblatra news server ready - posting allowed");
			}
			catch(IOException) {
				// the client is gone already
				stop=true;
			}
			do {
				string command;
				try {
					command=reader.ReadLine();
				} 
				catch(IOException) {
					command=null;
				}
				// ReadLine gives null once the client has closed its side.
				if (command==null) stop=true;
				else processCommand(command);
			} while (!stop);
			// Reached however the loop ended, whether by QUIT, Stop or disconnect.
			stream.Close();
			socket.Close();
		}

		/// <summary>
		/// The first word becomes the command name, case-insensitive, and the rest, or an empty
		/// string, goes to the handler. For example "GROUP alt.test" gives "group" and "alt.test".
		/// </summary>
		void processCommand(string input) {
			verifyNotNullParameter(input,"input");
			// Trailing blanks are removed so "LIST " counts as LIST with no argument.
			input = input.TrimEnd();
			Console.WriteLine("--> "+input);
			string[] cmd = input.Split(new char[]{' '},2);
			string name = cmd[0].ToLower();
			string param = cmd.Length==2?cmd[1]:"";
			
			try {
				// stop is set before replying, so the session ends after QUIT even if the goodbye
				// write fails.
				if (name=="quit") {
					stop=true;
					cmdQuit(param);
				}
				else if (name=="list") 
					cmdList(param);
				else if (name=="post") 
					cmdPost(param);
				else if (name=="mode") 
					cmdMode(param);
				else if (name=="group") 
					cmdGroup(param);
				else if (name=="xover") 
					cmdXover(param);
				else if (name=="xhdr") 
					cmdXhdr(param);
				else if (name=="stat") 
					cmdArticle(param,false,false);
				else if (name=="body") 
					cmdArticle(param,false,true);
				else if (name=="head") 
					cmdArticle(param,true,false);
				else if (name=="article") 
					cmdArticle(param,true,true);
				else if (name=="authinfo") 
					cmdAuthinfo(param);
				else if (name=="date") 
					cmdDate(param);
				else if (name=="next") 
					cmdNext(param);
				else if (name=="newgroups") 
					cmdNewgroups(param);
				else 
					notImplemented();
			}
			catch (IOException) {
				// the connection is gone
				stop=true;
			}
			catch (Exception) {
				// Any other failure, such as the ArgumentException from an empty GROUP or a bad
				// XHDR range, gets a generic 500 and the session goes on.
				writer.WriteLine("500 unknown internal error");
			}
		
		}

		/// <summary>
		/// Replies 111 with the server's local time in yyyyMMddHHmmss form; any argument is a
		/// syntax error.
		/// </summary>
		void cmdDate(string parameter) {
			if (parameter.Length>0) writer.WriteLine("501 command syntax error");
			else writer.WriteLine("111 "+DateTime.Now.ToString("yyyyMMddHHmmss"));
		}

		/// <summary>
		/// MODE READER answers 200 or 201 depending on whether the repository allows posting; any
		/// other mode gets 500.
		/// </summary>
		void cmdMode(string parameter) {
			if (parameter==null || parameter.Length==0) writer.WriteLine("501 command syntax error");
			else if (parameter.ToLower()=="reader") 
				if (rep.CanPost) writer.WriteLine("200 oblatra news server ready - posting allowed");
				else writer.WriteLine("201 oblatra news server ready - posting not allowed");
			else writer.WriteLine("500 command not recognized");
		}

		/// <summary>
		/// Writes name, last ID, first ID and y or n for posting, one group per line and ended by a
		/// lone dot; groups the authenticator cannot read are left out. Example: "alt.test 42 1 y".
		/// </summary>
		void cmdList(string parameter) {
			if (parameter.Length>0) writer.WriteLine("501 command syntax error");
			else {
				writer.WriteLine("215 list of groups follows");
				foreach (Group group in rep.Groups) {
					if (authenticator.CanRead(group.Name)) writer.WriteLine("{0} {1} {2} {3}", group.Name, group.LastID, group.FirstID, group.CanPost?"y":"n");
				}
				writer.WriteLine(".");
			}
		}

		/// <summary>
		/// An empty name throws, which processCommand turns into 500. Permission is checked before
		/// the lookup, so a denied name gets 502 whether it exists or not.
		/// </summary>
		void cmdGroup(string parameters) {
			if (parameters==null || parameters.Length==0) throw new ArgumentException("parameter must not be null och empty","parameters");
			if (!authenticator.CanRead(parameters)) writer.WriteLine("502 access restriction or permission denied");
			else {
				Group group = rep.GetGroup(parameters);
				if (group==null) writer.WriteLine("411 no such news group");
				else {
					writer.WriteLine("211 {0} {1} {2} {3} group selected", group.Count, group.FirstID, group.LastID, group.Name);
					selectedGroup=group;
					// Selecting a group resets the current article to its first ID.
					selectedMessageIndex=group.FirstID;
				}
			}
		}
	
		void notImplemented() {
			writer.WriteLine("500 not implemented");
		}
		void cmdQuit(string parameter) {
			writer.WriteLine("215 good bye");
		}

		/// <summary>
		/// Needs "first-last". A single number or a non-numeric part fails parsing and gets 501.
		/// Every message is scanned and those with IDs in the inclusive range are written, so "3-5"
		/// yields IDs 3, 4 and 5.
		/// </summary>
		void cmdXover(string parameter) {
			if (parameter==null || parameter.Length==0) throw new ArgumentException("parameter must not be null och empty","parameter");
			if (selectedGroup==null) writer.WriteLine("412 No news group current selected");
			else {
				int firstIndex=0;
				int lastIndex=0;
				string[] range;
				try {
					range = parameter.Split(new char[]{'-'});
					firstIndex = Convert.ToInt32(range[0]);
					lastIndex = Convert.ToInt32(range[1]);
				}
				catch (Exception) {
					writer.WriteLine("501 command syntax error");
					return;
				}
				// Written only after the range parsed, so a 501 never follows a 224.
				writer.WriteLine("224 Overview information follows");
				foreach (Message message in selectedGroup.Messages) {
					if (message.ID>=firstIndex && message.ID<=lastIndex) {
						EncodingUtil util = new EncodingUtil(message);
						writer.Write(message.ID+"\t");

						writer.Write(util["subject"]);
						// Fields are number, subject, from, date, message-id and references, then
						// two empty fields.
						writer.WriteLine("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}", util["from"], util["date"], message.MessageID, util["references"],"","");
					}

				}
				writer.WriteLine(".");
			}
		}

		/// <summary>
		/// Serves STAT, HEAD, BODY and ARTICLE, with the two flags choosing the status code and
		/// what follows. The argument may be empty for the current article, a &lt;message-id&gt;,
		/// or an article number.
		/// </summary>
		void cmdArticle(string parameter, bool sendHeader, bool sendBody) {
			if (parameter==null) throw new ArgumentException("parameter can not be null","parameter");
			if (selectedGroup==null) writer.WriteLine("412 No news group current selected");
			else {
				Message message = null;
				parameter=parameter.Trim();
				if (parameter.Length==0) {
					// current message
					message = selectedGroup.GetArticle(selectedMessageIndex);
				}
				else if (parameter[0]=='<' && parameter[parameter.Length-1]=='>') {
					// message-id
					foreach (Message msg in selectedGroup.Messages) {
						// Every message is checked, so if several share an ID the last one wins;
						// this lookup leaves the current article number unchanged.
						if (msg.MessageID==parameter) message=msg;
					}
					if (message==null) {
						writer.WriteLine("430 no such article found");
						return;
					}
				}
				else {
					// number
					try {
						// The number becomes current even if no article has it. A value too large
						// for int throws OverflowException, which is not caught here and ends as
						// 500.
						selectedMessageIndex=Convert.ToInt32(parameter);
					} 
					catch(System.FormatException) {
						writer.WriteLine("501 command syntax error");
						return;
					}
					message = selectedGroup.GetArticle(selectedMessageIndex);
				}
				if (message==null) {
					writer.WriteLine("423 no such article number in this group");
					return;
				}
				string messageId = message.MessageID;
				// A placeholder keeps the ID field present in the status line when the message has
				// none.
				if (messageId==null || messageId.Length==0) messageId="<0>";

				// if command = article:
				if (sendHeader && sendBody) writer.WriteLine("220 {0} {1} article retrieved - head and body follow", message.ID, messageId);

				// head command
				if (sendHeader && !sendBody) writer.WriteLine("221 {0} {1} article retrieved - head follows", message.ID, messageId);

				//body command
				if (!sendHeader && sendBody) writer.WriteLine("222 {0} {1} article retrieved - body follow", message.ID, messageId);

				// stat command
				if (!sendHeader && !sendBody) writer.WriteLine("223 {0} {1} article retrieved - request text separately", message.ID, messageId);

				// The blank line separates the header block from the body.
				if (sendHeader) {
					writeHead(message);
					writer.WriteLine();
				}			
				if (sendBody) writeBody(message);
				// STAT sends no text, so it gets no dot terminator.
				if (sendBody || sendHeader) writer.WriteLine("\r\n.");
			}
		}

		/// <summary>
		/// Writes five headers: four taken from the message through EncodingUtil, and Newsgroups
		/// taken from the selected group rather than from the message.
		/// </summary>
		void writeHead(Message message) {
			EncodingUtil util = new EncodingUtil(message);
			writer.WriteLine("From: "+util["from"]);
			writer.WriteLine("Subject: "+util["subject"]);
			writer.WriteLine("Date: "+util["date"]);
			writer.WriteLine("Newsgroups: "+selectedGroup.Name);
			writer.WriteLine("Content-Type: "+util["content-type"]);
		}

		/// <summary>
		/// A separate UTF-8 writer with CRLF line ends sends the body, so the body is not echoed to
		/// the console. A line starting with a single dot gets one more dot, so "." becomes ".."
		/// and ".x" becomes "..x", while a line already starting ".." is left as it is.
		/// </summary>
		void writeBody(Message message) {
			StreamWriter w = new StreamWriter(stream,new UTF8Encoding(false));
			w.AutoFlush = true;
			w.NewLine = "\r\n";
			StringReader sr = new StringReader(message.Body);

			while (sr.Peek()!=-1) {
				string line = sr.ReadLine();
				if (line.StartsWith(".")) 
					if (line.Length==1 || line[1]!='.') w.Write(".");
				w.WriteLine(line);
			}
		}

		/// <summary>
		/// Expects "header first-last", for example "subject 1-3", and prints "ID value" for each
		/// message in range. A missing range or a non-numeric bound throws and ends as 500.
		/// </summary>
		void cmdXhdr(string parameter) {
			if (parameter.Length==0) 
				writer.WriteLine("501 command syntax error");
			else {
				string[] split;
				split = parameter.Split(new char[]{' '},2);
				string header = split[0];
				string range = split[1];
				split = range.Split(new char[]{'-'},2);
				int firstId = Convert.ToInt32(split[0]);
				int lastId = Convert.ToInt32(split[1]);
				writer.WriteLine("221 Header follows");
				foreach (Message message in selectedGroup.Messages) {
					EncodingUtil util = new EncodingUtil(message);
					if (message.ID>=firstId && message.ID<=lastId) {
						writer.WriteLine("{0} {1}",message.ID,util[header]);
					}
				}
				writer.WriteLine(".");
			}
		}

		/// <summary>
		/// After 340, reads lines up to a lone dot and keeps each one with the platform newline.
		/// The group is the first name in a Newsgroups line, and a later such line replaces it; for
		/// example "Newsgroups: alt.a, alt.b" picks alt.a. Checks run in order: unknown group 441,
		/// permission 502, posting disabled 440, otherwise post.
		/// </summary>
		void cmdPost(string parameter) {
			if (parameter.Length>0) 
				writer.WriteLine("501 command syntax error");
			else {
				writer.WriteLine("340 send article to be posted. End with <CR-LF>.<CR-LF>");
				StringBuilder sb = new StringBuilder();
				string line;
				Group group = null;


				while ((line=reader.ReadLine())!=".") {
					string[] split=line.Split(':');
					if (split[0].ToLower()=="newsgroups")
						group=rep.GetGroup(split[1].Split(',')[0].Trim());
					sb.Append(line).Append(Environment.NewLine);
				}

				if (group==null) {
					writer.WriteLine("441 posting failed");
				}
				else if (!authenticator.CanPost(group.Name)) {
					writer.WriteLine("502 access restriction or permission denied");		
				}
				else if (!rep.CanPost || !group.CanPost) { 
					writer.WriteLine("440 posting not allowed");
				}
				else {
					group.Post(sb.ToString());
					writer.WriteLine("240 article posted ok");
				}
			}
		}

		/// <summary>
		/// Accepts only AUTHINFO USER first, then reads the next line itself, bypassing
		/// processCommand, and requires exactly three words "AUTHINFO PASS secret". A password
		/// containing spaces splits into more words and gets 452.
		/// </summary>
		void cmdAuthinfo(string parameter) {
			string user=null;
			string pass=null;
			verifyNotNullParameter(parameter,"parameter");
			string[] split = parameter.Split(new char[]{' '});
			if (split.Length!=2) {
				writer.WriteLine("501 Command not supported");
				return;
			}
				
			if (split[0].ToLower()=="user") {
				// First AUTHINFO
				user=split[1];
				writer.WriteLine("381 More authentication information required");
			}
			else {
				writer.WriteLine("501 Command not supported");
				return;
			}
			
			string command = reader.ReadLine();
			// Returns without a reply; the next read in Start sees the closed input as well.
			if (command==null) return;
			// The password line is masked before it reaches the console.
			Console.WriteLine("\""+(command.ToLower().StartsWith("authinfo pass")?"authinfo pass ****":command)+"\"");
			split = command.Split(new char[]{' '});

			if (split.Length!=3) writer.WriteLine("452 Authorization rejected (!3)");
			else if (split[0].ToLower()!="authinfo" || split[1].ToLower()!="pass") writer.WriteLine("452 Authorization rejected (not split0+1)");
			else {
				pass=split[2];
				if (authenticator.Authenticate(user,pass)) writer.WriteLine("250 Authorization accepted");
				else writer.WriteLine("482 Authentication rejected");
			}
		}

		/// <summary>
		/// Searches from the current number plus one up to LastID for the first article that
		/// exists, skipping gaps. Example: current 3, article 4 missing and 5 present gives 223 for
		/// 5, and 5 becomes current. Past LastID it replies 421 and the current number stays.
		/// </summary>
		void cmdNext(string parameter) {
			verifyNotNullParameter(parameter,"parameter");
			if (selectedGroup==null) 
				writer.WriteLine("412 no newsgroup selected");
			else if (selectedMessageIndex==0)
				writer.WriteLine("420 no current article has been selected");
			else {
				int nextId;
				for (nextId=selectedMessageIndex+1;nextId<=selectedGroup.LastID;nextId++) {
					if (selectedGroup.GetArticle(nextId)!=null) break;
				}
				if (nextId>selectedGroup.LastID) 
					writer.WriteLine("421 no next article in this group");
				else {
					Message message=selectedGroup.GetArticle(nextId);
					writer.WriteLine("223 {0} {1} article retrieved - request text separately", nextId, message.MessageID);
					selectedMessageIndex=nextId;
				}					
			}
		}

		/// <summary>
		/// Takes date and time as yyMMdd HHmmss, an optional GMT, and an optional fourth word
		/// matched as a name prefix. Readable groups created strictly after that moment are listed
		/// in LIST format.
		/// </summary>
		void cmdNewgroups(string parameter) {
			verifyNotNullParameter(parameter,"parameter");
			string[] split = parameter.Split(new char[]{' '});
			// Accepts two to four words, such as date, time, GMT and prefix.
			if (split.Length<2 || split.Length>4) 
				writer.WriteLine("501 command syntax error");
			else {
				DateTime date;
				try {
					date = DateTime.ParseExact(split[0]+" "+split[1],"yyMMdd HHmmss",null);
				}
				catch (System.FormatException) {
					writer.WriteLine("501 command syntax error");
					return;
				}
				if (split.Length>=3) {
					// Any third word other than GMT is a syntax error.
					if (split[2]=="GMT") {
						date+=date.ToUniversalTime()-date; // naive, does not compensate of current timezone
					}
					else {
						writer.WriteLine("501 command syntax error");
						return;
					}
				}
				writer.WriteLine("231 list of new newsgroups follows");
				foreach (Group group in rep.Groups) {
					if (group.CreatedDate>date)
						if (split.Length<4 || group.Name.StartsWith(split[3]))
							if (authenticator.CanRead(group.Name))
								writer.WriteLine("{0} {1} {2} {3}", group.Name, group.LastID, group.FirstID, group.CanPost?"y":"n");
				}
				writer.WriteLine(".");
			}
		}

		/// <summary>
		/// Inside a command the ArgumentException becomes a 500 reply; from the constructor it
		/// reaches the caller.
		/// </summary>
		void verifyNotNullParameter(object parameter, string parameterName) {
			if (parameter==null) throw new ArgumentException("parameter must not be null",parameterName);
		}
	}
}
