using UnityEngine;

namespace ui
{
	/// <summary>
	/// Moves in and out by fading the alpha of the CanvasGroup on its object (added if missing)
	/// from 0 to 1 over _move_time, and back.
	/// </summary>
	public class uiTransFade : uiTransBase
	{
		protected CanvasGroup _canvas_group;
		//===================================================
		public uiTransFade() {}

		protected override void Update()
		{
			base.Update();

			if (_canvas_group == null)
			{
				_canvas_group = GetComponent<CanvasGroup>();
				if (_canvas_group == null)
					_canvas_group = gameObject.AddComponent<CanvasGroup>();
			}

			float rate = (_move_time > 0f) ? (_state_time / _move_time) : 1f;
			switch (_state)
			{
				case MoveState.MoveIn:	_canvas_group.alpha = rate; break;
				case MoveState.In:		_canvas_group.alpha = 1f; break;
				case MoveState.MoveOut:	_canvas_group.alpha = 1f - rate; break;
				case MoveState.Out:		_canvas_group.alpha = 0f; break;
			}
		}
	}
}
