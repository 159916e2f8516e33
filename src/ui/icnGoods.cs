/*
 * An Image subclass that swaps its sprite to match a Goods value. Setting goods stores the value
 * and calls AdjustGoods at once. AdjustGoods is called only from that setter, so a value
 * serialized into _goods does not change the sprite by itself.
 */
using UnityEngine;
using UnityEngine.UI;
using game;

namespace ui
{
    public class icnGoods : Image
    {
        [SerializeField] protected Sprite _spr_gold;
        [SerializeField] protected Sprite _spr_food;
        [SerializeField] protected Sprite _spr_gem;
        [SerializeField] protected Sprite _spr_tactic;
        [SerializeField] protected Sprite _spr_money;
        [SerializeField] protected Sprite _spr_shield;
        [SerializeField] protected Sprite _spr_exp;
        [SerializeField] protected Goods _goods;
        
        public Goods goods {
            get { return _goods; } 
            set {
                _goods = value;
                AdjustGoods();
            }
        }

        protected void AdjustGoods()
        {
            // The three cash kinds share the gem sprite, and None or any value not listed falls
            // back to the gold sprite. The gold sprite is also the fallback.
            switch (_goods)
            {
                case Goods.Gold: sprite = _spr_gold; break;
                case Goods.Food: sprite = _spr_food; break;
                case Goods.Tactic: sprite = _spr_tactic; break;
                case Goods.Cash:
                case Goods.FreeCash:
                case Goods.PaidCash: sprite = _spr_gem; break;
                case Goods.Money: sprite = _spr_money; break;
                case Goods.Shield: sprite = _spr_shield; break;
                case Goods.UserExp: sprite = _spr_exp; break;
                case Goods.None:
                default: sprite = _spr_gold; break;
            }
        }
    }
}
