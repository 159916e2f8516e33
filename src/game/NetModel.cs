/*
 * Defines the configuration row types that Models collects into lists. Each class is a flat row of
 * public fields: integer tids, levels, type codes and amounts, floats for rates, speeds and sizes,
 * and strings for names and prefabs. Rows point at other rows through integer fields such as
 * nexttid, stattid, atktid, attackgid and the numbered tid slots. Every class here carries the
 * Serializable attribute, and RankScoreModel and AchieveModel each also hold a list of their own
 * type marked NonSerialized.
 */
using System.Collections.Generic;
using System.Xml.Serialization;



namespace game
{
	/// <summary>
	/// 설정 모델....
	/// </summary>

	// ModelValue
	[System.Serializable]
	public class GameValue
	{
		/// <summary>
		/// A setting row has both an integer slot and a string slot, so one table can hold numeric
		/// and text settings side by side.
		/// </summary>
		public string name;
		public int num;
		public string str;
	}

	// ModelExp
	[System.Serializable]
	public class ExpModel
	{
		/// <summary>
		/// One row per level; maxlevel is repeated on every row rather than stored once.
		/// </summary>
		public int level;
		public int needexp;
		public int accexp;
		public int maxlevel;
	}

	// Building status
	[System.Serializable]
	public class BuildingModel
	{
		public int tid;
		public int type;
		/// <summary>
		/// nexttid holds another tid of this table, so a chain of records is followed row by row
		/// through it, with maxlevel repeated on each row.
		/// </summary>
		public int nexttid;
		public int level;
		public int maxlevel;

		public int function;	// 특화 기능 : 1=건축소 2=사령부 3=유닛소 4=연구소 5=극기지
		public int functiontid;	// build unlock way
		public int functiongid;	// build > buid, troop > ttid
		
		// 강화 언락
		public int unlock1type;
		/// <summary>
		/// Unlock conditions and costs each come as two type/value pairs, so one record can require
		/// up to two different kinds at once.
		/// </summary>
		public int unlock1value;
		public int unlock2type;
		public int unlock2value;
		// 강화 비용
		public int buy1type;
		public int buy1value;
		public int buy2type;
		public int buy2value;
		// 강화 소요시간
		public int needtime;
	}

	// ModelBuilder
	[System.Serializable]
	public class BuilderModel
	{
		public int tid;
		public int buytype;		// 1: cash, 2: everything
		public int buyvalue;
		public int unlocktype;	// 1: castle level
		public int unlockvalue;
	}

	// ModelCastle
	[System.Serializable]
	public class CastleModel
	{
		public int tid;
		public int maxgoldmine;
		public int maxorchard;
		public int maxlab;
		public int maxgoldstorage;
		public int maxfoodstorage;
		public int maxtacticstorage;
		public int maxacademy;
		public int maxcamp;
		public int maxforge;
		public int maxbalista;
		public int maxcannon;
		public int maxairtower;
		public int maxdragon;
		public int maxfriendtroops;
		/// <summary>
		/// Plunder settings pair a float rate with an int maximum, once in general and once for
		/// tactic.
		/// </summary>
		public float plunderrate;
		public int maxplunder;
		public float plundertacticrate;
		public int maxplundertactic;
		public int hp;			// 방어력
		public int searchgold;	// 약탈 대상 검색가능 최소의 GOLD (*1000)
		/// <summary>
		/// deftroops stays one raw string; this type does not split or parse it.
		/// </summary>
		public string deftroops;
	}

	// ModelGainning
	[System.Serializable]
	public class ProduceModel
	{
		public int tid;
		public int gettype;
		public int pph;
		public int getonce;
	}

	// ModelStorage
	[System.Serializable]
	public class StorageModel
	{
		public int tid;
		public int resourcetype;
		public int maxvalue;
	}

	// ModelAcademy
	[System.Serializable]
	public class AcademyModel
	{
		public int tid;
		public int unlocktid;
	}

	// ModelCamp
	[System.Serializable]
	public class UnitLevelModel
	{
		/// <summary>
		/// Links a unit tid and level to other rows by stattid and atktid, and reuses the two-pair
		/// buy layout of BuildingModel.
		/// </summary>
		public int tid;
		public int type;
		public int level;
		public int stattid;
		public int atktid;
		public int buy1type;
		public int buy1value;
		public int buy2type;
		public int buy2value;
		public int unlockforge;
		public int needtime;
		public int capacity;
	}

	// ModelCamp
	[System.Serializable]
	public class CampModel
	{
		public int tid;
		public int capacity;
	}

