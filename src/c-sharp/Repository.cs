using System;
using System.Collections;
using System.IO;


namespace Oblatra.Nntp
{
	/// <summary>
	/// Repository is a collection of groups and other kind of management of
	/// messages posted to groups.
	/// </summary>
	public abstract class Repository
	{
		/// <summary>
		/// What groups is present in this repository.
		/// </summary>
		public abstract IEnumerable Groups {get;}

		/// <summary>
		/// Find a certain group in the repository by it's name.
		/// </summary>
		/// <param name="groupName">The name of the wanted group.</param>
		/// <returns>The group or null.</returns>
		public abstract Group GetGroup(string groupName);

		/// <summary>
		/// Indicates whether it's possible to post messages to this repository.
		/// </summary>
		public abstract bool CanPost {get;}
	}

	/// <summary>
	/// A dummy implementation of a Repository used for testing.
	/// </summary>
	public class DummyRepository : Repository
	{
		// the groups
		protected ArrayList groups = new ArrayList();

		/// <summary>
		/// Initialize the repository and add some dummy groups and messages.
		/// </summary>
		public DummyRepository()
		{
			Group g = new DummyGroup("c-sharp", new DateTime(2005, 3, 4));
			groups.Add(g);

			// FirstID and LastID read the first and last entries in insertion order, so messages
			// must be added here in ascending ID order.
			g.Add( new DummyMessage(101, "Sven Testare", "2005-02-11 01:11", "Vadå generics, allt är ju olika!", "Nä helt konstigt lixom\nJag ger upp :-P"));
			g.Add( new DummyMessage(103, "Fru Exempel", "2005-04-21 14:40", "C++ och C# är ju samma sak ju", "Båda använder ju semikolon och måsvingar"));

			g = new DummyGroup("visual basic", new DateTime(2005, 8, 4));
			groups.Add(g);
			
			// The group name contains a space, but Name exposes it with an underscore. GetGroup
			// compares against Name, so lookups must use the underscore form.
			g.Add( new DummyMessage(102, "Olle Provsson", "2005-04-10 22:12", "Option strict ger kompileringsfel", "När jag försöker använda en variabel utan att dim:a den så blir\nVisual Studio arg på mig ifall jag har \"Option strict\" påslaget, va skall jag göra?"));
			g.Add( new DummyMessage(110, "Nils Demo", "2005-04-11 23:33", "VB vs C#", "innehållet är borttaget för att konversationen var dum."));
		}

		#region Repository Members
		public override bool CanPost
		{
			get { return false; }
		}
		public override IEnumerable Groups
		{
			get { return groups; }
		}
		public override Group GetGroup(string groupName)
		{
			// The comparison ignores case because both sides are lower-cased. For example,
			// "C-Sharp" finds "c-sharp".
			foreach(Group g in groups)
				if (g.Name.ToLower() == groupName.ToLower())
					return g;
			return null;
		}
		#endregion
	}

	/// <summary>
	/// Represents a group in a repository. A group represents a forum where messages
	/// can be posted.
	/// </summary>
	public abstract class Group
	{
		// the name of the group
		protected string name;
		
		/// <summary>
		/// Initializes an instance of a group.
		/// </summary>
		/// <param name="name">The name of this group.</param>
		public Group(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// The name of this group.
		/// </summary>
		public abstract string Name{get;}
		/// <summary>
		/// Returns the first ID used in this group or 0 if empty.
		/// </summary>
		public abstract int FirstID{get;}
		/// <summary>
		/// Returns the last ID used in this group or -1 if empty.
		/// </summary>
		public abstract int LastID{get;}
		/// <summary>
		/// Returns the specified message or null if not found.
		/// </summary>
		/// <param name="articleID">The specified (internal) article ID.</param>
		/// <returns>The specified message or null if it doesn't exist.</returns>
		public abstract Message GetArticle(int articleID);
		/// <summary>
		/// Returns an enumerator for all messages in this group.
		/// </summary>
		public abstract IEnumerable Messages{get;}
		/// <summary>
		/// Adds a message to the group.
		/// </summary>
		public abstract void Add(Message message);
		/// <summary>
		/// Returns the count of the messages in this group.
		/// </summary>
		public abstract int Count{get;}
		/// <summary>
		/// Posts a message to this group.
		/// </summary>
		/// <param name="messageText">The text to parse and post.</param>
		public abstract void Post(string messageText);
		/// <summary>
		/// When this group was created.
		/// </summary>
		public abstract DateTime CreatedDate{get;}
		/// <summary>
		/// Indicates whether it's possible to post messages to this repository.
		/// </summary>
		public abstract bool CanPost{get;}
	}

