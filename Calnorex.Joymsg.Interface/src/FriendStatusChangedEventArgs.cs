/*
 * Event data carrying a requester and its new FriendStatus. Both are assigned only in the
 * constructor, and the private setters keep them read-only to other classes.
 */
using System;

namespace Calnorex.Joymsg.Interface {
	public class FriendStatusChangedEventArgs: EventArgs {
		private object requester;
		private FriendStatus status;

		public object Requester {
			get => requester;
			private set => requester = value;
		}
		
		public FriendStatus Status {
			get => status;
			private set => status = value;
		}

		public FriendStatusChangedEventArgs(object requester, FriendStatus status) {
			Requester = requester;
			Status = status;
		}
	}
}
