using System.Collections.Generic;

namespace obdaro.Protocol
{
	/// <summary>
	/// The metadata a subscription receives: the friends with their presence and the active chats.
	/// </summary>
	public class InitialState
	{
		public List<User> Friends { get; set; } = new List<User>();

		public List<Chat> ActiveChats { get; set; } = new List<Chat>();
	}
}