	// ModelForge
	[System.Serializable]
	public class ForgeModel
	{
		/// <summary>
		/// Besides two buy pairs it carries two need pairs in the same type/value layout, plus the
		/// prevutid and nextutid unit tids.
		/// </summary>
		public int tid;
		public int gid;
		public int prevutid;
		public int nextutid;
		public int maxlevel;
		public int buy1type;
		public int buy1value;
		public int buy2type;
		public int buy2value;
		public int need1type;
		public int need1value;
		public int need2type;
		public int need2value;
		public int needtime;
	}

	[System.Serializable]
	public class UnitStatusModel
	{
		public int tid;		// due to tid, level:1
		public int hp;
		public int atk;
		public int def;
		public float mvspeed;
		public float atkspeed;
	}

	[System.Serializable]
	public class UnitAttribModel
	{
		public int tid;
		public int type;		// BuildingFunction After...
		public int movetype;
		public int attackgid;	// UnitAttackGroup
		public float attackrange;
		public int targettype;		// 타겟을 찾을 기준
		public float tgtstaytime;	// 타겟을 다시 찾기까지 기다릴 시간
		public int spwcapacity;
		public float spwmvspeed;

		public float radius;		// Unit의 반경. 충돌처리시 CapsuleCollider의 Radius로 사용
		public float height;		// Unit의 높이. CapsuleCollider의 Height, Offset Y로 사용

	}


	/// <summary>
	/// Uses gid instead of tid as its id field and keeps up to three function tids in fixed
	/// numbered slots next to the trigger and effect strings.
	/// </summary>
	[System.Serializable]
	public class UnitAttackModel
	{
		public int gid;
		public string trigger;
		public int functiontype;
		public int function1tid;
		public int function2tid;
		public int function3tid;
		public string effect;
	}

	[System.Serializable]
	public class UnitBulletModel
	{
		/// <summary>
		/// homing is an int field, not a bool, and up to three damage tids sit in fixed numbered
		/// slots.
		/// </summary>
		public int tid;
		public float flyheight;
		public int homing;
		public float speed;
		public int damage1tid;
		public int damage2tid;
		public int damage3tid;
		public string prefab;
	}

	[System.Serializable]
	public class UnitDamageModel
	{
		/// <summary>
		/// Holds an x/y size and an x/y offset as floats and up to two enchant tids in numbered
		/// slots.
		/// </summary>
		public int tid;
		public int includetype;
		public float damagerate;
		public int rangetype;
		public float sizex;
		public float sizey;
		public float offsetx;
		public float offsety;
		public int enchant1tid;
		public int enchant2tid;
		public string prefab;
	}

	[System.Serializable]
	public class UnitEnchantModel
	{
		/// <summary>
		/// Source and target each get a type code, a value-type code and a float value, so both
		/// sides of one row share the same layout.
		/// </summary>
		public int tid;
		public float duration;
		public int count;
		public int sourcetype;
		public int sourcevaluetype;
		public float sourcevalue;
		public int targettype;
		public int targetvaluetype;
		public float targetvalue;
	}

	[System.Serializable]
	public class RankScoreModel
	{
        public int diff;
		public int start;
		public int end;
		public int win;
		public int lose;
		/// <summary>
		/// models is marked NonSerialized, so formatters that honor that attribute skip it; it
		/// holds rows of this same type.
		/// </summary>
		[System.NonSerialized]
		public List<RankScoreModel> models;
	}

	[System.Serializable]
	public class AchieveModel
	{
		public int tid;
		public string type;
		public string platformid;
		public int nexttid;
		public int amount;
		public int reward1type;
		public int reward1value;
		public int reward2type;
		public int reward2value;
		/// <summary>
		/// groups is marked NonSerialized like RankScoreModel.models and holds AchieveModel rows
		/// alongside the nexttid link.
		/// </summary>
		[System.NonSerialized]
		public List<AchieveModel> groups;
	};

	[System.Serializable]
	public class PropModel
    {
		public int tid;
		public int rewardtype;
		public int rewardvalue;
		public int expvalue;    // exp gold
		public string prefab;
    };

	[System.Serializable]
	public class ShopModel
    {
		public int tid;
		public int selltype;
		public int sellvalue;
		public int buytype;
		public int buyvalue;
		public int reusetime;
    };

	[System.Serializable]
	public class TowerModel
	{
		/// <summary>
		/// Repeats the attack fields of UnitAttribModel (attackrange, targettype, tgtstaytime,
		/// attackgid) together with atk, hp and atkspeed in one row.
		/// </summary>
		public int tid;
		public string prefab;
		public int atk;
		public int hp;
		public float atkspeed;
		public float attackrange;
		public int targettype;
		public float tgtstaytime;
		public int attackgid;
	};
};
