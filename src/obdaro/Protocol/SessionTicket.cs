/*
 * Holds the description of one call or file session and offers a fluent builder that fills it in.
 * Builder() starts a fresh ticket. Each builder method stores one field and returns the same
 * builder, so the calls chain. Build hands back the ticket.
 */
namespace obdaro.Protocol
{
	/// <summary>
	/// Describes one call or file session between a local and a remote user. It is sent to the
	/// remote user as JSON.
	/// </summary>
	public class SessionTicket
	{
		public string Id { get; set; }

		public SessionDirection Direction { get; set; }

		public SessionType Type { get; set; }

		public string LocalName { get; set; }

		public string RemoteName { get; set; }

		public string FileName { get; set; }

		/// <summary>
		/// The builder never sets this, so a new ticket holds FRONT, the enum's zero value, until
		/// it is assigned directly.
		/// </summary>
		public LocalVideoDevice DefaultLocalVideoDevice { get; set; }

		public int LocalScreenWidth { get; set; }

		public int LocalScreenHeight { get; set; }

		public static SessionTicketBuilder Builder()
		{
			return new SessionTicketBuilder();
		}

		public class SessionTicketBuilder
		{
			/// <summary>
			/// Each builder has one ticket. Build returns this same object, so builder calls made
			/// after Build still change the ticket already handed out.
			/// </summary>
			private readonly SessionTicket mTicket = new SessionTicket();

			public SessionTicketBuilder Id(string id)
			{
				mTicket.Id = id;
				return this;
			}

			public SessionTicketBuilder Dir(SessionDirection direction)
			{
				mTicket.Direction = direction;
				return this;
			}

			public SessionTicketBuilder Type(SessionType type)
			{
				mTicket.Type = type;
				return this;
			}

			public SessionTicketBuilder Local(string localName)
			{
				mTicket.LocalName = localName;
				return this;
			}

			public SessionTicketBuilder Remote(string remoteName)
			{
				mTicket.RemoteName = remoteName;
				return this;
			}

			public SessionTicketBuilder FileName(string fileName)
			{
				mTicket.FileName = fileName;
				return this;
			}

			public SessionTicket Build()
			{
				return mTicket;
			}
		}
	}
}
