using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;


namespace game
{
	// 1. 공통 프로토콜
	// 2. 설정 모델 프로토콜

	// 1 공통 ...................................................
	[Serializable]
	public class ProtocolHeader
	{
		/// <summary>
		/// The XML serializer reads public fields by name, so renaming any field here changes the
		/// element name it expects from the server.
		/// </summary>
		public int success = 0;
		public int dayupdated = 0;
		/// <summary>
		/// Stays an empty string when the element is absent, so callers can test it without a null
		/// check.
		/// </summary>
		public string modeltime = "";		// xml 설정(model class)을 읽어온 시각
	}

	// device login
	public class DeviceBean 
	{
		public string dCode = "";
		public string dPCode = "";
		public string dGoogle = "";
		public string dFaceBook = "";
	}

	// server checking
	public class CheckServer : ProtocolHeader
	{
		/// <summary>
		/// Only the values 0 and 1 are described, so treat any other value as unknown.
		/// </summary>
		public int open = 0;	// 서버 오픈 상태 (0:오프 1:온)
		public string notice;	// 게임 공지
	}

	// Insert device login id
	public class InsertDevice : ProtocolHeader
	{
		public string dCode = "";	// AI code
	};

	// App on Device login
	public class LoginDevice : ProtocolHeader
	{
		/// <summary>
		/// The attribute names the XML element "DeviceBean" instead of "device", so the server must
		/// use the type name as the tag.
		/// </summary>
		[XmlElement("DeviceBean")] public DeviceBean device;
	};

	// 게임에서 나갈 때 사운드 저장시 호출
	public class LeaveDevice : ProtocolHeader
	{
		/// <summary>
		/// This request carries the player only for saving sound settings when leaving, and no
		/// building or unit lists.
		/// </summary>
		[XmlElement("PlayerBean")] public PlayerBean player;
	}

	// google store login id in profile on app
	public class InsertGoogle : ProtocolHeader  
	{
		[XmlElement("DeviceBean")] public DeviceBean device;
	};

	// new player create
	public class InsertPlayer : ProtocolHeader
	{
		public string pCode = "";	// AI code
	};

	// Player status
	public class PlayerBean 
	{
		public int pLevel = -1;
		public int pExp = -1;
		public int pGold = -1;
		public int pCash = -1;
		public int pFood = -1;
		public int pTactic = -1;
		public int pRankPoint = -1;
        /// <summary>
        /// Unlike the resource counts, these start at 0, so a missing element cannot be told apart
        /// from a zero value.
        /// </summary>
        public float pShield = 0;
        public int pLevelUp = 0;
		public int pDayUpdate = 0;
		public int pMaxGold = -1;
        public int pMaxFood = -1;
        public int pMaxTactic = -1;
		public string pDefenseTime = "";
	};

	// Player get a status
	public class LoginPlayer : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public string last_login;
		public string alias;
		public string facebook;
		public string hello;
		public string custom;
        public float x;
        public float y;
        public float plundring = 0;
		/// <summary>
		/// The lists start empty, so an absent or empty list element gives an empty list rather
		/// than null.
		/// </summary>
		public List<FriendBean> friends = new List<FriendBean>();
		public List<BuildingBean> buildings = new List<BuildingBean>();
        public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
		public List<Achieve> achieves = new List<Achieve>();
	};

	/// <summary>
	/// This carries the same player and lists as the login reply, without the profile, position or
	/// friends.
	/// </summary>
	public class PingPlayer : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}
};
