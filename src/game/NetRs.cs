/*
 * Carries news: NewsModel holds one item with locale, icon, height, title and body. CheckNews
 * returns a list of these alongside the player and the building, unit, research and achievement
 * lists that other messages also carry.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace game
{
	public class NewsModel
    {
	    public int ngid;				//ngid:0
	    public string nlocale;			//"en_US":1
	    public string nicon;			//image url:2
	    public int nheight;				//height:3
	    public string ntitle;			//subject:4
	    public string ntext;			//body:5
	}

	public class CheckNews : ProtocolHeader
	{
		[XmlElement("PlayerBean")] public PlayerBean player;
		public List<NewsModel> news = new List<NewsModel>();
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public List<BuildingBean> unlocked = new List<BuildingBean>();
        public List<UnitBean> units = new List<UnitBean>();
        public List<ResearchBean> researchs = new List<ResearchBean>();
        public List<Achieve> achieves = new List<Achieve>();
	}
} 
