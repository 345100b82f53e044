using obdaro.Protocol;

namespace obdaro.xamarin.Messaging
{
	/// <summary>
	/// Raised when a session changes state, such as when its link goes down, with the reason.
	/// </summary>
	public class SessionStateChanged
	{
		public SessionTicket Ticket { get; private set; }

		public string Reason { get; private set; }

		public SessionStateChanged(SessionTicket ticket, string reason)
		{
			this.Ticket = ticket;
			this.Reason = reason;
		}
	}
}
