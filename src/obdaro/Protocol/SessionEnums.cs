/*
 * Names a session's direction and kind, and which camera it uses.
 */
namespace obdaro.Protocol
{
	public enum SessionDirection
	{
		INCOMING,
		OUTGOING
	}

	public enum SessionType
	{
		VIDEO_CALL,
		FILE
	}

	public enum LocalVideoDevice
	{
		FRONT,
		REAR
	}
}
