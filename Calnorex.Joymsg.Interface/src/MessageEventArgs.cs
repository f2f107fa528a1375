/*
 * Event data pairing a requester with its message text. Both are set only by the constructor,
 * which assigns its arguments unchecked, so null passes through.
 */
using System;

namespace Calnorex.Joymsg.Interface {
	public class MessageEventArgs: EventArgs {
		private object requester;
		private string message;
		
		public object Requester {
			get => requester;
			private set => requester = value;
		}
		
		public string Message {
			get => message;
			private set => message = value;
		}

		public MessageEventArgs(object requester, string message) {
			Requester = requester;
			Message = message;
		}
	}
}
