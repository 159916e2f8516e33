// Stand-in for the game's server: a plain in-memory server on a loopback port. It answers the client's
// POST /game/GameAction.do by ActionCode with the project's own reply classes (root element = class name,
// no namespace attributes) or with <SvrError>. It is not the real server: its state lives in memory
// (State.cs) and its model data is its own (models.xml, in the Models reply's own XML form).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using game;
using misc;

public partial class GameServer
{
	// Test hooks: plain settings the answers are made from.
	public int Open = 1;						// CheckServer.open; anything but 1 is maintenance
	public string Notice = "Welcome to the stand-in server.";
	public string MinAppVersion;				// a client whose APP-Version is lower gets "low_app_version"
	public string StoreUrl = "https://store.example/app";	// the store link sent with "low_app_version"
	public string ModelTime;					// sent in every reply; changing it makes clients reload

	public const string STANDIN = "P-STANDIN";	// the stand-in castle every player can attack
	const double DAY = 86400;					// friends' daily sends start again when the server's day turns
	public readonly Dictionary<string, DeviceState> Devices = new Dictionary<string, DeviceState>();
	public readonly Dictionary<string, PlayerState> Players = new Dictionary<string, PlayerState>();
	public readonly List<Battle> Battles = new List<Battle>();

	// The achievements the client reads (its leaderboards, the profile's best rank, production); a player holds these and those of the model data.
	static readonly string[] ACHIEVE_KEYS = { "bestrank", "ut", "cprop", "plwin", "pldwin", "gldpd", "fdpd", "ttpd" };

	// The 22 Models lists in the order of their idx.
	static readonly string[] MODEL_LISTS = { "values", "exps", "buildings", "builders", "castles", "produces", "storages",
		"academies", "unitlevels", "camps", "forges", "stats", "attribs", "attacks", "bullets", "damages", "enchants",
		"rankscores", "achieves", "props", "shops", "towers" };

	readonly Models _models;
	readonly List<NewsModel> _news;
	readonly Dictionary<string, Func<NameValueCollection, PlayerState, object>> _actions;
	HttpListener _listener;
	int _serial;
	double _now;
	readonly Dictionary<string, double[]> _clocks = new Dictionary<string, double[]>();	// game -> { its time, server time then, its last time }

	// Server time, in seconds: it keeps time with the games. Each request carries its game's time
	// (X-Game-Clock: "<game> <seconds>"); server time moves on to where that game's time has gone
	// since it was first seen, or since it started over (an engine reset), and never back.
	public double Now { get { return _now; } }

