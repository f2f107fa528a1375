/*
 * Turns either message text or a friend status into a string.
 */
namespace Calnorex.Joymsg.Interface {
	public interface IProcessor {
		string Process(string message);
		string Process(FriendStatus status);
	}
}
