/*
 * Gathers the configuration tables from NetModel.cs into one ProtocolHeader message. It keeps one
 * public list per row type, covering game values and experience levels, buildings, unit stats and
 * attacks, rank scores, achievements, props, shop entries and towers.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;


namespace game
{
	// 설정 모델 LOAD 
	[Serializable]
	public class Models : ProtocolHeader
	{
		public int idx = -1;
		/// <summary>
		/// MAX_MODEL_INDEX is 22, the same as the number of list fields declared below.
		/// </summary>
		public const int MAX_MODEL_INDEX = 22;

		/// <summary>
		/// Each list starts empty, so a table that arrives with no rows still leaves an empty list
		/// rather than null, and readers can iterate it directly.
		/// </summary>
		public List<GameValue> values = new List<GameValue>();
		public List<ExpModel> exps = new List<ExpModel>();

		public List<BuildingModel> buildings = new List<BuildingModel>();
		public List<BuilderModel> builders = new List<BuilderModel>();
		public List<CastleModel> castles = new List<CastleModel>();
		public List<ProduceModel> produces = new List<ProduceModel>();
		public List<StorageModel> storages = new List<StorageModel>();
		public List<AcademyModel> academies = new List<AcademyModel>();
		public List<UnitLevelModel> unitlevels = new List<UnitLevelModel>();
		public List<CampModel> camps = new List<CampModel>();
		public List<ForgeModel> forges = new List<ForgeModel>();
		public List<UnitStatusModel> stats = new List<UnitStatusModel>();
		public List<UnitAttribModel> attribs = new List<UnitAttribModel>();
		public List<UnitAttackModel> attacks = new List<UnitAttackModel>();
		public List<UnitBulletModel> bullets = new List<UnitBulletModel>();
		public List<UnitDamageModel> damages = new List<UnitDamageModel>();
		public List<UnitEnchantModel> enchants = new List<UnitEnchantModel>();

		public List<RankScoreModel> rankscores = new List<RankScoreModel>();
		public List<AchieveModel> achieves = new List<AchieveModel>();
		public List<PropModel> props = new List<PropModel>();
		public List<ShopModel> shops = new List<ShopModel>();
		public List<TowerModel> towers = new List<TowerModel>();
    }
}
