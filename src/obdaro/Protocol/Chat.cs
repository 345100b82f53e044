using System.Collections.Generic;

namespace obdaro.Protocol
{
	/// <summary>
	/// A conversation the server relayed; EndedFor lists the participants who closed it.
	/// </summary>
	public class Chat
	{
		public List<string> Participants { get; set; } = new List<string>();

		public List<string> EndedFor { get; set; } = new List<string>();

		public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
	}
}
