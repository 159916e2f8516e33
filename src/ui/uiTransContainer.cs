namespace ui
{
	/// <summary>
	/// A pop-up or panel that moves in and out as a whole, with the plain uiTransBase timing.
	/// </summary>
	public class uiTransContainer : uiTransBase
	{
		public uiTransContainer() {}
	}
}
