namespace Calnorex.Joymsg.Interface {
	/// <summary>
	/// Backed by a byte with gaps of ten; casting any other byte yields an unnamed value.
	/// </summary>
	public enum FriendStatus: byte {
		ONLINE = 10,
		OFFLINE = 20,
		AWAY = 30,
		HIDDEN = 40
	}
}