	/// <summary>
	/// A dummy implementation of a Group for testing.
	/// </summary>
	public class DummyGroup : Group
	{
		// message storage
		private ArrayList messages = new ArrayList();
		// when this group was created
		private DateTime createDate;

		/// <summary>
		/// Initialize this group with a name and a creation date.
		/// </summary>
		/// <param name="name">The name of this group.</param>
		/// <param name="createDate">The creation date of this group.</param>
		public DummyGroup(string name, DateTime createDate) : base(name)
		{
			this.createDate = createDate;
		}

		#region Group Members

		public override IEnumerable Messages
		{
			get{return messages;}
		}
		/// <summary>
		/// The name of this group, but with underscores (e.g. visual_basic, instead of visual basic)
		/// </summary>
		public override string Name
		{
			get { return name.Replace(" ", "_"); }
		}
		public override int FirstID
		{
			get
			{ 
				if (messages.Count == 0)
					return 0;
				else
					return ((Message) messages[0]).ID;
			}
		}
		public override int LastID
		{
			get
			{
				// An empty group gives FirstID 0 and LastID -1, so LastID < FirstID means empty.
				if (messages.Count == 0)
					return -1;
				else
					return ((Message) messages[messages.Count -1]).ID;
			}
		}
		public override Message GetArticle(int articleID)
		{	
			// search arraylist for article
			foreach(Message m in messages)
				if (m.ID == articleID)
					return m;
			// not found
			return null;
		}
		public override void Add(Message message)
		{
			messages.Add(message);
		}
		public override int Count
		{
			get{ return messages.Count;}
		}
		public override void Post(string messageText)
		{
			throw new NotImplementedException();
		}
		public override bool CanPost
		{
			get { return false; }
		}
		public override DateTime CreatedDate
		{
			get{ return createDate; }
		}

		#endregion
	}

	/// <summary>
	/// Represents a message in a group.
	/// </summary>
	public abstract class Message
	{
		// the id of the message
		protected int id;
		// the time when the message was posted
		protected DateTime postedTime;
		// hold any header-processes by indexer-property this[name]
		private Hashtable header = new Hashtable();

		/// <summary>
		/// The handling of header data. Reserved keywords are id and postedTime.
		/// </summary>
		public string this[string name]
		{
			get
			{
				// Keys are lower-cased, so "Subject" and "subject" address the same entry. A
				// missing key yields "" rather than null.
				name = name.ToLower();
				switch(name)
				{
					case "id": 
						return id.ToString();
					case "postedtime":
						// Formatted with the current culture.
						return postedTime.ToString();
					default:
						if (!header.ContainsKey(name))
							return "";
						else
							return header[name].ToString();
				}
			}
			set
			{
				name = name.ToLower();

				switch(name)
				{
					case "id": 
						// The reserved names are parsed rather than stored. Non-numeric text
						// throws FormatException, and a null string gives 0.
						id = Convert.ToInt32(value);
						break;
					case "postedtime":
						postedTime = Convert.ToDateTime(value);
						break;
					default:
						header[name] = value;
						break;
				}
			}
		}

