/*
 * Message type that carries a list of FriendBean records alongside the common payload of a
 * PlayerBean element and the building, unlocked building, unit, research and achievement lists.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    /// <summary>
    /// One friend record as plain public fields, which XmlSerializer writes as child elements of
    /// the same names.
    /// </summary>
    public class FriendBean
    {
        public string pcode;
        public string alias;
        public string facebook;
        public int level;
        public int rank;
        public float x;
        public float y;
        public int send;
        public float reset;
        public float lastlogin;
        public int castle;
        public int troops;
    }

    public class FriendUpdate : ProtocolHeader
    {
        [XmlElement("PlayerBean")]
        public PlayerBean player;
        public List<FriendBean> friends = new List<FriendBean>();

        public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
    }
}
