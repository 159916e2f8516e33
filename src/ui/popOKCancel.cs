/*
 * Generic confirm popup. Show sets the title and message, picks the buttons from a bit mask and
 * fills up to three goods rows, then moves the popup in. OnOK and OnCancel move the popup out and
 * run whichever handler the caller assigned.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using game;
using misc;

namespace ui
{
	public class popOKCancel : uiTransContainer
	{
		[Serializable]
		public class grpGoods
		{
			public GameObject _group;
			public icnGoods _icn_goods;
			public Text _txt_value;
		}

		/// <summary>
		/// Bit flags for btn_type: OK is 1, Cancel is 2, Both is 3. For example, passing Cancel
		/// shows only the Cancel button.
		/// </summary>
		public const int OK = 1 << 0;
		public const int Cancel = 1 << 1;
		public const int Both = OK | Cancel;
		//===================================================
		[SerializeField] protected Text _txt_title;
		[SerializeField] protected Text _txt_message;
		[SerializeField] protected Button _btn_ok;
		[SerializeField] protected Button _btn_cancel;
		[SerializeField] protected grpGoods[] _grp_goods;

		public Action OnOKHandler;
		public Action OnCancelHandler;
		//===================================================
		public popOKCancel() {}

		public void Show(string title, 
						 string message, 
						 int btn_type, 
						 Goods buy1 = Goods.None, 
						 int value1 = 0,
						 Goods buy2 = Goods.None,
						 int value2 = 0,
						 Goods use = Goods.None,
						 int value3 = 0)
		{
			_txt_title.text = title;
			_txt_message.text = message;

			_btn_ok.gameObject.SetActive((btn_type & OK) != 0);
			_btn_cancel.gameObject.SetActive((btn_type & Cancel) != 0);

			// A goods row is shown only when it has a goods type and a value above zero. With the
			// defaults of None and 0, all three rows stay hidden.
			if (buy1 == Goods.None || value1 <= 0)
			{
				_grp_goods[0]._group.SetActive(false);
			}
			else
			{
				_grp_goods[0]._group.SetActive(true);
				_grp_goods[0]._icn_goods.goods = buy1;
				_grp_goods[0]._txt_value.text = StringHelper.MakeCommaNumber(value1);
			}

			if (buy2 == Goods.None || value2 <= 0)
			{
				_grp_goods[1]._group.SetActive(false);
			}
			else
			{
				_grp_goods[1]._group.SetActive(true);
				_grp_goods[1]._icn_goods.goods = buy2;
				_grp_goods[1]._txt_value.text = StringHelper.MakeCommaNumber(value2);
			}

			if (use == Goods.None || value3 <= 0)
			{
				_grp_goods[2]._group.SetActive(false);
			}
			else
			{
				_grp_goods[2]._group.SetActive(true);
				_grp_goods[2]._icn_goods.goods = use;
				_grp_goods[2]._txt_value.text = StringHelper.MakeCommaNumber(value3);
			}

			MoveIn();
		}

		public void OnOK()
		{
			MoveOut();
			if (OnOKHandler != null) OnOKHandler();
			// Handlers are cleared only if the popup is still leaving or gone after the handler
			// ran. A handler that reopens the popup with new handlers therefore keeps them.
			if (_state == MoveState.MoveOut || _state == MoveState.Out)
			{
				this.OnOKHandler = null;
				this.OnCancelHandler = null;
			}
		}
		
		public void OnCancel()
		{
			MoveOut();
			if (OnCancelHandler != null) OnCancelHandler();
			if (_state == MoveState.MoveOut || _state == MoveState.Out)
			{
				this.OnOKHandler = null;
				this.OnCancelHandler = null;
			}
		}
	}
}