		#region Message Members
		/// <summary>
		/// Subject of this message.
		/// </summary>
		public string Subject
		{
			get { return this["subject"]; }
			set { this["subject"] = value; }
		}
		/// <summary>
		/// Returns Or sets the body of the message.
		/// </summary>
		public virtual string Body
		{
			// The body is kept as the header entry "body". A header line named Body therefore
			// fills it too.
			get { return this["body"]; }
			set { this["body"] = value; }
		}
		/// <summary>
		/// ID of the message.
		/// </summary>
		public int ID
		{
			get { return id; }
		}
		/// <summary>
		/// From of the message.
		/// </summary>
		public string From
		{
			get { return this["from"]; }
			set { this["from"] = value; }
		}
		/// <summary>
		/// The Message-ID.
		/// </summary>
		public abstract string MessageID
		{
			get;
		}
		/// <summary>
		/// The time when the message was posted.
		/// </summary>
		public DateTime PostedTime
		{
			get { return postedTime; }
		}
		#endregion
	}

	/// <summary>
	/// A dummy implementation of a Message for testing.
	/// </summary>
	public class DummyMessage : Message
	{
		public DummyMessage(int id, string author, string postedTime, string subject, string body)
		{
			this.id = id;
			this.Subject= subject;
			this.Body = body;
			this.From = author;
			// Parsed with the current culture's rules.
			this.postedTime = DateTime.Parse(postedTime);
		}
		public override string MessageID
		{
			get { return "<" + this.id + "@dummy.example>"; }
		}
	}

	/// <summary>
	/// A repository backed by text files on disk.
	/// </summary>
	public class FlatfileRepository : Repository
	{
		// root directory of where to look for groups
		protected string baseDir;
		// load all groups into this hashtable
		protected Hashtable groups = new Hashtable();
		
		/// <summary>
		/// Each subdirectory becomes a group keyed by its lower-cased name. Two directories
		/// differing only in case make Hashtable.Add throw.
		/// </summary>
		public FlatfileRepository(string baseDirectory)
		{
			baseDir = baseDirectory;
			// iterate through all subdirectories (= groups in repository)
			foreach(string dir in Directory.GetDirectories(baseDir))
			{
				// get the name of the directory
				string groupName = Path.GetFileName(dir);
				// create and register an group with the name
				groups.Add(groupName.ToLower(), new FlatfileGroup(groupName, baseDir));
			}
		}

		#region Repository Members
		public override IEnumerable Groups
		{
			// Hashtable values come out in no defined order.
			get{ return groups.Values; }
		}
		public override Group GetGroup(string groupName)
		{
			// An unknown name returns null.
			return (Group) groups[groupName.ToLower()];
		}
		public override bool CanPost
		{
			get { return true; }
		}
		#endregion
	}

	/// <summary>
	/// Represents a group consisting on disk.
	/// </summary>
	public class FlatfileGroup : Group
	{
		private string dir;
		// when this group was created
		private DateTime createDate;
		// load all messages by their IDs into this sortedlist
		private SortedList messages = new SortedList();

		/// <summary>
		/// Initializes an new instance of the FlatfileGroup class.
		/// </summary>
		/// <param name="name">The name of this group.</param>
		/// <param name="baseDir">The directory holding the directory of this group.</param>
		public FlatfileGroup(string name, string baseDir) : base(name)
		{
			this.dir = Path.Combine(baseDir, name);
			this.createDate = Directory.GetCreationTime(this.dir);

			// populate this group with it's messages
			int id;
			// Every *.msg file name must parse as an integer, or Convert.ToInt32 throws and the
			// whole repository fails to load. "7.msg" and "007.msg" both parse to 7, so
			// SortedList.Add throws on the second.
			foreach(string filename in Directory.GetFiles(this.dir, "*.msg"))
			{
				// use filename without extension as message id
				id = Convert.ToInt32(Path.GetFileNameWithoutExtension(filename));
				messages.Add(id, new FlatfileMessage(id, filename));
			}
		}

