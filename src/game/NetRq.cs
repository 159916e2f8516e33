/*
 * Declares the message types for map browsing, building, troop training, plundering and builder
 * purchases. Most are ProtocolHeader subclasses that repeat one payload shape: a player element
 * named PlayerBean plus five lists for buildings, unlocked buildings, units, researches and
 * achievements. Each list is created empty, so an absent element leaves an empty list, not null.
 * Message-specific fields sit beside that shape, such as the quad and map rows in MapCastles, the
 * castler in PlunderReady or the logs in the two log messages. MapCastle, AtkCastle, CastlerInfo,
 * ForceInfo and PlunderResult are the row types these messages hold.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
	// 우리성 맵
	public class MapCastle
	{
		public string pcode;
		public string alias;
		public string facebook;
		/// <summary>
		/// online starts at 0, so a payload without it reads as 0.
		/// </summary>
		public int online = 0;
		public int level;
		public int tid;	// base tid
		public float x;
		public float y;
		public int cnt;
		public int zoom;
	}

	// 우리성 프랍
	public class MapProp
	{
		public int idx;
		public int tid;
		public float x;
		public float y;
		public int cnt;
	}

	public class QuadInfo
	{
		public float x;
		public float y;
		/// <summary>
		/// radius is a double while the other coordinates are floats, so arithmetic mixing them
		/// yields a double that needs a cast before it is stored back into a float.
		/// </summary>
		public double radius;
		public float qx;
		public float qy;
		public float qdx;
		public float qdy;
		public int depth;
		public int zoom;
	}

	// use in map scroll event
	public class SetCastlePos : ProtocolHeader
	{
		/// <summary>
		/// XmlElement names the element PlayerBean rather than player. Unlike the other messages
		/// this one carries only the player and the x and y position, with no state lists.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public float x;
		public float y;
	}

	public class MapCastles : ProtocolHeader
	{
		// line of quad data
		[XmlElement("PlayerBean")] public PlayerBean player;
		/// <summary>
		/// quad is serialized under the name QuadInfo. castles and props hold the map rows, and the
		/// last five lists repeat the shared state payload.
		/// </summary>
		[XmlElement("QuadInfo")] public QuadInfo quad;
		public List<MapCastle> castles = new List<MapCastle>();
		public List<MapProp> props = new List<MapProp>();
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// 재화 구매 resource buy
	public class BuyResources : ProtocolHeader
	{
		/// <summary>
		/// The fields match the other state messages; the class name, which XmlSerializer uses as
		/// the default root element name, is what tells it apart.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	/// <summary>
	/// Declares exactly the same fields as BuyResources; only the type name differs.
	/// </summary>
	public class BuyShopResources : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}


	// 건축물 강화 for SelectedFacility *NEW
	public class BuildingUpgrade : ProtocolHeader
	{
		/// <summary>
		/// Public fields are written in declaration order, and every message from here down keeps
		/// the same order for the shared lists.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// 건축 취소 : cancel building build
	public class BuildingCancel : ProtocolHeader
	{
		/// <summary>
		/// Same shared payload as BuildingUpgrade, with nothing added.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// force build building : 갔다넘 비용지불로 건축 강행
	public class BuildingEndNow : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// INSTALL BUILDING : 새 건축물 짓기
	public class BuildingBuild : ProtocolHeader
	{
		/// <summary>
		/// Carries no building position or type of its own; everything beyond the player arrives in
		/// the shared lists.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// 병력 생산(강화 제외) *NEW
	public class TroopsTrain : ProtocolHeader
	{
		/// <summary>
		/// The training state travels inside the BuildingBean lists rather than in a field of this
		/// message.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class TroopsTrainCancel : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class TroopsTrainEndNow : ProtocolHeader	//gem
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// initiate atk castle info
    public class AtkCastle
	{
		/// <summary>
		/// Shares pcode, alias, facebook, level, btid, x and y with CastlerInfo, which adds
		/// resource amounts and the tower and troop lists.
		/// </summary>
		public string pcode;
		public string alias;
		public string facebook;
		public int level;
		public int btid;
		public float x;	// for atkmap 요새 이미지 위치 재현
		public float y;
	}

	// npc facilities
	public class AtkNPC
	{
		public int gid;	// type
		public int btid;	// tid
	}

	public class AtkCastles : ProtocolHeader
	{
		/// <summary>
		/// castles and npcs hold the target rows; the remaining lists repeat the shared state
		/// payload.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<AtkCastle> castles = new List<AtkCastle>();
		public List<AtkNPC> npcs = new List<AtkNPC>();
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}


	// 공격준비 (from me)
	[Serializable]
	public class CastlerInfo
	{
		/// <summary>
		/// The resource and max amounts below default to 0, so missing fields read as zero, unlike
		/// PlayerBean whose amounts default to -1.
		/// </summary>
		public string pcode;
		public string alias;
		public string facebook;
		public int level;
		public int btid;
		public float x;	// for atkmap 요새 이미지 위치 재현
		public float y;
		public int gold = 0;
		public int food = 0;
		public int tactic = 0;
		public int rankpoint = 0;
		public float atkbuff;
		public int max_gold = 0;
		public int max_food = 0;
		public int max_tactic = 0;
		// Defenser Castle Element
		public List<TowerInfo> towers = new List<TowerInfo>();
		/// <summary>
		/// forces and allies both hold ForceInfo rows, so one row type serves both lists.
		/// </summary>
		public List<ForceInfo> forces = new List<ForceInfo>();
		public List<ForceInfo> allies = new List<ForceInfo>();
	}

	[Serializable]
	public class TowerInfo
	{
		public int btid;	// multi tower tid
		public int slot;	// multi tower slot location
	}

	[Serializable]
	public class ForceInfo
	{
		public int ubase_tid;	// 색깔 찾기위한 base tid
		public int ureal_tid;	// 유닛 절성 정보
		public int ucount;		// 유닛 수량
		/// <summary>
		/// remain and model are marked NonSerialized, so formatters that honor it skip them; remain
		/// has no initializer and starts at 0.
		/// </summary>
		[NonSerialized]
		public int remain;		// 전투중 수량
		[NonSerialized]
		public UnitLevelModel model;	// ubase model info
	}

	public class PlunderReady : ProtocolHeader
	{	
		[XmlElement("PlayerBean")] public PlayerBean player;
		/// <summary>
		/// ready defaults to 0 when the element is absent.
		/// </summary>
		public int ready = 0;	// plunder ready confirm
		/// <summary>
		/// castler is serialized under the name CastlerInfo.
		/// </summary>
		[XmlElement("CastlerInfo")] public CastlerInfo castler;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class PlunderCancel : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class PlunderEvent : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	// 건설동의 구매 
	public class BuyBuilders : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class PlunderResult
	{
		/// <summary>
		/// Started, End and Revenged are the three int codes held in state, and a new PlunderResult
		/// starts as Started (0).
		/// </summary>
		public const int Started = 0;	// 공격중
		public const int End = 1;		// 공격완료
		public const int Revenged = 2;	// 복수완료
		public string pcode;
		public string alias;
		public int level = 0;
		public float atkbuff = 0;
		public int stars;
		public int rank = 0;
		public int gold;
		public int food;
		public int tactic;
		/// <summary>
		/// start is kept as a string and past as an int, so no date parsing happens in this type.
		/// </summary>
		public string start;
		public int past;
		public int state = Started;	// 0:시작 1:완료 2:복수완료
		//for Atk logs only
		public int revenge = 0;		// 복수가능 몇시간 후 flag 준비
		/// <summary>
		/// units holds ForceInfo rows, the same row type CastlerInfo uses for forces and allies.
		/// </summary>
		public List<ForceInfo> units = new List<ForceInfo>();
	}

	public class PlunderAtkLogs : ProtocolHeader
    {
		[XmlElement("PlayerBean")] public PlayerBean player;
		/// <summary>
		/// logs holds PlunderResult rows. PlunderDefLogs declares the same fields, so only the root
		/// element name separates the two messages.
		/// </summary>
		public List<PlunderResult> logs = new List<PlunderResult>();
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class PlunderDefLogs : ProtocolHeader
    {
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<PlunderResult> logs = new List<PlunderResult>();
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class PlunderReplay : ProtocolHeader
    {
		[XmlElement("PlayerBean")] public PlayerBean player;
		/// <summary>
		/// replay is one string; this type does not describe any structure inside it.
		/// </summary>
		public string replay;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}

	public class PlunderRevenge : ProtocolHeader
    {
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}
}
