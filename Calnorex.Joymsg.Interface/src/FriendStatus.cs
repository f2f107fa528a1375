/*
 * Friend presence states stored in a single byte, numbered ten apart.
 */
namespace Calnorex.Joymsg.Interface {
	public enum FriendStatus: byte {
		FREE = 10,
		OFFLINE = 20,
		DISTURB = 30,
		LEAVE = 40
	}
}
