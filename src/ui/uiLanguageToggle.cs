/*
 * Toggle that tints its label text in place of the usual Selectable transition. When on, the label
 * uses _col_selected; when off, it uses _col_normal unless highlighted or pressed. Start applies
 * the colour for the current state, subscribes to value changes and replaces the label text
 * through misc.StringHelper.GetContentString.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace ui
{
	public class uiLanguageToggle : Toggle
	{
		[SerializeField]protected misc.Language _language;
		public misc.Language language{ get{ return _language;}}

		[SerializeField]protected Text _txt_lang = null;

		[SerializeField]protected Color _col_normal;
		[SerializeField]protected Color _col_selected;

		public System.Action OnSelectToggle{ get; set;}

		protected override void Start()
		{
			base.Start();

			this.OnSelectedChanged(this.isOn);
			onValueChanged.AddListener(this.OnSelectedChanged);

			// 다국어 처리
			_txt_lang.text = misc.StringHelper.GetContentString(_txt_lang.text);
		}

		protected void OnSelectedChanged(bool isOn)
		{
			this.ColorTween (isOn ? this._col_selected : this._col_normal, false);
		}

		protected override void DoStateTransition(SelectionState state, bool instant)
		{
			// Skipped while inactive in the hierarchy; the chosen colour is scaled by
			// colors.colorMultiplier.
			if( gameObject.activeInHierarchy == false ) return;

			Color targetColor;
			if( this.isOn )
			{
				targetColor = _col_selected;
			}
			else
			{
				switch (state)
				{
				case SelectionState.Normal:
					targetColor = _col_normal;
					break;
				case SelectionState.Highlighted:
					targetColor = _col_selected;
					break;
				case SelectionState.Pressed:
					targetColor = _col_selected;
					break;
				case SelectionState.Disabled:
					targetColor = _col_normal;
					break;
				default:
					targetColor = _col_normal;
					break;
				}
			}
			ColorTween (targetColor * colors.colorMultiplier, instant);
		}

		private void ColorTween(Color targetColor, bool instant)
		{
			if( this._txt_lang == null ) return;
			// Fades over colors.fadeDuration, or at once when instant, ignoring time scale and
			// including alpha.
			this._txt_lang.CrossFadeColor (targetColor, !instant ? this.colors.fadeDuration : 0f, true, true);
		}
	}
}
