/*
 * XML-serializable message on top of ProtocolHeader: the player field is written as a PlayerBean
 * element, and five lists carry building, unlocked building, unit, research and achievement
 * records.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    public class AchieveAcquire : ProtocolHeader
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
