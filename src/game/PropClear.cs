/*
 * Message type holding only the common payload: a PlayerBean element and lists of buildings,
 * unlocked buildings, units, research entries and achievements.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    public class PropClear : ProtocolHeader
    {
        [XmlElement("PlayerBean")]
        public PlayerBean player;
        public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
    }
}
