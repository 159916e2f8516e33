/*
 * A panel for placing the castle. When it slides in, it shows the player's alias, avatar and
 * experience progress; the check button asks for confirmation and then requests a castle move to
 * the map's current position and slides the panel out.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	public class grpSetCastle : uiTransContainer
	{

		[SerializeField] protected Text _txt_alias;
		[SerializeField] protected Image _img_portrait;
		[SerializeField] protected Slider _sld_exp;
		[SerializeField] protected Text _txt_exp;

		public override bool MoveIn()
		{
			this._txt_alias.text = DataHelper.playerAlias;
			float level_rate = DataHelper.instance.calcExpRate();
			// The rate is formatted to one decimal: level 5 with rate 0.4567 shows "LV.5(45.7%)".
			_txt_exp.text = "LV." + DataHelper.instance.level + "(" + string.Format("{0:F1}%", level_rate * 100) + ")";
			_sld_exp.value = level_rate;

			// The portrait keeps its prefab sprite until an avatar sprite has been loaded into
			// uiMain.
			if (uiMain.instance.spr_player_avatar != null)
				this._img_portrait.sprite = uiMain.instance.spr_player_avatar;

			return base.MoveIn();
		}

		public void OnClickCheck()
		{
			uiMain.instance.pop_okcancel.OnOKHandler = OnConfirm;
			uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("createcastle"),
			                                  3, Goods.None, 0,
			                                  Goods.None, 0,
			                                  Goods.None, 0);
		}

		protected void OnConfirm()
		{
			// The target is the current OnlineMaps map position, sent as its x and y components.
			Vector2 position = OnlineMaps.instance.position;
			NetHelper.instance.RequestMoveCastle(position.x, position.y);

			MoveOut();
		}
	}
}
