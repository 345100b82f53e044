/*
 * Holds one chat message's speaker, recipient, text and timestamp.
 */
namespace obdaro.Protocol
{
	public class ChatMessage
	{
		public string Speaker { get; set; }

		public string Recipient { get; set; }

		public string Text { get; set; }

		public long TimeStamp { get; set; }
	}
}