	void Tick(string clock)
	{
		string[] w = (clock ?? "").Split(' ');
		double t;
		if (w.Length != 2 || !double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out t))
			return;
		double[] c;
		if (!_clocks.TryGetValue(w[0], out c) || t < c[2])
			_clocks[w[0]] = c = new double[] { t, _now, t };
		c[2] = t;
		_now = Math.Max(_now, c[1] + t - c[0]);
	}

	public static GameServer Start(int port)
	{
		var server = new GameServer();
		server._listener = new HttpListener();
		server._listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		server._listener.Start();
		new Thread(server.Serve) { IsBackground = true, Name = "GameServer" }.Start();
		return server;
	}

	// Puts a player's base under raid for that many seconds, as if someone were attacking it.
	public void Raid(string pcode, float seconds)
	{
		lock (this) Players[pcode].raid_end = Now + seconds;
	}

	GameServer()
	{

		string text;
		using (var s = typeof(GameServer).Assembly.GetManifestResourceStream("models.xml"))
		using (var r = new StreamReader(s))
			text = r.ReadToEnd();
		_models = (Models)new XmlSerializer(typeof(Models)).Deserialize(new StringReader(text));
		// The news list sits in the same file; the Models class has no field for it.
		_news = ((CheckNews)new XmlSerializer(typeof(CheckNews), new XmlRootAttribute("Models")).Deserialize(new StringReader(text))).news;
		ModelTime = _models.modeltime;

		var s_castle = NewPlayer("Stand-in");
		Players.Remove(s_castle.pcode);
		s_castle.pcode = STANDIN;
		s_castle.level = 2;
		s_castle.x = 127f;
		s_castle.y = 37.5f;
		s_castle.gold = s_castle.food = 3000;
		s_castle.rank = 100;
		s_castle.hello = "Come and get it.";
		CastleOf(s_castle).btid = 102;
		Unlock(s_castle);
		int slot = 0;
		foreach (var b in s_castle.buildings)
		{
			b.bstate = (int)BuildState.Normal;
			if (IsTower(b.btype) && slot < 2) b.slot = slot++;
		}
		s_castle.units[10100] = 4;
		s_castle.units[10200] = 2;
		Players[STANDIN] = s_castle;

		_actions = new Dictionary<string, Func<NameValueCollection, PlayerState, object>>
		{
			{ "CheckServer", (f, p) => new CheckServer { success = 1, modeltime = ModelTime, open = Open, notice = Notice } },
			{ "Models", ModelsAction },
			{ "InsertDevice", (f, p) => { var d = NewDevice(); return new InsertDevice { success = 1, modeltime = ModelTime, dCode = d.dCode }; } },
			{ "LoginDevice", (f, p) => Devices.TryGetValue(f["deviceCode"] ?? "", out var d)
				? new LoginDevice { success = 1, modeltime = ModelTime, device = DeviceBean(d) } : Error("nodevice") },
			{ "LoginGoogle", (f, p) => Devices.Values.FirstOrDefault(d => d.google.Length > 0 && d.google == f["googleCode"]) is DeviceState d
				? new LoginDevice { success = 1, modeltime = ModelTime, device = DeviceBean(d) } : Error("nogoogle") },
			{ "InsertGoogle", InsertGoogleAction },
			{ "InsertPlayer", InsertPlayerAction },
			{ "LoginPlayer", LoginPlayerAction },
			{ "PingPlayer", (f, p) => Reply<PingPlayer>(p) },
			{ "CastleSetPosition", (f, p) => { p.x = F(f["x"]); p.y = F(f["y"]); var r = Reply<SetCastlePos>(p); r.x = p.x; r.y = p.y; return r; } },
			{ "SearchMapCastles", MapCastlesAction },
			{ "SearchMapGetHello", (f, p) => { var r = Reply<GetHello>(p); r.hello = Players.TryGetValue(f["tpcode"] ?? "", out var t) ? t.hello : ""; return r; } },
			{ "SearchMapSetHello", (f, p) => { p.hello = f["message"] ?? ""; return Reply<SetHello>(p); } },
			{ "PropClear", PropClearAction },
			{ "BuyResources", (f, p) => { BuyGoods(p, new[] { I(f["type1"]), I(f["type2"]), I(f["type3"]) }, new[] { I(f["value1"]), I(f["value2"]), I(f["value3"]) }); return Reply<BuyResources>(p); } },
			{ "BuyShopResources", (f, p) => { BuyGoods(p, new[] { I(f["type"]) }, new[] { I(f["value"]) }); return Reply<BuyShopResources>(p); } },
			{ "BuildingBuild", (f, p) => { Build(p, Find(p, I(f["bid"]))); return Reply<BuildingBuild>(p); } },
			{ "BuildingUpgrade", (f, p) => { Upgrade(p, Find(p, I(f["bid"]))); return Reply<BuildingUpgrade>(p); } },
			{ "BuildingCancel", (f, p) => { Cancel(p, Find(p, I(f["bid"]))); return Reply<BuildingCancel>(p); } },
			{ "BuildingEndNow", (f, p) => { EndNow(p, Find(p, I(f["bid"]))); return Reply<BuildingEndNow>(p); } },
			{ "BuyBuilders", (f, p) => { BuyBuilder(p); return Reply<BuyBuilders>(p); } },
			{ "BuildingTowerDeploy", (f, p) => { Deploy(p, Find(p, I(f["bid"])), I(f["slot"])); return Reply<TowerDeploy>(p); } },
			{ "TroopsTrain", (f, p) => { Train(p, f["queue"] ?? ""); return Reply<TroopsTrain>(p); } },
			{ "TroopsTrainCancel", (f, p) => { TrainCancel(p, Find(p, I(f["bid"])), I(f["idx"]), I(f["tid"]), I(f["cnt"])); return Reply<TroopsTrainCancel>(p); } },
			{ "TroopsTrainEndNow", (f, p) => { TrainEndNow(p, Find(p, I(f["bid"]))); return Reply<TroopsTrainEndNow>(p); } },
			{ "SearchMapAttackable", AttackableAction },
			{ "PlunderReady", PlunderReadyAction },
			{ "PlunderNPCReady", PlunderNPCReadyAction },
			{ "PlunderCancel", (f, p) => { CancelBattle(p); return Reply<PlunderCancel>(p); } },
			{ "PlunderEvent", (f, p) => { Events(p, f["contents"]); return Reply<PlunderEvent>(p); } },
			{ "PlunderNPCEvent", (f, p) => { Events(p, f["contents"]); return Reply<PlunderEvent>(p); } },
			{ "PlunderAtkLogs", (f, p) => { var r = Reply<PlunderAtkLogs>(p); r.logs = Logs(p, true); return r; } },
			{ "PlunderDefLogs", (f, p) => { var r = Reply<PlunderDefLogs>(p); r.logs = Logs(p, false); return r; } },
			{ "PlunderReplay", (f, p) => { var b = FindBattle(f["attacker"], f["start"]); var r = Reply<PlunderReplay>(p); r.replay = b == null ? "" : string.Join(",", b.events); return r; } },
			{ "PlunderRevenge", RevengeAction },
			{ "CheckNews", (f, p) => { var r = Reply<CheckNews>(p); r.news = _news.Where(n => n.nlocale.Length == 0 || n.nlocale == f["locale"]).ToList(); return r; } },
			{ "AchieveAcquire", (f, p) => { Acquire(p, I(f["tid"])); return Reply<AchieveAcquire>(p); } },
			{ "BuyShopLogs", (f, p) => { var r = Reply<BuyShopLogs>(p); r.shops = p.shop_ends.Where(e => e.Value > Now).Select(e => new ShopBean { stid = e.Key, stime = (float)(e.Value - Now) }).ToList(); return r; } },
			{ "BuyShopItem", BuyShopItemAction },
			// The stand-in holds no store to check a purchase against, so it never grants one.
			{ "BuyShopGoogleItem", (f, p) => Error("purchase_unverified") },
			{ "FacebookUpdate", (f, p) => { p.facebook = f["facebookid"] ?? ""; return Reply<FacebookUpdate>(p); } },
			{ "FriendUpdate", FriendUpdateAction },
			{ "FriendSendTroops", (f, p) => { SendTroop(p, f["fpcode"] ?? "", I(f["utid"])); return Reply<SendTroops>(p); } },
			{ "AliasUpdate", (f, p) => { p.alias = f["alias"] ?? ""; return Reply<AliasUpdate>(p); } },
		};
	}

	///////////////////////////////////////
	// HTTP
	///////////////////////////////////////
	void Serve()
	{
		while (true)
		{
			HttpListenerContext ctx;
			try { ctx = _listener.GetContext(); } catch (Exception) { return; }
			try
			{
				string text;
				using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
					text = r.ReadToEnd();
				byte[] body;
				if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath == "/game/GameAction.do")
				{
					lock (this)
					{
						Tick(ctx.Request.Headers["X-Game-Clock"]);
						body = Act(HttpUtility.ParseQueryString(text));
					}
					ctx.Response.ContentType = "text/xml; charset=utf-8";
				}
				else
				{
					body = new byte[0];
					ctx.Response.StatusCode = 404;
				}
				ctx.Response.ContentLength64 = body.Length;
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
		}
	}

	byte[] Act(NameValueCollection form)
	{
		object reply;
		try
		{
			PlayerState p = null;
			var code = form["ActionCode"] ?? "";
			if (MinAppVersion != null && Older(form["APP-Version"], MinAppVersion))
				reply = new SvrError { err_msg = "low_app_version", google = StoreUrl };
			else if (!_actions.ContainsKey(code))
				reply = Error("unknown_action");
			else if (form["playerCode"] != null && !Players.TryGetValue(form["playerCode"], out p))
				reply = Error("noplayer");
			else
			{
				if (p != null) Tick(p);
				reply = _actions[code](form, p);
			}
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e);
			reply = Error("server_error");
		}

		var ns = new XmlSerializerNamespaces();
		ns.Add("", "");
		using (var ms = new MemoryStream())
		{
			using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				new XmlSerializer(reply.GetType()).Serialize(w, reply, ns);
			return ms.ToArray();
		}
	}

	static SvrError Error(string msg)
	{
		return new SvrError { err_msg = msg };
	}

	static bool Older(string version, string min)
	{
		Version a, b;
		if (Version.TryParse(version ?? "", out a) && Version.TryParse(min, out b)) return a < b;
		return string.CompareOrdinal(version ?? "", min) < 0;
	}

	static int I(string s)
	{
		int v;
		return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
	}

	static float F(string s)
	{
		float v;
		return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
	}

	///////////////////////////////////////
	// Replies
	///////////////////////////////////////

	// A reply with the player state every reply class of the player carries: the player, the
	// buildings the client holds (changed ones are all sent), the new ones as unlocked, units,
	// researchs and achieves.
	T Reply<T>(PlayerState p) where T : ProtocolHeader, new()
	{
		var r = new T { success = 1, modeltime = ModelTime };
		var t = typeof(T);
		t.GetField("player")?.SetValue(r, PlayerBean(p));
		p.level_up = 0;
		if (t.GetField("buildings") == null) return r;

		var held = new List<BuildingBean>();
		var added = new List<BuildingBean>();
		foreach (var b in p.buildings)
			(p.known.Contains(b.bid) ? held : added).Add(Bean(p, b));
		p.known.UnionWith(added.Select(b => b.bid));
		p.completed.Clear();
		t.GetField("buildings").SetValue(r, held);
		t.GetField("unlocked").SetValue(r, added);
		t.GetField("units").SetValue(r, p.units.Select(u => new UnitBean { utid = u.Key, ucount = u.Value, realtid = u.Key }).ToList());
		t.GetField("achieves").SetValue(r, p.achieves.Values.ToList());
		return r;
	}

	PlayerBean PlayerBean(PlayerState p)
	{
		return new PlayerBean {
			pLevel = p.level, pExp = p.exp, pGold = p.gold, pCash = p.cash, pFood = p.food, pTactic = p.tactic,
			pRankPoint = p.rank, pShield = (float)Math.Max(0, p.shield_end - Now), pLevelUp = p.level_up,
			pMaxGold = MaxOf(p, Goods.Gold), pMaxFood = MaxOf(p, Goods.Food), pMaxTactic = MaxOf(p, Goods.Tactic),
			pDefenseTime = p.defense_time };
	}

	BuildingBean Bean(PlayerState p, BuildingBean b)
	{
		double end;
		p.ends.TryGetValue(b.bid, out end);
		return new BuildingBean {
			bid = b.bid, btype = b.btype, btid = b.btid, bstate = b.bstate, bstatetime = (float)Math.Max(0, end - Now),
			bcompleted = p.completed.Contains(b.bid) ? 1 : 0, forgetid = b.forgetid, allies = b.allies, slot = b.slot,
			queue = b.queue.Select(q => new TrainingEntry { tid = q.tid, count = q.count }).ToList() };
	}

	DeviceBean DeviceBean(DeviceState d)
	{
		PlayerState p;
		Players.TryGetValue(d.pCode, out p);
		return new DeviceBean { dCode = d.dCode, dPCode = d.pCode, dGoogle = d.google, dFaceBook = p == null ? "" : p.facebook };
	}

	///////////////////////////////////////
	// Model look-ups
	///////////////////////////////////////
	BuildingModel BModel(int tid) { return _models.buildings.FirstOrDefault(m => m.tid == tid); }
	UnitLevelModel UModel(int tid) { return _models.unitlevels.FirstOrDefault(m => m.tid == tid); }
	CastleModel CModel(int btid) { var bm = BModel(btid); return _models.castles.FirstOrDefault(m => m.tid == bm.functiontid); }
	int Value(string name) { return _models.values.First(v => v.name == name).num; }
	static bool IsTower(int btype)
	{
		return btype == (int)BuildType.BalistaTower || btype == (int)BuildType.CannonTower
			|| btype == (int)BuildType.AirTower || btype == (int)BuildType.DragonTower;
	}

	///////////////////////////////////////
	// Players and devices
	///////////////////////////////////////
	DeviceState NewDevice()
	{
		var d = new DeviceState { dCode = "D" + (++_serial) };
		Devices[d.dCode] = d;
		return d;
	}

	PlayerState NewPlayer(string alias)
	{
		var p = new PlayerState { pcode = "P" + (++_serial), gold = 1000, food = 1000, cash = 100 };
		p.alias = string.IsNullOrEmpty(alias) ? "Guest" + _serial : alias;
		p.buildings.Add(new BuildingBean { bid = p.next_bid++, btype = (int)BuildType.Sham, btid = 1, bstate = (int)BuildState.Normal });
		p.buildings.Add(new BuildingBean { bid = p.next_bid++, btype = (int)BuildType.Castle, btid = 101, bstate = (int)BuildState.Normal });
		Unlock(p);
		// A new player starts with everything but its towers built.
		foreach (var b in p.buildings)
			if (!IsTower(b.btype)) b.bstate = (int)BuildState.Normal;
		foreach (var name in ACHIEVE_KEYS.Concat(_models.achieves.Select(m => m.type)))
			if (!p.achieves.ContainsKey(name)) p.achieves[name] = new Achieve { name = name };
		Players[p.pcode] = p;
		return p;
	}

	BuildingBean CastleOf(PlayerState p)
	{
		return p.buildings.First(b => b.btype == (int)BuildType.Castle);
	}

	BuildingBean Find(PlayerState p, int bid)
	{
		return p.buildings.FirstOrDefault(b => b.bid == bid);
	}

	object InsertGoogleAction(NameValueCollection f, PlayerState p)
	{
		DeviceState d;
		if (!Devices.TryGetValue(f["deviceCode"] ?? "", out d)) d = NewDevice();
		d.google = f["googleCode"] ?? "";
		return new InsertGoogle { success = 1, modeltime = ModelTime, device = DeviceBean(d) };
	}

	object InsertPlayerAction(NameValueCollection f, PlayerState _)
	{
		var p = NewPlayer(f["alias"]);
		DeviceState d;
		if (Devices.TryGetValue(f["dCode"] ?? "", out d)) d.pCode = p.pcode;
		return new InsertPlayer { success = 1, modeltime = ModelTime, pCode = p.pcode };
	}

	object LoginPlayerAction(NameValueCollection f, PlayerState p)
	{
		if (p == null) return Error("noplayer");
		// The client replaces its buildings with this list.
		p.known = new HashSet<int>(p.buildings.Select(b => b.bid));
		p.login = Now;
		var r = Reply<LoginPlayer>(p);
		r.plundring = (float)Math.Max(0, p.raid_end - Now);
		r.last_login = "";
		r.alias = p.alias;
		r.facebook = p.facebook;
		r.hello = p.hello;
		r.custom = p.pcode;
		r.x = p.x;
		r.y = p.y;
		r.friends = Friends(p);
		return r;
	}

	object ModelsAction(NameValueCollection f, PlayerState p)
	{
		int idx = I(f["idx"]);
		if (idx < 0 || idx >= MODEL_LISTS.Length) return Error("noidx");
		var r = new Models { success = 1, modeltime = ModelTime, idx = idx };
		var field = typeof(Models).GetField(MODEL_LISTS[idx]);
		field.SetValue(r, field.GetValue(_models));
		return r;
	}

	///////////////////////////////////////
	// Time: finished builds complete, mines produce and academies train on the next request.
	///////////////////////////////////////
	void Tick(PlayerState p)
	{
		double now = Now;
		if (p.sent_day != (int)(now / DAY))
		{
			p.sent.Clear();
			p.sent_day = (int)(now / DAY);
		}
		foreach (var b in p.buildings.ToList())
		{
			double end;
			p.ends.TryGetValue(b.bid, out end);
			if ((b.bstate == (int)BuildState.Building || b.bstate == (int)BuildState.Upgrading) && end <= now)
				Complete(p, b);
			else if (b.bstate == (int)BuildState.Normal && (b.btype == (int)BuildType.GoldMine || b.btype == (int)BuildType.FoodOrchard))
				Produce(p, b, now);
			if (b.queue.Count == 0 || b.bstate != (int)BuildState.Normal) continue;
			if (!p.ends.ContainsKey(b.bid)) p.ends[b.bid] = now + UModel(b.queue[0].tid).needtime;
			while (b.queue.Count > 0 && p.ends[b.bid] <= now)
			{
				var t = b.queue[0];
				if (Occupied(p) + UModel(t.tid).capacity > Capacity(p))
				{
					p.ends[b.bid] = now;	// the camps are full: the head trainee waits at zero
					break;
				}
				p.units[t.tid] = p.units.GetValueOrDefault(t.tid) + 1;
				AddAchieve(p, "ut", 1);
				if (--t.count <= 0) b.queue.RemoveAt(0);
				if (b.queue.Count > 0) p.ends[b.bid] += UModel(b.queue[0].tid).needtime;
			}
		}
	}

	void Produce(PlayerState p, BuildingBean b, double now)
	{
		var pm = _models.produces.First(m => m.tid == BModel(b.btid).functiontid);
		double round = pm.getonce * 3600.0 / pm.pph;
		if (!p.ends.ContainsKey(b.bid)) p.ends[b.bid] = now + round;
		while (p.ends[b.bid] <= now)
		{
			var goods = (Goods)pm.gettype;
			int have = goods == Goods.Gold ? p.gold : p.food;
			if (have >= MaxOf(p, goods))
			{
				p.ends[b.bid] = now + round;
				break;
			}
			Give(p, goods, pm.getonce);
			AddAchieve(p, goods == Goods.Gold ? "gldpd" : "fdpd", pm.getonce);
			p.ends[b.bid] += round;
		}
	}

	// As on the client, a finished mine or orchard gives its batch at once and its next round counts from the end.
	void Complete(PlayerState p, BuildingBean b)
	{
		if (b.bstate == (int)BuildState.Upgrading) b.btid = BModel(b.btid).nexttid;
		b.bstate = (int)BuildState.Normal;
		double end = Math.Min(p.ends.GetValueOrDefault(b.bid), Now);
		p.ends.Remove(b.bid);
		p.completed.Add(b.bid);
		if (b.btype == (int)BuildType.Castle) Unlock(p);
		if (b.btype == (int)BuildType.GoldMine || b.btype == (int)BuildType.FoodOrchard)
		{
			p.ends[b.bid] = end;
			Produce(p, b, Now);
		}
	}

	// Adds, as unlocked, the buildings the castle's level allows beyond those the player has.
	void Unlock(PlayerState p)
	{
		var cm = CModel(CastleOf(p).btid);
		var caps = new Dictionary<BuildType, int> {
			{ BuildType.GoldMine, cm.maxgoldmine }, { BuildType.FoodOrchard, cm.maxorchard }, { BuildType.TacticLab, cm.maxlab },
			{ BuildType.GoldStorage, cm.maxgoldstorage }, { BuildType.FoodStorage, cm.maxfoodstorage }, { BuildType.TacticStorage, cm.maxtacticstorage },
			{ BuildType.Academy, cm.maxacademy }, { BuildType.Camp, cm.maxcamp }, { BuildType.Forge, cm.maxforge },
			{ BuildType.BalistaTower, cm.maxbalista }, { BuildType.CannonTower, cm.maxcannon }, { BuildType.AirTower, cm.maxairtower },
			{ BuildType.DragonTower, cm.maxdragon } };
		foreach (var cap in caps)
		{
			var first = _models.buildings.FirstOrDefault(m => m.type == (int)cap.Key && m.level == 1);
			if (first == null) continue;
			for (int n = p.buildings.Count(b => b.btype == (int)cap.Key); n < cap.Value; n++)
				p.buildings.Add(new BuildingBean { bid = p.next_bid++, btype = (int)cap.Key, btid = first.tid, bstate = (int)BuildState.Unlocked });
		}
	}

	///////////////////////////////////////
	// Goods
	///////////////////////////////////////
	int MaxOf(PlayerState p, Goods goods)
	{
		var type = goods == Goods.Gold ? BuildType.GoldStorage : goods == Goods.Food ? BuildType.FoodStorage : BuildType.TacticStorage;
		return p.buildings.Where(b => b.btype == (int)type && (b.bstate == (int)BuildState.Normal || b.bstate == (int)BuildState.Upgrading))
			.Sum(b => _models.storages.First(m => m.tid == BModel(b.btid).functiontid).maxvalue);
	}

	bool Has(PlayerState p, int type, int value)
	{
		switch ((Goods)type)
		{
		case Goods.Gold: return p.gold >= value;
		case Goods.Food: return p.food >= value;
		case Goods.Tactic: return p.tactic >= value;
		case Goods.Cash: case Goods.FreeCash: case Goods.PaidCash: return p.cash >= value;
		default: return true;
		}
	}

	// Gives (or, with a negative value, takes) goods; resources stop at the storages' capacity.
	void Give(PlayerState p, Goods goods, int value)
	{
		switch (goods)
		{
		case Goods.Gold: p.gold = Math.Max(0, Math.Min(p.gold + value, Math.Max(p.gold, MaxOf(p, goods)))); break;
		case Goods.Food: p.food = Math.Max(0, Math.Min(p.food + value, Math.Max(p.food, MaxOf(p, goods)))); break;
		case Goods.Tactic: p.tactic = Math.Max(0, Math.Min(p.tactic + value, Math.Max(p.tactic, MaxOf(p, goods)))); break;
		case Goods.Cash: case Goods.FreeCash: case Goods.PaidCash: p.cash += value; break;
		case Goods.Shield: p.shield_end = Math.Max(p.shield_end, Now) + value * 3600.0; break;
		case Goods.UserExp: AddExp(p, value); break;
		}
	}

	// Takes both costs when both can be paid.
	bool Pay(PlayerState p, int type1, int value1, int type2, int value2)
	{
		if (!Has(p, type1, value1) || !Has(p, type2, value2)) return false;
		Give(p, (Goods)type1, -value1);
		Give(p, (Goods)type2, -value2);
		return true;
	}

	void AddExp(PlayerState p, int value)
	{
		p.exp += value;
		ExpModel m;
		while ((m = _models.exps.FirstOrDefault(e => e.level == p.level)) != null && m.maxlevel != 1 && p.exp >= m.accexp)
		{
			p.level++;
			p.level_up = 1;
		}
	}

	void AddAchieve(PlayerState p, string name, int value)
	{
		Achieve a;
		if (p.achieves.TryGetValue(name, out a)) a.acc += value;
	}

	// Gems spent for resources: each gem buys GOODS_*_TO_CASH of the resource.
	void BuyGoods(PlayerState p, int[] types, int[] values)
	{
		if (values.Sum() > p.cash) return;
		for (int i = 0; i < types.Length; i++)
		{
			var goods = (Goods)types[i];
			int rate = goods == Goods.Gold ? Value("GOODS_GOLD_TO_CASH") : goods == Goods.Food ? Value("GOODS_FOOD_TO_CASH")
				: goods == Goods.Tactic ? Value("GOODS_TACTIC_TO_CASH") : 0;
			if (rate == 0 || values[i] <= 0) continue;
			p.cash -= values[i];
			Give(p, goods, values[i] * rate);
		}
	}

	// As the client prices it: a gem for each TIME_TO_CASH minutes, one more for a part of them.
	int RemainToCash(double seconds)
	{
		int sec = (int)seconds;
		int min = sec / 60;
		int cash = min / Value("TIME_TO_CASH");
		if (min == 0 || sec % 60 > 0 || min % Value("TIME_TO_CASH") > 0) cash++;
		return cash;
	}

	///////////////////////////////////////
	// Buildings
	///////////////////////////////////////
	bool FreeBuilder(PlayerState p)
	{
		int busy = p.buildings.Count(b => b.bstate == (int)BuildState.Building || b.bstate == (int)BuildState.Upgrading);
		return busy < p.buildings.Where(b => b.btype == (int)BuildType.Sham).Sum(b => b.btid);
	}

	bool Unlocked(PlayerState p, int type, int value)
	{
		switch ((UnlockType)type)
		{
		case UnlockType.UserLevel: return p.level >= value;
		case UnlockType.Building:
			var bm = BModel(value);
			return bm != null && p.buildings.Any(b => b.btype == bm.type && b.btid >= value);
		default: return true;
		}
	}

	void Build(PlayerState p, BuildingBean b)
	{
		if (b == null || b.bstate != (int)BuildState.Unlocked || !FreeBuilder(p)) return;
		var m = BModel(b.btid);
		if (!Pay(p, m.buy1type, m.buy1value, m.buy2type, m.buy2value)) return;
		b.bstate = (int)BuildState.Building;
		p.ends[b.bid] = Now + m.needtime;
	}

	void Upgrade(PlayerState p, BuildingBean b)
	{
		if (b == null || b.bstate != (int)BuildState.Normal || !FreeBuilder(p)) return;
		var n = BModel(BModel(b.btid).nexttid);
		if (n == null || !Unlocked(p, n.unlock1type, n.unlock1value) || !Unlocked(p, n.unlock2type, n.unlock2value)) return;
		if (!Pay(p, n.buy1type, n.buy1value, n.buy2type, n.buy2value)) return;
		b.bstate = (int)BuildState.Upgrading;
		p.ends[b.bid] = Now + n.needtime;
	}

	// Gives back 80% of what the build or upgrade cost, as the client shows.
	void Cancel(PlayerState p, BuildingBean b)
	{
		if (b == null || (b.bstate != (int)BuildState.Building && b.bstate != (int)BuildState.Upgrading)) return;
		var m = BModel(b.btid);
		if (b.bstate == (int)BuildState.Upgrading) m = BModel(m.nexttid);
		Give(p, (Goods)m.buy1type, (int)(m.buy1value * 0.8f));
		Give(p, (Goods)m.buy2type, (int)(m.buy2value * 0.8f));
		b.bstate = b.bstate == (int)BuildState.Building ? (int)BuildState.Unlocked : (int)BuildState.Normal;
		p.ends.Remove(b.bid);
	}

	void EndNow(PlayerState p, BuildingBean b)
	{
		if (b == null || (b.bstate != (int)BuildState.Building && b.bstate != (int)BuildState.Upgrading)) return;
		int cost = RemainToCash(p.ends[b.bid] - Now);
		if (p.cash < cost) return;
		p.cash -= cost;
		Complete(p, b);
	}

	void BuyBuilder(PlayerState p)
	{
		var sham = p.buildings.First(b => b.btype == (int)BuildType.Sham);
		var m = _models.builders.FirstOrDefault(x => x.tid == sham.btid + 1);
		if (m == null || (m.unlocktype == 1 && BModel(CastleOf(p).btid).level < m.unlockvalue) || p.cash < m.buyvalue) return;
		p.cash -= m.buyvalue;
		sham.btid++;
	}

	// A slot holds one tower; slot -1 withdraws the tower.
	void Deploy(PlayerState p, BuildingBean b, int slot)
	{
		if (b == null || !IsTower(b.btype)) return;
		foreach (var o in p.buildings)
			if (slot != -1 && o.slot == slot) o.slot = -1;
		b.slot = slot;
	}

	///////////////////////////////////////
	// Troops
	///////////////////////////////////////
	int Capacity(PlayerState p)
	{
		return p.buildings.Where(b => b.btype == (int)BuildType.Camp && b.bstate != (int)BuildState.Unlocked && b.bstate != (int)BuildState.Building)
			.Sum(b => _models.camps.First(m => m.tid == BModel(b.btid).functiontid).capacity);
	}

	int Occupied(PlayerState p)
	{
		return p.units.Sum(u => u.Value * UModel(u.Key).capacity);
	}

	// queue: "bid:tid:count" entries joined by ';'. Each entry is paid for and added to its academy's queue.
	void Train(PlayerState p, string queue)
	{
		foreach (var entry in queue.Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			var parts = entry.Split(':');
			if (parts.Length < 3) continue;
			var b = Find(p, I(parts[0]));
			int tid = I(parts[1]), count = I(parts[2]);
			var um = UModel(tid);
			if (b == null || b.btype != (int)BuildType.Academy || um == null || count <= 0) continue;
			int unlocked = BModel(b.btid).functiontid;
			if (!_models.academies.Any(a => a.tid <= unlocked && a.unlocktid == tid)) continue;
			if (!Pay(p, um.buy1type, um.buy1value * count, um.buy2type, um.buy2value * count)) continue;
			if (b.queue.Count == 0) p.ends[b.bid] = Now + um.needtime;
			if (b.queue.Count > 0 && b.queue[b.queue.Count - 1].tid == tid)
				b.queue[b.queue.Count - 1].count += count;
			else
				b.queue.Add(new TrainingEntry { tid = tid, count = count });
		}
	}

	void TrainCancel(PlayerState p, BuildingBean b, int idx, int tid, int cnt)
	{
		if (b == null || idx < 0 || idx >= b.queue.Count || b.queue[idx].tid != tid) return;
		var t = b.queue[idx];
		var um = UModel(tid);
		int n = Math.Min(cnt, t.count);
		Give(p, (Goods)um.buy1type, um.buy1value * n);
		Give(p, (Goods)um.buy2type, um.buy2value * n);
		t.count -= n;
		if (t.count > 0) return;
		b.queue.RemoveAt(idx);
		if (b.queue.Count == 0) p.ends.Remove(b.bid);
		else if (idx == 0) p.ends[b.bid] = Now + UModel(b.queue[0].tid).needtime;
	}

	// Only the trainees that fit in the camps finish, priced as the client prices them: the head's
	// remaining time first, up to the first entry of which no one fits.
	void TrainEndNow(PlayerState p, BuildingBean b)
	{
		if (b == null || b.queue.Count == 0) return;
		int room = Capacity(p) - Occupied(p);
		double remain = 0;
		var fit = new List<int>();
		for (int i = 0; i < b.queue.Count; i++)
		{
			var um = UModel(b.queue[i].tid);
			int n = Math.Min(b.queue[i].count, room / um.capacity);
			if (n <= 0) break;
			remain += i == 0 ? p.ends.GetValueOrDefault(b.bid, Now) - Now + um.needtime * (n - 1) : um.needtime * n;
			room -= n * um.capacity;
			fit.Add(n);
		}
		if (fit.Count == 0) return;
		int cost = RemainToCash(remain);
		if (p.cash < cost) return;
		p.cash -= cost;
		for (int i = fit.Count - 1; i >= 0; i--)
		{
			var t = b.queue[i];
			p.units[t.tid] = p.units.GetValueOrDefault(t.tid) + fit[i];
			AddAchieve(p, "ut", fit[i]);
			if ((t.count -= fit[i]) <= 0) b.queue.RemoveAt(i);
		}
		if (b.queue.Count == 0) p.ends.Remove(b.bid);
		else p.ends[b.bid] = Now + UModel(b.queue[0].tid).needtime;
	}

	// One unit goes to the friend's castle as an ally.
	void SendTroop(PlayerState p, string fpcode, int utid)
	{
		PlayerState f;
		if (!Players.TryGetValue(fpcode, out f) || p.units.GetValueOrDefault(utid) <= 0) return;
		var castle = CastleOf(f);
		int allies = castle.allies.Split(':', StringSplitOptions.RemoveEmptyEntries).Length;
		if (p.sent.GetValueOrDefault(fpcode) >= Value("FRIEND_SEND_MAX") || allies >= CModel(castle.btid).maxfriendtroops) return;
		p.units[utid]--;
		castle.allies += (castle.allies.Length > 0 ? ":" : "") + utid;
		p.sent[fpcode] = p.sent.GetValueOrDefault(fpcode) + 1;
	}

	///////////////////////////////////////
	// Map, props, friends, achievements, shop
	///////////////////////////////////////
	static bool Placed(PlayerState p)
	{
		return p.x != 256f || p.y != 256f;
	}

	object MapCastlesAction(NameValueCollection f, PlayerState p)
	{
		float x = F(f["x"]), y = F(f["y"]);
		int zoom = I(f["zoom"]);
		// Three props lie about the spot looked at, and new ones come once all are cleared.
		if (p.props.Count == 0)
			for (int i = 0; i < 3; i++)
				p.props.Add(new MapProp { tid = _models.props[i % _models.props.Count].tid, x = x + 0.002f * (i - 1), y = y + 0.001f, cnt = 1 });
		for (int i = 0; i < p.props.Count; i++) p.props[i].idx = i;

		var r = Reply<MapCastles>(p);
		r.quad = new QuadInfo { x = x, y = y, radius = 1, qx = x, qy = y, qdx = 1, qdy = 1, depth = 0, zoom = zoom };
		r.castles = Players.Values.Where(Placed).Select(o => new MapCastle {
			pcode = o.pcode, alias = o.alias, facebook = o.facebook, level = o.level, tid = CastleOf(o).btid,
			x = o.x, y = o.y, zoom = zoom }).ToList();
		r.props = p.props.Select(o => new MapProp { idx = o.idx, tid = o.tid, x = o.x, y = o.y, cnt = o.cnt }).ToList();
		return r;
	}

	object PropClearAction(NameValueCollection f, PlayerState p)
	{
		int idx = I(f["idx"]);
		if (idx >= 0 && idx < p.props.Count)
		{
			var pm = _models.props.First(m => m.tid == p.props[idx].tid);
			p.props.RemoveAt(idx);
			Give(p, (Goods)pm.rewardtype, pm.rewardvalue);
			AddExp(p, pm.expvalue);
			AddAchieve(p, "cprop", 1);
		}
		return Reply<PropClear>(p);
	}

	List<FriendBean> Friends(PlayerState p)
	{
		return Players.Values.Where(o => o != p && o.facebook.Length > 0 && p.friends.Contains(o.facebook)).Select(o => new FriendBean {
			pcode = o.pcode, alias = o.alias, facebook = o.facebook, level = o.level, rank = o.rank, x = o.x, y = o.y,
			send = p.sent.GetValueOrDefault(o.pcode), reset = (float)(DAY - Now % DAY), lastlogin = (float)(Now - o.login), castle = CastleOf(o).btid,
			troops = CastleOf(o).allies.Split(':', StringSplitOptions.RemoveEmptyEntries).Length }).ToList();
	}

	// add and del are comma-separated facebook ids.
	object FriendUpdateAction(NameValueCollection f, PlayerState p)
	{
		foreach (var id in (f["add"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
			if (!p.friends.Contains(id)) p.friends.Add(id);
		foreach (var id in (f["del"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
			p.friends.Remove(id);
		var r = Reply<FriendUpdate>(p);
		r.friends = Friends(p);
		return r;
	}

	// Claims the next step of an achievement once its amount is reached.
	void Acquire(PlayerState p, int tid)
	{
		var m = _models.achieves.FirstOrDefault(x => x.tid == tid);
		Achieve a;
		if (m == null || !p.achieves.TryGetValue(m.type, out a) || a.acc < m.amount) return;
		var next = a.clear == 0 ? _models.achieves.First(x => x.type == m.type) : _models.achieves.FirstOrDefault(x => x.tid == a.clear && x.nexttid == tid);
		if (next == null || (a.clear == 0 && next.tid != tid)) return;
		a.clear = tid;
		Give(p, (Goods)m.reward1type, m.reward1value);
		Give(p, (Goods)m.reward2type, m.reward2value);
	}

	object BuyShopItemAction(NameValueCollection f, PlayerState p)
	{
		var m = _models.shops.FirstOrDefault(x => x.tid == I(f["tid"]));
		int reuse = 0, lack = 0;
		ShopBean reshop = null;
		if (m != null && p.shop_ends.GetValueOrDefault(m.tid) > Now)
			reuse = 1;
		else if (m != null && (m.buytype == (int)Goods.iCash || !Has(p, m.buytype, m.buyvalue)))
			lack = 1;		// gems bought with money go through the store, never through here
		else if (m != null)
		{
			Give(p, (Goods)m.buytype, -m.buyvalue);
			Give(p, (Goods)m.selltype, m.sellvalue);
			if (m.reusetime > 0)
			{
				p.shop_ends[m.tid] = Now + m.reusetime * 3600.0;
				reshop = new ShopBean { stid = m.tid, stime = m.reusetime * 3600f };
			}
		}
		var r = Reply<BuyShopItem>(p);
		r.tid = m == null ? 0 : m.tid;
		r.reuse = reuse;
		r.lack = lack;
		r.reshop = reshop;
		return r;
	}

	///////////////////////////////////////
	// Plunder: targets are the other players with a placed castle (the stand-in castle among them)
	// and one NPC. A battle is the client's events, stored as sent; its result is reckoned from
	// them when evtBTEnd arrives, the way the client rates it. Teams: 1 attacker, 2 defender,
	// 3 attacker's allies, 4 defender's allies.
	///////////////////////////////////////
	object AttackableAction(NameValueCollection f, PlayerState p)
	{
		var r = Reply<AtkCastles>(p);
		r.castles = Players.Values.Where(o => o != p && Placed(o)).Select(o => new AtkCastle {
			pcode = o.pcode, alias = o.alias, facebook = o.facebook, level = o.level, btid = CastleOf(o).btid, x = o.x, y = o.y }).ToList();
		r.npcs.Add(new AtkNPC { gid = 1, btid = 101 });
		return r;
	}

	CastlerInfo Castler(PlayerState d)
	{
		var c = new CastlerInfo {
			pcode = d.pcode, alias = d.alias, facebook = d.facebook, level = d.level, btid = CastleOf(d).btid, x = d.x, y = d.y,
			gold = d.gold, food = d.food, tactic = d.tactic, rankpoint = d.rank,
			max_gold = MaxOf(d, Goods.Gold), max_food = MaxOf(d, Goods.Food), max_tactic = MaxOf(d, Goods.Tactic) };
		c.towers = d.buildings.Where(b => IsTower(b.btype) && b.slot != -1 && b.bstate == (int)BuildState.Normal)
			.Select(b => new TowerInfo { btid = b.btid, slot = b.slot }).ToList();
		c.forces = d.units.Where(u => u.Value > 0).Select(u => new ForceInfo { ubase_tid = u.Key, ureal_tid = u.Key, ucount = u.Value }).ToList();
		c.allies = CastleOf(d).allies.Split(':', StringSplitOptions.RemoveEmptyEntries).GroupBy(a => I(a))
			.Select(g => new ForceInfo { ubase_tid = g.Key - g.Key % 100, ureal_tid = g.Key, ucount = g.Count() }).ToList();
		return c;
	}

	object PlunderReadyAction(NameValueCollection f, PlayerState p)
	{
		PlayerState d;
		if (Players.TryGetValue(f["targetpcode"] ?? "", out d) && d != p && d.shield_end <= Now && d.raid_end <= Now)
		{
			Tick(d);
			p.shield_end = 0;		// attacking loses the shield
			// The defender is under raid through the countdown and the battle.
			d.raid_end = Now + 10 + Value("PLUNDER_BATTLE_TIME") + 5;
			p.battle = new Battle { start = "B" + (++_serial), time = Now, attacker = p, defender = d, target = Castler(d) };
		}
		else d = null;
		var r = Reply<PlunderReady>(p);
		r.ready = d == null ? 0 : 1;
		r.castler = d == null ? null : p.battle.target;
		return r;
	}

	object PlunderNPCReadyAction(NameValueCollection f, PlayerState p)
	{
		var npc = new NPCInfo { gid = I(f["gid"]), btid = 101, x = F(f["x"]), y = F(f["y"]), gold = 500, food = 500 };
		npc.towers.Add(new TowerInfo { btid = 1201, slot = 0 });
		npc.forces.Add(new ForceInfo { ubase_tid = 10100, ureal_tid = 10100, ucount = 5 });
		p.battle = new Battle { start = "B" + (++_serial), time = Now, attacker = p, npc = npc };
		var r = Reply<PlunderNPCReady>(p);
		r.npc = npc;
		return r;
	}

	void CancelBattle(PlayerState p)
	{
		if (p.battle == null) return;
		if (p.battle.defender != null) p.battle.defender.raid_end = 0;
		Battles.Remove(p.battle);
		p.battle = null;
	}

	// contents: the client's events, comma-joined {"name":..., "data":...} objects.
	void Events(PlayerState p, string contents)
	{
		var b = p.battle;
		if (b == null || string.IsNullOrEmpty(contents)) return;
		bool end;
		using (var doc = JsonDocument.Parse("[" + contents + "]"))
			end = doc.RootElement.EnumerateArray().Any(e => e.GetProperty("name").GetString() == "evtBTEnd");
		if (b.events.Count == 0 && b.defender != null) Battles.Add(b);
		b.events.Add(contents);
		if (end) End(b);
	}

	void End(Battle b)
	{
		var atk = b.attacker;
		var d = b.defender;
		atk.battle = null;
		b.ended = true;
		b.state = PlunderResult.End;

		var spawns = new Dictionary<int, int[]>();	// eidx -> utid, team
		int castle_hit = 0, towers_down = 0;
		bool castle_down = false;
		double dead_hp = 0;
		var used = new Dictionary<int, int>();
		var dead = new List<int>();
		var allies = new List<int>();
		using (var doc = JsonDocument.Parse("[" + string.Join(",", b.events) + "]"))
			foreach (var e in doc.RootElement.EnumerateArray())
			{
				var data = e.GetProperty("data");
				Func<string, int> get = n => data.TryGetProperty(n, out var v) ? (int)v.GetDouble() : 0;
				switch (e.GetProperty("name").GetString())
				{
				case "evtBTSpawn":
					spawns[get("eidx")] = new[] { get("utid"), get("team") };
					if (get("team") == 1) used[get("utid")] = used.GetValueOrDefault(get("utid")) + 1;
					if (get("team") == 3) allies.Add(get("utid"));
					break;
				case "evtCastleHitted": if (get("team") == 2) castle_hit += get("damaged"); break;
				case "evtCastleDestroyed": if (get("team") == 2) castle_down = true; break;
				case "evtTowerDestroyed": towers_down++; break;
				case "evtBTTroopsDead":
					int[] s;
					if (spawns.TryGetValue(get("eidx"), out s) && s[1] == 2)
					{
						dead_hp += _models.stats.First(m => m.tid == UModel(s[0]).stattid).hp;
						dead.Add(s[0]);
					}
					break;
				}
			}

		int btid = b.npc != null ? b.npc.btid : b.target.btid;
		var cm = CModel(btid);
		var forces = b.npc != null ? b.npc.forces : b.target.forces;
		int towers = b.npc != null ? b.npc.towers.Count : b.target.towers.Count;
		double whole_hp = forces.Sum(u => u.ucount * _models.stats.First(m => m.tid == UModel(u.ureal_tid).stattid).hp);

		float castle_rate = castle_down ? 1f : Math.Min(1f, (float)castle_hit / cm.hp);
		float unit_rate = whole_hp <= 0 ? (castle_rate >= 1f ? 1 : 0) : (float)(dead_hp / whole_hp);
		float tower_rate = towers <= 0 ? (castle_rate >= 1f || unit_rate >= 1f ? 1 : 0) : (float)towers_down / towers;
		float rate = castle_rate * 0.3f + unit_rate * 0.4f + tower_rate * 0.3f;
		b.stars = (castle_rate >= 1f ? 1 : 0) + (unit_rate >= 1f ? 1 : 0) + (tower_rate >= 1f ? 1 : 0);

		// Loot is what was on offer at the ready, times the rate.
		b.gold = (int)(Math.Min(b.npc != null ? b.npc.gold : (int)(b.target.gold * cm.plunderrate), cm.maxplunder) * rate);
		b.food = (int)(Math.Min(b.npc != null ? b.npc.food : (int)(b.target.food * cm.plunderrate), cm.maxplunder) * rate);
		b.tactic = b.npc != null ? 0 : (int)(Math.Min((int)(b.target.tactic * cm.plundertacticrate), cm.maxplundertactic) * rate);
		if (d != null)
		{
			b.gold = Math.Min(b.gold, d.gold);
			b.food = Math.Min(b.food, d.food);
			b.tactic = Math.Min(b.tactic, d.tactic);
			d.gold -= b.gold;
			d.food -= b.food;
			d.tactic -= b.tactic;
		}
		Give(atk, Goods.Gold, b.gold);
		Give(atk, Goods.Food, b.food);
		Give(atk, Goods.Tactic, b.tactic);

		// The troops sent in are spent; so are the defender's dead and the allies that came out.
		foreach (var u in used)
		{
			atk.units[u.Key] = Math.Max(0, atk.units.GetValueOrDefault(u.Key) - u.Value);
			b.used.Add(new ForceInfo { ubase_tid = u.Key, ureal_tid = u.Key, ucount = u.Value });
		}
		var castle = CastleOf(atk);
		var left = castle.allies.Split(':', StringSplitOptions.RemoveEmptyEntries).ToList();
		foreach (var a in allies) left.Remove(a.ToString());
		castle.allies = string.Join(":", left);
		if (d == null)
		{
			if (b.stars > 0) AddAchieve(atk, "plwin", 1);
			return;
		}
		foreach (var u in dead)
			d.units[u] = Math.Max(0, d.units.GetValueOrDefault(u) - 1);

		// Rank points as the client reckons them: the row for the point gap and the attacker's
		// points; a win is scaled by stars/3 (2 stars round up), at least 1.
		var row = RankRow(atk.rank - d.rank, atk.rank);
		int pts = row == null ? 0 : b.stars > 0 ? row.win : row.lose;
		if (b.stars > 0 && pts > 0)
		{
			float f = pts * b.stars / 3.0f;
			pts = (int)f;
			if (b.stars == 2 && f - pts > 0) pts++;
			if (pts <= 0) pts = 1;
		}
		b.rank = pts;
		atk.rank = Math.Max(0, atk.rank + (b.stars > 0 ? pts : -pts));
		d.rank = Math.Max(0, d.rank + (b.stars > 0 ? -pts : pts));
		AddAchieve(b.stars > 0 ? atk : d, b.stars > 0 ? "plwin" : "pldwin", 1);
		foreach (var o in new[] { atk, d })
			o.achieves["bestrank"].acc = Math.Max(o.achieves["bestrank"].acc, o.rank);
		d.raid_end = 0;
		d.defense_time = b.start;
	}

	RankScoreModel RankRow(int diff, int score)
	{
		var groups = _models.rankscores.Select(m => m.diff).Distinct().ToList();
		if (groups.Count == 0) return null;
		int g = groups.LastOrDefault(x => x <= diff, groups[0]);
		return _models.rankscores.FirstOrDefault(m => m.diff == g && m.start <= score && (score <= m.end || m.end == -1));
	}

	// A battle is logged for its attacker and its defender; each sees the other side in the log.
	List<PlunderResult> Logs(PlayerState p, bool atk)
	{
		return Battles.Where(b => (atk ? b.attacker : b.defender) == p).Reverse().Select(b => {
			var o = atk ? b.defender : b.attacker;
			return new PlunderResult {
				pcode = o.pcode, alias = o.alias, level = o.level, stars = b.stars, rank = b.rank, gold = b.gold, food = b.food,
				tactic = b.tactic, start = b.start, past = (int)(Now - b.time), state = b.state, revenge = b.revenge ? 1 : 0,
				units = b.used };
		}).ToList();
	}

	Battle FindBattle(string attacker, string start)
	{
		return Battles.FirstOrDefault(b => b.attacker.pcode == attacker && b.start == start);
	}

	// Marks the defence log the player takes revenge for; the battle under way is a revenge.
	object RevengeAction(NameValueCollection f, PlayerState p)
	{
		var b = FindBattle(f["attacker"], f["start"]);
		if (b != null && b.defender == p)
		{
			b.state = PlunderResult.Revenged;
			if (p.battle != null) p.battle.revenge = true;
		}
		return Reply<PlunderRevenge>(p);
	}
}
