/*
 * Network wait indicator that fades like its base class, but hides at once on MoveOut and spins a
 * loading image every frame.
 */
using UnityEngine;
using UnityEngine.UI;


namespace ui
{
	public class popNetWaiting : uiTransFade
	{
		//===================================================
		[SerializeField] protected RectTransform _rt_loading;
		//===================================================
		public popNetWaiting() {}

		public override bool MoveOut()
		{
			if (_state == MoveState.None) {
				_state_time = 0f;
				_state = MoveState.Out;
				gameObject.SetActive(false);
				return false;
			}
			// From None the popup is only marked Out and hidden. From In or MoveIn it skips any
			// out transition and deactivates at once. Any other state returns false.
			if ((_state != MoveState.In) && (_state != MoveState.MoveIn)) return false;

			_state_time = _move_time;
			_state = MoveState.Out;
			this.OnMoveOut();
			gameObject.SetActive(false);

			return true;
		}

		//===================================================
		protected override void Update()
		{
			base.Update();

			Vector3 euler = _rt_loading.localRotation.eulerAngles;
			// Turns the image 150 degrees per second by lowering its z angle.
			euler.z -= Time.deltaTime * 150f;
			_rt_loading.localRotation = Quaternion.Euler(euler);
		}
	}
}
