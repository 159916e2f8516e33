/*
 * Spawns an effect with a random yaw and zero scale, then grows it to full size after a delay.
 * Update runs a state machine: a fixed 1 second delay, a random 0–2 second wait, a 0.2 second
 * scale-up, and then End. The geographic coordinates are captured on enable. Once the effect
 * reaches End, each map update moves it back to those coordinates so it stays on its map location.
 */
using UnityEngine;

public class AdsCastle : MonoBehaviour
{
	protected enum State
	{
		None,		Wait,		Up,		End
	}

	protected const float GLOBAL_WAIT_TIME = 1f;

	protected const float UP_TIME = 0.2f;

	protected const float TARGET_SCALE = 2f;

	/// <summary>
	/// Steps only forward, None → Wait → Up → End; nothing in Update changes it in End.
	/// </summary>
	protected State _state;

	protected float _state_time;

	protected Vector2 _gps = Vector2.zero;

	public void OnEnable()
	{
		base.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
		base.transform.localScale = Vector3.zero;
		_state = State.None;
		_state_time = 1f;
		// Coordinates are captured and the map callback is subscribed only when the tile set
		// control exists.
		if (OnlineMapsTileSetControl.instance != null)
		{
			_gps = OnlineMapsTileSetControl.instance.GetCoordsByWorldPosition(base.transform.position);
			OnlineMaps.instance.OnMapUpdated += OnMapUpdated;
		}
	}

	public void OnDisable()
	{
		if (OnlineMaps.instance != null)
			OnlineMaps.instance.OnMapUpdated -= OnMapUpdated;
	}

	protected void OnMapUpdated()
	{
		if (_state == State.End)
		{
			base.transform.position = OnlineMapsTileSetControl.instance.GetWorldPosition(_gps);
		}
	}

	public void Update()
	{
		switch (_state)
		{
		case State.None:
		{
			_state_time -= Time.deltaTime;
			if (_state_time <= 0f)
			{
				_state = State.Wait;
				_state_time = Random.Range(0f, 2f);
			}
			break;
		}
		case State.Wait:
		{
			_state_time -= Time.deltaTime;
			if (_state_time <= 0f)
			{
				_state = State.Up;
				_state_time = 0f;
			}
			break;
		}
		case State.Up:
		{
			_state_time += Time.deltaTime;
			if (_state_time >= 0.2f)
			{
				// Clamping makes the last Up frame end exactly at ratio 1, so the final scale is
				// 2.
				_state_time = 0.2f;
				_state = State.End;
			}
			// Linear growth plus a half-sine bump gives an overshoot: at 0.1 s the ratio is 0.5
			// and the scale is (0.5+0.5)·2=2. It peaks near 2.2 around 0.14 s and settles at 2.
			float num = _state_time / 0.2f + Mathf.Sin(_state_time / 0.2f * Mathf.PI) * 0.5f;
			num *= 2f;
			base.transform.localScale = new Vector3(num, num, num);
			break;
		}
		}
	}
}
