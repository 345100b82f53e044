namespace obdaro.Protocol
{
	/// <summary>
	/// A user of the signalling server. It is bound to the WebSync connection as the "user" record.
	/// </summary>
	public class User
	{
		private static User mUser;

		public string Username { get; set; }

		public string DisplayName { get; set; }

		public bool IsOnline { get; set; }

		/// <summary>
		/// The user this app signs in as; the app sets it at start.
		/// </summary>
		public static User GetUser()
		{
			return mUser;
		}

		public static void SetUser(User user)
		{
			mUser = user;
		}
	}
}
