/*
 * Message type whose shops list holds ShopBean records next to the usual player, building, unit,
 * research and achievement data.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    /// <summary>
    /// ShopBean is also the type of the reshop field in BuyShopItem.
    /// </summary>
    public class ShopBean
    {
        public int stid;
        public float stime;
    }
    public class BuyShopLogs : ProtocolHeader
    {
        [XmlElement("PlayerBean")]
        public PlayerBean player;

        public List<ShopBean> shops = new List<ShopBean>();
        public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
    }
}
