// Stand-in for the Unity engine (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events,
// UnityEngine.CanvasGroup): UI components keep their state; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
	public sealed class CanvasGroup : Behaviour, IRequiresRect
	{
		internal float _alpha = 1f;
		public float alpha { get { return _alpha; } set { _alpha = Mathf.Clamp01(value); } }
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	public class UnityEvent : IEngineEvent
	{
		readonly List<UnityAction> _listeners = new List<UnityAction>();
		public void AddListener(UnityAction call) { _listeners.Add(call); }
		public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
	}

	public abstract class UnityEvent<T0> : IEngineEvent
	{
		readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
		public void AddListener(UnityAction<T0> call) { _listeners.Add(call); }
		public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg0); }
	}
}

namespace UnityEngine.EventSystems
{
	public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }

	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Start() { }
		protected virtual void OnDestroy() { }
	}

	/// No UI is laid out: a UI raycast hits only the UI object (one with a RectTransform) a tap
	/// went to, in the frame the tap touches, so a tap on a button does not reach the map under it.
	public class EventSystem : UIBehaviour
	{
		internal static GameObject _tapped;
		static EventSystem _current;
		public static EventSystem current { get { return Object.IsNull(_current) ? null : _current; } }
		internal static void Clear() { _current = null; _tapped = null; }

		void OnEnable() { _current = this; }
		void OnDisable() { if (ReferenceEquals(_current, this)) _current = null; }

		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			if (Input.touchCount > 0 && !Object.IsNull(_tapped) && _tapped.activeInHierarchy && _tapped.transform is RectTransform)
				raycastResults.Add(new RaycastResult { gameObject = _tapped });
		}
	}

	public class PointerEventData
	{
		public PointerEventData(EventSystem eventSystem) { }
		public Vector2 position { get; set; }
	}

	public struct RaycastResult
	{
		GameObject _gameObject;
		public GameObject gameObject { get { return _gameObject; } internal set { _gameObject = value; } }
	}
}

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour, IRequiresRect
	{
		internal Color _color = Color.white;
		[NonSerialized] internal Color _tint = Color.white;

		public Color color { get { return _color; } set { _color = value; } }
		public RectTransform rectTransform { get { return transform as RectTransform; } }
		/// Tints the drawn colour (color itself stays); no fade is drawn, the tint is set at once.
		public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
		{
			// Duration and ignoreTimeScale are unused here. With useAlpha false the previous
			// tint's alpha is kept, which matches Unity, where only the RGB part fades then.
			_tint = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, _tint.a);
		}
	}

	public class Image : Graphic
	{
		internal Sprite _sprite;
		internal float _fillAmount = 1f;
		public Sprite sprite { get { return _sprite; } set { _sprite = value; } }
		public float fillAmount { get { return _fillAmount; } set { _fillAmount = Mathf.Clamp01(value); } }
	}

	public class Text : Graphic
	{
		internal string _text = "";
		internal TextAnchor _alignment = TextAnchor.UpperLeft;
		public string text { get { return _text; } set { _text = value ?? ""; } }
		public TextAnchor alignment { get { return _alignment; } set { _alignment = value; } }
	}

	public struct ColorBlock
	{
		float _colorMultiplier, _fadeDuration;
		internal static ColorBlock defaultColorBlock { get { return new ColorBlock { _colorMultiplier = 1f, _fadeDuration = 0.1f }; } }
		public float colorMultiplier { get { return _colorMultiplier; } internal set { _colorMultiplier = value; } }
		public float fadeDuration { get { return _fadeDuration; } internal set { _fadeDuration = value; } }
	}

	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IRequiresRect
	{
		protected enum SelectionState { Normal, Highlighted, Pressed, Disabled }

		internal bool _interactable = true;
		internal ColorBlock _colors = ColorBlock.defaultColorBlock;
		[NonSerialized] bool _pressed;

		public ColorBlock colors { get { return _colors; } internal set { _colors = value; } }
		public bool interactable
		{
			get { return _interactable; }
			set
			{
				if (_interactable == value) return;
				_interactable = value;
				Transition(false);
			}
		}

		/// <summary>
		/// Never gives Highlighted, unlike Unity, which gives it while a pointer is over the
		/// control. Only Disabled, Pressed and Normal come out.
		/// </summary>
		SelectionState state { get { return !_interactable ? SelectionState.Disabled : _pressed ? SelectionState.Pressed : SelectionState.Normal; } }
		void Transition(bool instant) { if (_live) DoStateTransition(state, instant); }

		protected virtual void DoStateTransition(SelectionState state, bool instant) { }

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (!_interactable) return;
			_pressed = true;
			Transition(false);
		}
		public virtual void OnPointerUp(PointerEventData eventData)
		{
			_pressed = false;
			Transition(false);
		}
	}

	public class Button : Selectable, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }

		[NonSerialized] ButtonClickedEvent _onClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get { return _onClick; } internal set { _onClick = value; } }

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (_live && interactable) _onClick.Invoke();
		}
	}

	public class Toggle : Selectable
	{
		public class ToggleEvent : UnityEvent<bool> { }

		internal bool _isOn;
		[NonSerialized] ToggleEvent _onValueChanged = new ToggleEvent();

		public ToggleEvent onValueChanged { get { return _onValueChanged; } internal set { _onValueChanged = value; } }
		public bool isOn
		{
			get { return _isOn; }
			set
			{
				if (_isOn == value) return;
				// Unity keeps a grouped toggle on when it is switched off and no other toggle in
				// its group is on, unless the group allows switching off. Here it always turns
				// off, and ToggleGroup has no such option.
				_isOn = value;
				// In a group one toggle is on at a time.
				if (value && _group != null)
					foreach (Toggle t in _group._toggles.ToArray())
						if (t != this) t.isOn = false;
				_onValueChanged.Invoke(value);
			}
		}

		[NonSerialized] ToggleGroup _group;
		public ToggleGroup group
		{
			get { return _group; }
			set
			{
				if (_group != null) _group._toggles.Remove(this);
				_group = value;
				if (_group != null) _group._toggles.Add(this);
			}
		}

		/// A tap on a toggle flips it.
		public virtual void OnPointerClick(EventSystems.PointerEventData eventData)
		{
			// Unity acts only on a left click on an active, interactable toggle. Here only
			// interactable is checked.
			if (interactable) isOn = !_isOn;
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		[NonSerialized] internal readonly List<Toggle> _toggles = new List<Toggle>();
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float> { }

		internal float _minValue = 0f, _maxValue = 1f, _value;
		[NonSerialized] SliderEvent _onValueChanged = new SliderEvent();

		public SliderEvent onValueChanged { get { return _onValueChanged; } internal set { _onValueChanged = value; } }
		public float value
		{
			get { return _value; }
			set
			{
				// Unity also rounds the clamped value when wholeNumbers is set. This stub has no
				// such option.
				float v = Mathf.Clamp(value, _minValue, _maxValue);
				if (_value == v) return;
				_value = v;
				_onValueChanged.Invoke(v);
			}
		}
		public float normalizedValue
		{
			get { return _maxValue == _minValue ? 0f : (_value - _minValue) / (_maxValue - _minValue); }
			set { this.value = _minValue + (_maxValue - _minValue) * Mathf.Clamp01(value); }
		}

		/// A drag moves the handle to that point of the bar (0..1): `tap <slider> OnDrag 0.3`.
		public void OnDrag(float normalized)
		{
			if (interactable) normalizedValue = normalized;
		}
	}

	public class ScrollRect : UIBehaviour, IRequiresRect
	{
		internal Vector2 _normalizedPosition = new Vector2(0f, 1f);
		public Vector2 normalizedPosition { get { return _normalizedPosition; } set { _normalizedPosition = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y)); } }
		public float verticalNormalizedPosition { get { return _normalizedPosition.y; } set { _normalizedPosition = new Vector2(_normalizedPosition.x, Mathf.Clamp01(value)); } }
	}

	public class InputField : Selectable
	{
		internal string _text = "";
		public string text { get { return _text; } set { _text = value ?? ""; } }
	}
}

namespace UnityEngine
{
	public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3 }
}
