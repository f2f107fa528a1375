/*
 * Contract for a message source that sends text, runs through Work and Stop, and raises message
 * and status events.
 */
using System;

namespace Calnorex.Joymsg.Interface {
	public interface IDataSource {
		void SendMessage(object requester, string message);
		void Work();
		void Stop();
		event EventHandler<MessageEventArgs> MessageReceived;
		event EventHandler<FriendStatusChangedEventArgs> FriendStatusChanged;
	}
}
