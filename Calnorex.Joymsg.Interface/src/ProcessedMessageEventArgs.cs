/*
 * Internal twin of MessageEventArgs with the same requester and message fields. Both are assigned
 * only in the constructor and are read-only to other classes.
 */
using System;

namespace Calnorex.Joymsg.Interface {
	internal class ProcessedMessageEventArgs: EventArgs {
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

		public ProcessedMessageEventArgs(object requester, string message) {
			Requester = requester;
			Message = message;
		}
	}
}
