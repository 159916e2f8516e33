/*
 * Drives a battle camera that orbits a ground focus point: one-finger drag pans, pinch zooms and a
 * two-finger twist turns it. In each LateUpdate during battle, the gesture methods compare this
 * frame's touch or mouse positions with those saved last frame. They pass the change to OnZoom,
 * OnPitch or OnCrawl, which update _distance, _yaw, _pitch or _ground_pos and then call
 * ArrangeCamera to rebuild the transform. Init must run first to set the focus point and the
 * starting angles.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

namespace ui
{
	public class uiGameCamera : MonoBehaviour
	{
		[SerializeField]protected Collider _collider = null;
		[SerializeField]protected Transform _tr_battle_base = null;
		/// <summary>
		/// X and Y bound _yaw and _zoom_limit bounds _distance; Init starts both at Y.
		/// </summary>
		[SerializeField]protected Vector2 _yaw_limit;
		[SerializeField]protected Vector2 _zoom_limit;
		[SerializeField]protected float _mouse_pitch_weight;
		[SerializeField]protected float _touch_pitch_weight;
		[SerializeField]protected float _wheel_zoom_weight;
		[SerializeField]protected float _touch_zoom_weight;

		protected bool _is_battle = false;
		public bool is_battle
		{
			get{return _is_battle;}
			set{_is_battle = value;}
		}

		protected Camera _camera = null;
		public Camera cam
		{
			get{return _camera;}
		}

		protected float _distance		= 0;
		protected float _yaw			= 0;
		protected float _pitch			= 0;
		protected Vector3 _map_view_position	= Vector3.zero;
		protected Quaternion _map_view_rotation	= Quaternion.identity;
		protected Vector3 _ground_pos			= Vector3.zero;
		/// <summary>
		/// The gesture fields below hold last frame's positions, and zero means none is recorded,
		/// so the next gesture frame only stores a baseline.
		/// </summary>
		protected float _last_gesture_distance	= 0;
		protected Vector2 _last_pitch_position1 = Vector2.zero;
		protected Vector2 _last_pitch_position2 = Vector2.zero;
		protected Vector2 _last_pitch_position = Vector2.zero;
		protected Vector2 _last_gesture_crawl_position = Vector2.zero;
		protected Vector2 _last_crawl_position = Vector2.zero;
		protected Vector2 _last_gesture_center = Vector2.zero;

		protected void Awake()
		{
			if( _camera == null )
			{
				_camera = gameObject.GetComponent<Camera>();
			}
			
			_map_view_position	= transform.localPosition;
			_map_view_rotation	= transform.localRotation;
		}
			
		public void Init( Vector3 ground_pos )
		{
			/// 백업된 지점으로 카메라 위치
			_ground_pos = ground_pos;

			_distance	= _zoom_limit.y;
			_yaw	= _yaw_limit.y;
			// 180 turns the view direction half a turn about the vertical axis.
			_pitch	= 180f;
			ArrangeCamera();
		}

		protected bool CheckCameraRange( Vector3 ground_pos, float yaw, float pitch, float distance )
		{
			Vector3 pos = ground_pos;
			Vector3 dir = Quaternion.Euler( new Vector3( yaw, pitch, 0 ) ) * new Vector3( 0, 0, -1 );
			pos += dir * distance;
			
			Vector3 field_center = _tr_battle_base.localPosition + game.Field.instance.field_center;

			float camera_range = 162.5f;	/// 전장 사이즈 / 2
			float min_x = field_center.x - camera_range;
			float max_x = field_center.x + camera_range;
			float min_z = field_center.z - camera_range;
			float max_z = field_center.z + camera_range;
				
			if( pos.x < min_x ) return false;
			if( pos.x > max_x ) return false;
			if( pos.z < min_z ) return false;
			if( pos.z > max_z ) return false;

			return true;
		}

		/// <summary>
		/// The camera sits _distance from _ground_pos along -Z rotated by _yaw about X and _pitch
		/// about Y, and looks back at the focus; _yaw sets the elevation and _pitch the heading.
		/// </summary>
		protected void ArrangeCamera()
		{
			Vector3 pos = _ground_pos;
			Vector3 dir = Quaternion.Euler(new Vector3(_yaw, _pitch, 0)) * new Vector3(0, 0, -1);
			pos += dir * _distance;
			transform.localPosition = pos;
			transform.localRotation = Quaternion.LookRotation(-dir);
		}

		public void OnZoom( float zoom )
		{
			_distance -= zoom;
			if( _distance > _zoom_limit.y )	_distance = _zoom_limit.y;
			if( _distance < _zoom_limit.x )	_distance = _zoom_limit.x;

			// With _yaw_limit (30, 60), _zoom_limit (50, 100) and _distance 75, yaw is 30 + 30 *
			// 0.75 = 52.5; at distance 50 it is 45, so it reaches _yaw_limit.x only if
			// _zoom_limit.x is 0.
			float yaw = _yaw_limit.x + (_yaw_limit.y - _yaw_limit.x) * (_distance / _zoom_limit.y);
			_yaw = yaw ;
			ArrangeCamera();
		}

		public void OnCrawl( Vector2 pt_last, Vector2 pt_curr )
		{
			// Both points are projected onto y = 0 and the focus moves by their difference, so the
			// ground point that was under the previous position ends up under the current one and
			// the map follows the finger.
			Ray last_ray	= this.GetComponent<Camera>().ScreenPointToRay(pt_curr);
			Ray curr_ray	= this.GetComponent<Camera>().ScreenPointToRay(pt_last);

			Vector3 last_ground = RaycastGround( last_ray );
			Vector3 curr_ground = RaycastGround( curr_ray );

			Vector3 delta = last_ground - curr_ground;
			_ground_pos.x -= delta.x;
			_ground_pos.z -= delta.z;

			// The focus is clamped to a square around the field centre on X and Z only.
			Vector3 field_center = _tr_battle_base.localPosition + game.Field.instance.field_center;
			
			float camera_range = 136.5f;	/// 전장 사이즈 / 2
			float min_x = field_center.x - camera_range;
			float max_x = field_center.x + camera_range;
			float min_z = field_center.z - camera_range;
			float max_z = field_center.z + camera_range;
			
			if( _ground_pos.x < min_x ) _ground_pos.x = min_x;
			if( _ground_pos.x > max_x ) _ground_pos.x = max_x;
			if( _ground_pos.z < min_z ) _ground_pos.z = min_z;
			if( _ground_pos.z > max_z ) _ground_pos.z = max_z;

			ArrangeCamera();
		}

		public void OnPitch(float delta)
		{
			_pitch += delta;
			ArrangeCamera();
		}

		/// <summary>
		/// Intersects the ray with y = 0: origin y 10 and direction y -0.5 give t = 20.
		/// </summary>
		protected Vector3 RaycastGround( Ray ray )
		{
			float height = -ray.origin.y / ray.direction.y;
			return new Vector3(ray.origin.x + (ray.direction.x * height), 0, ray.origin.z + (ray.direction.z * height));
		}

		/// <summary>
		/// True only in battle with the mouse inside the screen and either no EventSystem hit or
		/// _collider's object as the topmost hit, so drags over UI widgets leave the camera alone.
		/// </summary>
		protected bool HitTest()
		{
			if( _is_battle == false )
				return false;

			Vector2 mousePos = Input.mousePosition;

			// mousePosition 에 음수가 나오면 캠 조정시 문제 생김 뷰포인트 밖이면 드래그 하지 않음
			if(mousePos.x < 0 || mousePos.y < 0) {
				return false;
			}
			if (mousePos.x > Screen.width || mousePos.y > Screen.height) {
				return false;
			}

			PointerEventData pointerData = new PointerEventData(EventSystem.current);
			pointerData.position = mousePos;

			List<RaycastResult> results = new List<RaycastResult>();
			EventSystem.current.RaycastAll(pointerData, results);

			if( results.Count > 0 )
			{
				if( results[0].gameObject != _collider.gameObject )
					return false;
			}
			return true;
		}

		public static int GetTouchCount()
		{
			if( Input.touchSupported )
			{
				return Input.touchCount;
			}
			// Without touch support, holding the left mouse button counts as one touch, so panning
			// works with a mouse.
			return Input.GetMouseButton(0) ? 1 : 0;
		}

		protected void LateUpdate()
		{
			if( _is_battle == false )
				return;

			bool bTestUI = false;

			int count = GetTouchCount();
			// Clearing the saved positions here and below makes the next gesture start from a new
			// baseline instead of jumping from an old one.
			if( count < 1 )
			{
				_last_pitch_position1 = Vector2.zero;
				_last_pitch_position2 = Vector2.zero;
				_last_gesture_crawl_position = Vector2.zero;
				_last_gesture_distance = 0;
				return;
			}

			bTestUI = HitTest();
			if( bTestUI )
			{
				// Zoom and pitch both act on the same two-touch frame; pan acts only on one touch.
				UpdateGestureZoom();
				UpdateGesturePitch();
				UpdateGestureCrawl();
			}
			else
			{
				_last_pitch_position1 = Vector2.zero;
				_last_pitch_position2 = Vector2.zero;
				_last_gesture_crawl_position = Vector2.zero;
				_last_gesture_distance = 0;
			}
		}

		protected void UpdateGestureCrawl()
		{
			int touch_count = GetTouchCount();

			if( touch_count == 1 )
			{
				Vector2 curr_pos = Input.mousePosition;
				// A new drag only stores its position, and an unmoved pointer returns early, so
				// OnCrawl sees only real movement.
				if( _last_gesture_crawl_position == Vector2.zero )
				{
					_last_gesture_crawl_position = curr_pos;
				}
				if( (_last_gesture_crawl_position - curr_pos).magnitude < float.Epsilon )
				{
					_last_gesture_crawl_position = curr_pos;
					return;
				}
				
				OnCrawl(_last_gesture_crawl_position, curr_pos);
				_last_gesture_crawl_position = curr_pos;
			}
			else
			{
				_last_gesture_crawl_position = Vector2.zero;
			}
		}
		
		protected void UpdateGesturePitch()
		{
			int touch_count = GetTouchCount();

			if( touch_count == 2 )
			{
				Vector2 currPos1 = Input.GetTouch(0).position;
				Vector2 currPos2 = Input.GetTouch(1).position;
				if( _last_pitch_position1.magnitude <= float.Epsilon ) {
					_last_pitch_position1 = currPos1;
				}
				if( _last_pitch_position2.magnitude <= float.Epsilon ) {
					_last_pitch_position2 = currPos2;
				}
				
				// The angle of the line from touch 0 to touch 1 is measured from +x now and last
				// frame, and the change times _touch_pitch_weight goes to OnPitch.
				Vector2 Standard = new Vector2(1f, 0f);
				Vector2 Current = currPos2 - currPos1;
				Vector2 Last = _last_pitch_position2 - _last_pitch_position1;
				// When the touches coincide, no direction can be measured, so the frame is skipped
				// and the saved positions are not updated.
				if( Current.magnitude <= Mathf.Epsilon ||
				    Last.magnitude <= Mathf.Epsilon )
				{
					return;
				}
				
				Current = Current.normalized;
				Last = Last.normalized;
				
				float fTemp1 = 0f;
				float fAngle1 = 0f;
				// Acos gives an unsigned angle from the +x axis in the range 0 to π radians. A dot
				// of 1 or more leaves the angle at 0, and one of -1 or less gives π.
				fTemp1 = Vector2.Dot(Standard, Current);
				if( fTemp1 < 1f && fTemp1 > -1f ) {
					fAngle1 = Mathf.Acos(fTemp1);
				} else if( fTemp1 <= -1f ) {
					fAngle1 = Mathf.PI;
				}
				
				float fTemp2 = 0f;
				float fAngle2 = 0f;
				fTemp2 = Vector2.Dot(Standard, Last);
				if( fTemp2 < 1f && fTemp2 > -1f ) {
					fAngle2 = Mathf.Acos(fTemp2);
				} else if( fTemp2 <= -1f ) {
					fAngle2 = Mathf.PI;
				}
				
				float fAngleTemp;
				// Acos cannot tell above from below the axis, so the higher touch picks the sign:
				// a line turning from (1, 0) to (0, 1) with touch 1 above gives π/2 - 0.
				if( currPos1.y > currPos2.y ) fAngleTemp = fAngle2 - fAngle1;
				else fAngleTemp = fAngle1 - fAngle2;
				
				OnPitch(fAngleTemp * _touch_pitch_weight);
				
				_last_pitch_position1 = currPos1;
				_last_pitch_position2 = currPos2;
			}
			else
			{
				_last_pitch_position1 = Vector2.zero;
				_last_pitch_position2 = Vector2.zero;
			}
		}

		/// <summary>
		/// The first two-touch frame only records the spacing. After that, spreading from 200 to
		/// 230 pixels with weight 0.1 shortens _distance by 3.
		/// </summary>
		protected virtual void UpdateGestureZoom()
		{
			int touch_count = GetTouchCount();
			if( touch_count == 2 )
			{
				Vector2 pt1		= Input.GetTouch(0).position;
				Vector2 pt2		= Input.GetTouch(1).position;
				float distance	= Vector2.Distance( pt1, pt2 );
				Vector2 center	= Vector2.Lerp( pt1, pt2, 0.5f );
				/// store the first center
				if( _last_gesture_center == Vector2.zero)
				{
					_last_gesture_center = center;
				}
				
				if( System.Math.Abs(_last_gesture_distance) < float.Epsilon ) 
				{
					_last_gesture_distance = distance;
					return;
				}
				
				float gap = distance - _last_gesture_distance;
				OnZoom(gap * _touch_zoom_weight);
				
				// treat the past value
				_last_gesture_distance	= distance;
				_last_gesture_center	= center;	
			}
			else
			{
				_last_gesture_distance	= 0;
				_last_gesture_center	= Vector2.zero;
			}
		}
	}
}
