using UnityEngine;

namespace ui
{
	/// <summary>
	/// Base of every screen part that moves in and out. MoveIn shows the object and starts the
	/// move at once; the move ends after _move_time. At its end OnMoveIn / OnMoveOut runs, which
	/// sends OnTransIn / OnTransOut (with this part) upwards, and a part that moved out is hidden.
	/// Subclasses declare their own plain Start, Awake and OnDestroy, so nothing here uses them.
	/// </summary>
	public class uiTransBase : MonoBehaviour
	{
		public enum MoveState
		{
			None,
			In,
			MoveIn,
			Out,
			MoveOut
		}

		//===================================================
		[SerializeField] protected float _move_time = 0.25f;

		protected MoveState _state = MoveState.None;
		protected float _state_time = 0f;
		//===================================================
		public MoveState state { get { return _state; } }
		//===================================================
		public uiTransBase() {}

		/// <summary>
		/// Returns false when the part is already in or moving in.
		/// </summary>
		public virtual bool MoveIn()
		{
			if ((_state == MoveState.In) || (_state == MoveState.MoveIn)) return false;

			_state_time = 0f;
			_state = MoveState.MoveIn;
			gameObject.SetActive(true);

			return true;
		}

		/// <summary>
		/// A part never shown is only marked Out and hidden, with no OnMoveOut call. Returns false
		/// unless a move-out starts.
		/// </summary>
		public virtual bool MoveOut()
		{
			if (_state == MoveState.None) {
				_state_time = 0f;
				_state = MoveState.Out;
				gameObject.SetActive(false);
				return false;
			}
			if ((_state != MoveState.In) && (_state != MoveState.MoveIn)) return false;

			_state_time = 0f;
			_state = MoveState.MoveOut;

			return true;
		}

		public virtual void OnMoveIn()
		{
			SendMessageUpwards("OnTransIn", this, SendMessageOptions.DontRequireReceiver);
		}

		public virtual void OnMoveOut()
		{
			SendMessageUpwards("OnTransOut", this, SendMessageOptions.DontRequireReceiver);
		}

		//===================================================
		protected virtual void Update()
		{
			switch (_state)
			{
				case MoveState.MoveIn:
					_state_time += Time.deltaTime;
					if (_state_time >= _move_time)
					{
						_state_time = _move_time;
						_state = MoveState.In;
						OnMoveIn();
					}
					break;

				case MoveState.MoveOut:
					_state_time += Time.deltaTime;
					if (_state_time >= _move_time)
					{
						_state_time = _move_time;
						_state = MoveState.Out;
						OnMoveOut();
						// A receiver of OnTransOut may have moved it in again.
						if (_state == MoveState.Out)
							gameObject.SetActive(false);
					}
					break;
			}
		}
	}
}
