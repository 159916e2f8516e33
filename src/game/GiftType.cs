namespace game
{
	/// <summary>
	/// FriendBean.send once the send reset time has run out.
	/// </summary>
	public enum GiftType
	{
		Success
	}
}
