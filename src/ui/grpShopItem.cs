/*
 * A shop tile that works in one of two ways. In the first, the caller fills in title, icon, desc,
 * goods_type, amount, buy_type and buy_value directly, which is used for buying resources with
 * cash. In the second, shop_model draws the tile from a shop record, with an optional cooldown and
 * either an in-app purchase price or an in-game cost. OnClickBuy tells the two apart by whether
 * _shop_model is null and then starts a purchase or a confirmation popup. FixedUpdate keeps the
 * cooldown text current for model-based tiles.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;
using System.Collections.Generic;

namespace ui
{
	public class grpShopItem : MonoBehaviour
	{

		[SerializeField] protected Text _txt_title;
		[SerializeField] protected Image _img_icon;
		[SerializeField] protected Text _txt_desc;
		[SerializeField] protected GameObject _grp_amount;
		[SerializeField] protected icnGoods _icn_goods;
		[SerializeField] protected Text _txt_amount;
		[SerializeField] protected Button _btn_buy;
		[SerializeField] protected icnGoods _icn_buy_goods;
		[SerializeField] protected Text _txt_buy_amount;

		public string title
		{
			set
			{
				this._txt_title.text = value;
			}
		}
		public Sprite icon
		{
			set
			{
				this._img_icon.sprite = value;
			}
		}
		public string desc
		{
			set
			{
				// An empty description hides the text object altogether.
				this._txt_desc.gameObject.SetActive(value.Length > 0);
				this._txt_desc.text = value;
			}
		}

		protected Goods _goods_type;
		protected int _goods_amount;
		protected int _goods_price;

		public Goods goods_type
		{
			set
			{
				// The amount group is shown only when there is goods to show.
				this._grp_amount.SetActive(value != Goods.None);
				this._goods_type = this._icn_goods.goods = value;
			}
		}
		public int amount
		{
			set
			{
				this._txt_amount.text = StringHelper.MakeCommaNumber(value);
				_goods_amount = value;
			}
		}
		public Goods buy_type
		{
			set
			{
				this._icn_buy_goods.goods = value;
			}
		}
		public int buy_value
		{
			set
			{
				this._txt_buy_amount.text = StringHelper.MakeCommaNumber(value);
				_goods_price = value;
			}
		}

		public bool interactable
		{
			set
			{
				this._btn_buy.interactable = value;
			}
		}

		protected ShopModel _shop_model;
		public ShopModel shop_model
		{
			set
			{
				this._shop_model = value;

				// The localized "shopname" plus tid string is a format template that receives the
				// sell value.
				this._txt_title.text = string.Format(StringHelper.GetContentString("shopname" + this._shop_model.tid),
				                                     StringHelper.MakeCommaNumber(this._shop_model.sellvalue));
				// The icon path is made from the sold goods' enum name followed by the shop tid.
				_img_icon.sprite = AssetManager.Load<Sprite>("/icon/shop/" + ((Goods)this._shop_model.selltype).ToString() + this._shop_model.tid + ".png");

				this._txt_desc.gameObject.SetActive(true);
				bool is_first = true;
				// Items with a reuse time show a countdown instead of an amount. reusetime is
				// multiplied by 3600, so 2 becomes 7200 as the default time.
				if (this._shop_model.reusetime > 0)
				{
					string key = "reusetimedesc";
					float time = this._shop_model.reusetime * 60 * 60;
					List<ShopBean> beans = DataHelper.instance.shop_beans;
					for (int i = 0; i < beans.Count; i++)
					{
						// The first shop bean with this tid decides the state: a positive stime is
						// a running cooldown, shown with the "reusetime" text and blocking the buy
						// button further down.
						if (beans[i].stid == this._shop_model.tid)
						{
							if (beans[i].stime > 0)
							{
								time = beans[i].stime;
								key = "reusetime";
								is_first = false;
							}
							break;
						}
					}
					this._txt_desc.text = string.Format(StringHelper.GetContentString(key), StringHelper.MakeRemainTimeString((int)time));
					this._grp_amount.SetActive(false);
				}
				else
				{
					this._txt_desc.text = string.Empty;
					this._grp_amount.SetActive(true);
					this._icn_goods.goods = (Goods)this._shop_model.selltype;
					this._txt_amount.text = StringHelper.MakeCommaNumber(this._shop_model.sellvalue);
				}

				// In-app purchase items show the store's price string for product "cash" plus
				// buyvalue instead of a goods icon, and they are never blocked by the cooldown.
				if (this._shop_model.buytype == (int)Goods.iCash)
				{
					this._icn_buy_goods.gameObject.SetActive(false);
					string price;
					InAppPurchasing.instance.GetIAPProductPrice(out price, "cash" + this._shop_model.buyvalue);
					this._txt_buy_amount.text = price;
					this._btn_buy.interactable = true;
				}
				else
				{
					this._icn_buy_goods.gameObject.SetActive(true);
					this._icn_buy_goods.goods = (Goods)this._shop_model.buytype;
					this._txt_buy_amount.text = StringHelper.MakeCommaNumber(this._shop_model.buyvalue);
					// is_first stays true when the item has no reuse time or no running cooldown,
					// so only a running cooldown disables buying.
					this._btn_buy.interactable = is_first;
				}
			}
		}

		public void OnClickBuy()
		{
			// No shop model means this is a direct resource tile: cash has to cover _goods_price
			// before the confirmation shows the goods received and the cash spent.
			if (this._shop_model == null)
			{
				bool is_buyable = DataHelper.instance.checkBuyType(Goods.Cash, this._goods_price);
				if (!is_buyable)
				{
					uiMain.instance.ui_warning.AddMessage(StringHelper.MakeNeedResourceMessage(Goods.Cash));
					return;
				}

				uiMain.instance.pop_okcancel.OnOKHandler = OnBuyResourceConfirm;
				uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("buyshopresconfirm"),
				                                  3, this._goods_type, this._goods_amount,
				                                  Goods.None, 0,
				                                  Goods.Cash, this._goods_price);
			}
			else
			{
				if (this._shop_model.buytype == (int)Goods.iCash)
				{
					// In-app items skip the in-game resource check and go straight to the purchase
					// flow for the matching product id.
					InAppPurchasing.instance.OnPurchaseClicked("cash" + this._shop_model.buyvalue);
				}
				else
				{
					// Other items check the player's balance in the item's buy currency before
					// asking for confirmation.
					bool is_buyable = DataHelper.instance.checkBuyType((Goods)this._shop_model.buytype, this._shop_model.buyvalue);
					if (!is_buyable)
					{
						uiMain.instance.ui_warning.AddMessage(StringHelper.MakeNeedResourceMessage((Goods)this._shop_model.buytype));
						return;
					}

					uiMain.instance.pop_okcancel.OnOKHandler = OnBuyItemConfirm;
					uiMain.instance.pop_okcancel.Show("Confirm", string.Format(StringHelper.GetContentString("buyshopitemconfirm"), this._txt_title.text),
					                                  3, Goods.None, 0,
					                                  Goods.None, 0,
					                                  (Goods)this._shop_model.buytype, this._shop_model.buyvalue);
				}
			}
		}

		protected void OnBuyResourceConfirm()
		{
			// The request carries the goods type as an int together with _goods_price.
			NetHelper.instance.RequestBuyShopResources((int)this._goods_type, this._goods_price);
		}

		protected void OnBuyItemConfirm()
		{
			NetHelper.instance.RequestBuyShopItem(this._shop_model.tid);
		}

		/// <summary>
		/// Repeats the cooldown lookup from shop_model every physics step so the countdown text
		/// keeps moving. The buy button's interactable state is left as shop_model set it.
		/// </summary>
		protected void FixedUpdate()
		{
			if (this._shop_model != null && this._shop_model.reusetime > 0)
			{
				string key = "reusetimedesc";
				float time = this._shop_model.reusetime * 60 * 60;
				List<ShopBean> beans = DataHelper.instance.shop_beans;
				for (int i = 0; i < beans.Count; i++)
				{
					if (beans[i].stid == this._shop_model.tid)
					{
						if (beans[i].stime > 0)
						{
							time = beans[i].stime;
							key = "reusetime";
						}
						break;
					}
				}
				this._txt_desc.text = string.Format(StringHelper.GetContentString(key), StringHelper.MakeRemainTimeString((int)time));
			}
		}

	}

}
