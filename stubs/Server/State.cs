// Stand-in for the game's server: the in-memory state GameServer keeps (devices, players, battles).
// It is not the real server: nothing is stored on disk, and a new GameServer starts empty.
using System.Collections.Generic;
using game;

public partial class GameServer
{
	public class DeviceState
	{
		public string dCode;
		public string pCode = "";
		public string google = "";
	}

	public class PlayerState
	{
		public string pcode;
		public string alias = "";
		public string facebook = "";
		public string hello = "";
		public int level = 1, exp, gold, food, tactic, cash, rank, level_up;
		public float x = 256f, y = 256f;		// 256,256: castle not placed yet
		public double shield_end, raid_end;
		public string defense_time = "";
		public List<BuildingBean> buildings = new List<BuildingBean>();
		public Dictionary<int, double> ends = new Dictionary<int, double>();	// bid -> end of its build, upgrade, production round or head trainee
		public HashSet<int> known = new HashSet<int>();			// bids the client holds (others go out as unlocked)
		public HashSet<int> completed = new HashSet<int>();		// bids completed since the last reply
		public Dictionary<int, int> units = new Dictionary<int, int>();	// utid -> count
		public Dictionary<string, Achieve> achieves = new Dictionary<string, Achieve>();
		public Dictionary<int, double> shop_ends = new Dictionary<int, double>();	// shop tid -> end of its reuse time
		public List<string> friends = new List<string>();		// facebook ids
		public Dictionary<string, int> sent = new Dictionary<string, int>();	// friend pcode -> troops sent on sent_day
		public int sent_day;
		public double login;		// server time of its last login
		public List<MapProp> props = new List<MapProp>();
		public Battle battle;		// the attack this player has under way
		public int next_bid = 1;
	}

	public class Battle
	{
		public string start;
		public double time;
		public PlayerState attacker, defender;	// defender null for the NPC
		public CastlerInfo target;				// the defender as it was at the ready
		public NPCInfo npc;
		public List<string> events = new List<string>();
		public bool ended, revenge;
		public int state, stars, rank, gold, food, tactic;
		public List<ForceInfo> used = new List<ForceInfo>();
	}
}
