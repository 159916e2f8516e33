/*
 * Shows one raid-history entry: opponent name and level, stars, how long ago it happened, a
 * scrollable row of the units used, the resource and rank change, any attack buff, and revenge and
 * replay buttons. The result setter builds the whole entry at once and reads _is_atk_mode while
 * doing so, so is_atk_mode has to be set before result. A revenge click checks troops and the
 * player's shield, then gets a position from location services or a web lookup. It stores the
 * raid's start value in ctrlWorld and sends the plunder-ready request. A replay click requests the
 * replay for either the player's own code or the opponent's code.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;
using System;

namespace ui
{
	public class grpPlunderLogEntry : MonoBehaviour
	{

		[SerializeField] protected Text _txt_name;
		[SerializeField] protected Text _txt_clan;
		[SerializeField] protected Image[] _stars;
		[SerializeField] protected Text _txt_rank;
		[SerializeField] protected Text _txt_gold;
		[SerializeField] protected Text _txt_food;
		[SerializeField] protected Text _txt_tactic;
		[SerializeField] protected ScrollRect _sc_units;
		[SerializeField] protected RectTransform _rt_units;
		[SerializeField] protected GameObject _obj_units;
		[SerializeField] protected GameObject _obj_win;
		[SerializeField] protected GameObject _obj_lose;
		[SerializeField] protected Text _txt_atkbuff;
		[SerializeField] protected Text _txt_past;
		[SerializeField] protected Button _btn_revenge;
		[SerializeField] protected Button _btn_replay;

		/// <summary>
		/// True when the entry lists a raid this player made; false when it lists a raid made
		/// against the player.
		/// </summary>
		protected bool _is_atk_mode = false;
		public bool is_atk_mode
		{
			set
			{
				this._is_atk_mode = value;
			}
		}

		protected PlunderResult _result;
		public PlunderResult result
		{
			set
			{
				this._result = value;
				this._txt_name.text = "Lv." + value.level + " " + value.alias;
				this._txt_clan.text = string.Empty;
				for (int i = 0; i < 3; i++)
				{
					// Three star images; the first value.stars of them are shown, so stars = 2
					// shows images 0 and 1 and hides image 2.
					this._stars[i].gameObject.SetActive(i < value.stars);
				}
				this._txt_past.text = StringHelper.MakeTimeString(value.past) + " ago";

				for (int i = 0; i < value.units.Count; i++)
				{
					// _obj_units is a template that Start deactivates, so each clone is explicitly
					// activated and reparented with unit scale under the scroll content.
					GameObject obj_clone = UnityEngine.Object.Instantiate<GameObject>(this._obj_units);
					obj_clone.transform.SetParent(this._rt_units);
					obj_clone.transform.localScale = Vector3.one;
					obj_clone.SetActive(true);
					ForceInfo temp = value.units[i];
					obj_clone.GetComponentInChildren<Image>().sprite = AssetManager.Load<Sprite>(DataHelper.instance.getUnitIconPath(temp.ureal_tid));
					obj_clone.GetComponentInChildren<Text>().text = StringHelper.MakeCommaNumber(temp.ucount);
				}
				// The scroll position is set on the next frame, after the layout has taken in the
				// new clones.
				uiMain.instance.ScrollNextFrame(this._sc_units);

				if (this._is_atk_mode)
				{
					// In attack mode a raid with any stars is a gain of rank, and a raid with zero
					// stars is a loss.
					this._txt_rank.text = (value.stars > 0 ? "+" : "-") + StringHelper.MakeCommaNumber(value.rank);
					this._txt_gold.text = StringHelper.MakeCommaNumber(value.gold);
					this._txt_food.text = StringHelper.MakeCommaNumber(value.food);
					this._txt_tactic.text = StringHelper.MakeCommaNumber(value.tactic);
					this._obj_win.SetActive(value.stars > 0);
					this._obj_lose.SetActive(value.stars == 0);
					this._btn_revenge.gameObject.SetActive(false);
					this._btn_revenge.interactable = false;
					this._btn_replay.gameObject.SetActive(true);
					this._btn_replay.interactable = true;
				}
				else
				{
					// For defence the meaning is reversed: an attacker with no stars means the
					// player held and gained rank. The resources are always shown as losses.
					this._txt_rank.text = (value.stars <= 0 ? "+" : "-") + StringHelper.MakeCommaNumber(value.rank);
					this._txt_gold.text = "-" + StringHelper.MakeCommaNumber(value.gold);
					this._txt_food.text = "-" + StringHelper.MakeCommaNumber(value.food);
					this._txt_tactic.text = "-" + StringHelper.MakeCommaNumber(value.tactic);
					this._obj_win.SetActive(value.stars <= 0);
					this._obj_lose.SetActive(value.stars > 0);
					// Revenge is offered only while value.revenge is 0, and it can be clicked only
					// while bit 2 of the state flags is clear.
					this._btn_revenge.gameObject.SetActive(value.revenge == 0);
					this._btn_revenge.interactable = (_result.state&2) == 0;
					this._btn_replay.gameObject.SetActive(true);
					this._btn_replay.interactable = true;
				}

				if (value.atkbuff > 0)
				{
					this._txt_atkbuff.gameObject.SetActive(true);
					// The buff fraction is scaled and truncated to an int, so 0.257 shows as "ATK
					// +25%".
					this._txt_atkbuff.text = "ATK +" + (int)(value.atkbuff * 100) + "%";
				}
				else
				{
					this._txt_atkbuff.gameObject.SetActive(false);
				}
			}
		}

		// Use this for initialization
		protected void Start()
		{
			// Hides the unit template so that only the clones made in the result setter are
			// visible.
			this._obj_units.SetActive(false);
		}

		/// <summary>
		/// Revenge follows three checks in order: the entry must not be in attack mode, troops must
		/// be occupied, and an active shield needs confirmation before OnAttackConfirm runs.
		/// </summary>
		public void OnClickRevenge()
		{
			if (this._is_atk_mode)
			{
				return;
			}

			if (MonoSingleton<TrainingQueue>.instance.unit_occupied <= 0)
			{
				uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("needtroops"));
				return;
			}

			if (DataHelper.instance.shield > 0)
			{
				// show confirm popup to break shield
				uiMain.instance.pop_okcancel.OnOKHandler = OnAttackConfirm;
				uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("confirmatkshield"),
				                                  3, Goods.None, 0,
				                                  Goods.None, 0,
				                                  Goods.None, 0);
			}
			else
			{
				OnAttackConfirm();
			}
		}

		protected void OnAttackConfirm()
		{
			// The wait popup opens first; closing it is left to whoever handles the network
			// response.
			uiMain.instance.PopupNetWait(true);

			if (Input.location.isEnabledByUser && Input.location.status == LocationServiceStatus.Running)
			{
				LocationInfo info = Input.location.lastData;
				// The position is packed as (longitude, latitude), the same order as the
				// web-lookup fallback produced by ctrlWorld.ParseLocation.
				RequestPlunderReady(new Vector2(info.longitude, info.latitude));
			}
			else
			{
				// Without running location services, the position comes from a web request, and
				// the request goes out in OnRequestAttackPosition once it completes.
				OnlineMapsWWW www = OnlineMapsUtils.GetWWW("https://ipinfo.io/json");
				www.OnComplete += OnRequestAttackPosition;
			}
		}

		protected void OnRequestAttackPosition(OnlineMapsWWW www)
		{
			RequestPlunderReady(ctrlWorld.ParseLocation(www));
		}

		protected void RequestPlunderReady(Vector2 cur_pos)
		{
			// The raid's start value is stored in ctrlWorld before the request, so it is already
			// in place when the ready response arrives.
			ctrlWorld.instance.str_revenge = this._result.start;
			NetHelper.instance.RequestPlunderReady(this._result.pcode, cur_pos);
		}

		/// <summary>
		/// In attack mode the replay belongs to the player's own code; otherwise it belongs to the
		/// attacker's pcode. Both use the raid's start value.
		/// </summary>
		public void OnClickReplay()
		{
			if (this._is_atk_mode)
			{
				NetHelper.instance.RequestPlunderReplay(DataHelper.playerCode, this._result.start);
			}
			else
			{
				NetHelper.instance.RequestPlunderReplay(this._result.pcode, this._result.start);
			}
		}
	}

}
