/*
 * Check status of an own proxy; stored as a byte in the own proxy list file.
 */
namespace BrireNex.Models
{
	public enum OwnProxyStatus : byte
	{
		NOT_CHECKED,
		CHECKING,
		READY,
		OFFLINE,
		BAD
	}
}
