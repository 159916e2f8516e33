/*
 * Message type that adds a single hello string to the common payload of a PlayerBean element and
 * the building, unit, research and achievement lists.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    public class GetHello : ProtocolHeader
    {
        [XmlElement("PlayerBean")]
        public PlayerBean player;
        public string hello;

        public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
    }
}
