using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	/// <summary>
	/// Popup for sending troops to a friend: one grpSendUnit row per trained unit type; a click
	/// on a row (OnClickTroops, sent up by the row) sends one unit of that type.
	/// </summary>
	public class popSendTroops : uiTransContainer
	{
		[SerializeField] protected Text _txt_title;
		[SerializeField] protected Transform _tr_units;
		[SerializeField] protected GameObject _obj_unit;

		protected grpGameFriend _friend;
		protected List<grpSendUnit> _units = new List<grpSendUnit>();
		//===================================================
		protected void Start()
		{
			_obj_unit.SetActive(false);
		}

		protected void OnDestroy()
		{
			TrainingQueue.instance.OnUnitChanged -= OnUnitChanged;
		}

		public void Show(grpGameFriend friend)
		{
			_friend = friend;
			_txt_title.text = friend.friend_bean.alias;
			AdjustUnits();
			MoveIn();
		}

		/// <summary>
		/// Unit counts follow the queue only while the popup is in.
		/// </summary>
		public override bool MoveIn()
		{
			TrainingQueue.instance.OnUnitChanged -= OnUnitChanged;
			TrainingQueue.instance.OnUnitChanged += OnUnitChanged;

			return base.MoveIn();
		}

		public override bool MoveOut()
		{
			TrainingQueue.instance.OnUnitChanged -= OnUnitChanged;

			return base.MoveOut();
		}

		protected void AdjustUnits()
		{
			for (int i = 0; i < _units.Count; ++i)
				Destroy(_units[i].gameObject);
			_units.Clear();

			IEnumerator<UnitBean> it_unit = TrainingQueue.instance.it_unit;
			while (it_unit.MoveNext())
			{
				GameObject obj = Instantiate(_obj_unit);
				obj.transform.SetParent(_tr_units);
				obj.transform.localScale = Vector3.one;
				obj.SetActive(true);

				grpSendUnit unit = obj.GetComponent<grpSendUnit>();
				unit.unit_bean = it_unit.Current;
				_units.Add(unit);
			}
		}

		protected void OnUnitChanged()
		{
			for (int i = 0; i < _units.Count; ++i)
				_units[i].AdjustUnitCount();
		}

		/// <summary>
		/// The friend's counts are raised here, since no reply carries them back.
		/// </summary>
		protected void OnClickTroops(grpSendUnit unit)
		{
			if (_friend == null || unit.unit_bean.ucount <= 0) return;

			FriendBean friend_bean = _friend.friend_bean;
			if (friend_bean.send >= DataHelper.instance.getGameValue("FRIEND_SEND_MAX").num)
			{
				uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("friendsendmax"));
				return;
			}
			BuildingModel b_model = DataHelper.instance.getBuildingModel(friend_bean.castle);
			if (friend_bean.troops >= DataHelper.instance.getCastleModel(b_model.functiontid).maxfriendtroops)
			{
				uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("friendtroopsmax"));
				return;
			}

			NetHelper.instance.RequestSendTroops(friend_bean.pcode, unit.unit_bean.utid);

			++friend_bean.send;
			++friend_bean.troops;
			_friend.AdjustTroopsCount();
		}
	}
}
