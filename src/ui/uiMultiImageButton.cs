using UnityEngine.UI;

namespace ui
{
	/// <summary>
	/// Button base of the troop and unit entries. The entries override the Start, OnDestroy,
	/// OnPointerDown and OnPointerUp it takes from Button to subscribe, unsubscribe and repeat
	/// while held.
	/// </summary>
	public class uiMultiImageButton : Button
	{
	}
}
