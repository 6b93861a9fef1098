namespace Oblatra.Nntp
{
	/// <summary>
	/// Use an instance of this class to authenticate NNTP-users. Implement
	/// support for all methods in this class.
	/// 
	/// One instance of the Authenticator is created pr. NNTP-client.
	/// </summary>
	public abstract class NntpAuthenticator
	{
		/// <summary>
		/// Called by the NNTP-listener to determine wheter the user is allowed
		/// to post news messages to a group. This gets called before IsAuthenthicated. If false,
		/// IsAuthenthicated is not called.
		/// </summary>
		/// <param name="groupName">The name of the group to check.</param>
		/// <returns>True if the user is allowed to post, false otherwise.</returns>
		public abstract bool CanPost(string groupName);
		/// <summary>
		/// Called by the NNTP-listener to determine wheter the user is allowed
		/// to read news from a certain group. This gets called before IsAuthenticated.
		/// If false, IsAuthenticated is not called.
		/// </summary>
		/// <param name="groupName">The name of the group to check.</param>
		/// <returns>True if the user is allowed to read, false otherwise.</returns>
		public abstract bool CanRead(string groupName);
		/// <summary>
		/// This method checks to see if the username and password matches.
		/// If they don't, the user isn't authenticated to post messages and, in some cases,
		/// read messages.
		/// </summary>
		/// <param name="username">The username to authenticate.</param>
		/// <param name="password">The password to authenticate.</param>
		/// <returns>True if the username and password are OK.</returns>
		public abstract bool Authenticate(string username, string password);
		/// <summary>
		/// Called by the NNTP-listener to determine wheter the user is authenticated
		/// or not. If not, the listener may deny access to some features or to all
		/// features.
		/// </summary>
		/// <returns>True if the user is authenticated, false otherwise.</returns>
		public abstract bool IsAuthenticated
		{
			get;
		}
	}

	/// <summary>
	/// NNTP-authenticator that does not authenticate.
	/// </summary>
	public class NoNntpAuthenticator : NntpAuthenticator
	{
		// the username and password for this authenticator.
		private string username = "", password = "";

		#region NntpAuthenticator Members

		/// <summary>
		/// Any username and password are accepted and kept. IsAuthenticated only turns true once a
		/// non-empty username has been stored, so an empty username leaves the client
		/// unauthenticated.
		/// </summary>
		public override bool Authenticate(string username, string password)
		{
			this.username = username;
			this.password = password;
			return true;
		}
		/// <summary>
		/// Fits NntpCreateAuthenticatorDelegate. The listener calls it once per accepted
		/// connection, so every client gets its own instance and its own stored username.
		/// </summary>
		public static NntpAuthenticator GetFactory()
		{
			return new NoNntpAuthenticator();
		}
		public override bool CanRead(string groupName)
		{
			return true;
		}
		public override bool CanPost(string groupName)
		{
			return true;
		}
		public override bool IsAuthenticated
		{
			// False until Authenticate has been called with a non-empty username.
			get { return username.Length > 0; }
		}

		#endregion
	}
}
