/*
 * Message type holding one NPCInfo element, written under that name, beside the PlayerBean element
 * and the common lists.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
    /// <summary>
    /// [Serializable] lets Unity's serializer handle NPCInfo; XmlSerializer does not need the
    /// attribute.
    /// </summary>
    [Serializable]
    public class NPCInfo
    {
        public int gid;
        public int btid;
        public float x;
        public float y;
        public int gold;
        public int food;
        public List<TowerInfo> towers = new List<TowerInfo>();
        public List<ForceInfo> forces = new List<ForceInfo>();
    }
    public class PlunderNPCReady : ProtocolHeader
    {
        [XmlElement("PlayerBean")]
        public PlayerBean player;
        [XmlElement("NPCInfo")]
        public NPCInfo npc;
        public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
    }
}