		#region Group Members
		/// <summary>
		/// The SortedList is keyed by int ID, so the order is numeric, not file order. With 3.msg
		/// and 10.msg, FirstID is 3 and LastID is 10.
		/// </summary>
		public override int FirstID
		{
			get
			{ 
				if (messages.Count == 0)
					return 0;
				else
					return ((Message) messages.GetByIndex(0)).ID;
			}
		}
		public override int LastID
		{
			get
			{
				// Unlike DummyGroup, an empty group reports 0 here, so the first Post writes
				// 1.msg.
				if (messages.Count == 0)
					return 0;
				else
					return ((Message) messages.GetByIndex(messages.Count-1)).ID;
			}
		}
		public override Message GetArticle(int articleID)
		{
			// A missing ID returns null.
			return (Message) messages[articleID];
		}
		public override IEnumerable Messages
		{
			get{ return messages.Values; }
		}
		public override string Name
		{
			get { return this.name; }
		}
		/// <summary>
		/// Throws if a message with the same ID is already present.
		/// </summary>
		public override void Add(Message message)
		{
			messages.Add(message.ID, message);
		}
		public override int Count
		{
			get { return messages.Count; }
		}

		// if two posts came in at the same time, they sould not interfer
		private static object postLock = new object();
		/// <summary>
		/// The lock is static, so posts to different groups also wait for one another. Reading
		/// LastID, writing the file and registering the message happen under one lock, so two posts
		/// never take the same ID. With LastID 10, the post becomes 11.msg.
		/// </summary>
		public override void Post(string messageText)
		{
			lock(postLock)
			{
				int id = this.LastID+1;
				// With append false, an existing file of that name is overwritten.
				string path = Path.Combine(dir, id + ".msg");
				// write a file
				using(StreamWriter file = new StreamWriter(path, false))
				{
					file.Write(messageText);
					file.Close();
				}
				messages.Add(id, new FlatfileMessage(id, path));
			}
		}
		public override bool CanPost
		{
			get { return true; }
		}
		public override DateTime CreatedDate
		{
			get
			{ 
				return this.createDate;
			}
		}
		#endregion
	}

	/// <summary>
	/// Represents a message in a flatfile.
	/// </summary>
	public class FlatfileMessage : Message
	{
		protected string filename;
		
		public FlatfileMessage(int id, string filename)
		{
			this.filename = filename;
			this.id = id;
			
			// The header is read at construction, so a missing or unreadable file fails here.
			loadHead();
		}

		#region Message Members
		public override string MessageID
		{
			get { return "<" + id + "@flatfile.example>"; }
		}
		public override string Body
		{
			get
			{
				// After the first load the body is cached in the header table. An empty body is
				// read from disk again on every access.
				string body = this["body"];
				if (body.Length == 0)
				{
					body = loadBody();
					this["body"] = body;
				}
				return body;
			}
		}
		#endregion
		
		// the header is always short and is loaded from the start.
		private void loadHead()
		{
			using(StreamReader file = new StreamReader(filename))
			{
				string line = "";
				// The header ends at the first empty line or at end of file.
				while((line = file.ReadLine()) != null && line != "")
				{
					// SomeHeader:some data, possibly long;;
					string[] vars = line.Split(new char[]{':'}, 2);
					// a line without a colon holds no header
					if (vars.Length < 2)
						continue;
					string data = vars[1];
					// A trailing ';' continues the value on the next line, joined with CRLF and
					// keeping the ';'. "X:a;" followed by "b" becomes "a;\r\nb".
					while (data.EndsWith(";"))
						data = data + "\r\n" + file.ReadLine();
					this[vars[0]] = data;
				}
			}
		}
		// the body is potentially long and should only be loaded when it's
		// actually wanted.
		private string loadBody()
		{
			using(StreamReader file = new StreamReader(filename))
			{
				string line;
				// Skips everything through the first empty line, then returns the rest of the file
				// as the body.
				do
					line = file.ReadLine();
				while(line != null && line.Length > 0);
				return file.ReadToEnd();
			}
		}
	}
}
