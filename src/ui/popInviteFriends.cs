/*
 * Requests the player's invitable friends through the Facebook SDK's Graph API call each time the
 * popup moves in. While the request runs, every button in _btn_all is disabled and the
 * _ui_changing overlay is shown. The response callback moves the overlay out, and the buttons are
 * enabled again once OnTransOut reports the overlay's out transition. The response itself is only
 * written to the warning messages.
 */
using UnityEngine;
using UnityEngine.UI;

using Facebook.Unity;

using game;

namespace ui
{
	public class popInviteFriends : uiTransContainer
	{
		//===================================================
		[SerializeField] protected GameObject _obj_friend;
		[SerializeField] protected Transform _tr_friend;
		
		[SerializeField] protected Button _btn_left;
		[SerializeField] protected Button _btn_right;
		[SerializeField] protected Button _btn_invite;

		[SerializeField] protected uiTransBase _ui_changing;

		[SerializeField] protected Button[] _btn_all;
		//===================================================
		public popInviteFriends() {}

		protected void Start()
		{
			// The friend row template stays hidden.
			_obj_friend.SetActive(false);
			_ui_changing.MoveIn();
		}

		public override bool MoveIn()
		{
			base.MoveIn();
			for (int i = 0; i < _btn_all.Length; ++i)
			{
				_btn_all[i].interactable = false;
			}
			_ui_changing.MoveIn();
			FB.API("/me/invitable_friends", HttpMethod.GET, OnFacebookGameFriends, null);
			return true;
		}

		//===================================================
		protected void OnTransIn(uiTransBase ui_in)
		{
			if (_ui_changing == ui_in)
			{
			}
		}
		
		protected void OnTransOut(uiTransBase ui_out)
		{
			if (_ui_changing == ui_out)
			{
				for (int i = 0; i < _btn_all.Length; ++i)
				{
					_btn_all[i].interactable = true;
				}
			}
		}

		protected void OnFacebookGameFriends(IGraphResult result)
		{
			// The overlay is dismissed before any checks, so it also closes on a null result.
			_ui_changing.MoveOut();
			if (result == null)
			{
				// Each null check posts one message for 5 seconds and stops. Otherwise the result,
				// the list and each list item are posted in turn.
				uiMain.instance.ui_warning.AddMessage("result is null", 5.0f);
				return;
			}
			uiMain.instance.ui_warning.AddMessage("" + result, 5.0f);

			if (result.ResultList == null)
			{
				uiMain.instance.ui_warning.AddMessage("result.ResultList is null", 5.0f);
				return;
			}
			uiMain.instance.ui_warning.AddMessage("" + result.ResultList, 5.0f);

			for (int i = 0; i < result.ResultList.Count; ++i)
			{
				uiMain.instance.ui_warning.AddMessage("" + result.ResultList[i], 5.0f);
			}
		}

		public void OnClickLeft() {}

		public void OnClickRight() {}

		public void OnClickCheckAll() {}

		public void OnClickInvite() {}
	}
}
