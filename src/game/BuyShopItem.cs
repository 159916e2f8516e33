/*
 * Message type carrying tid, lack and reuse counts and a single ShopBean in reshop, next to the
 * PlayerBean element and the usual building, unit, research and achievement lists.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    public class BuyShopItem : ProtocolHeader
    {
        [XmlElement("PlayerBean")]
        public PlayerBean player;
        public int tid;
        public int lack;
        public int reuse;
        public ShopBean reshop;

        public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
    }
}
