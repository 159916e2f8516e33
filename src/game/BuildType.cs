/*
 * Lists building kinds; None comes first, so it is the zero default.
 */
namespace game
{
	public enum BuildType
	{
		None,
		Castle,
		GoldMine,
		FoodOrchard,
		TacticLab,
		GoldStorage,
		FoodStorage,
		TacticStorage,
		Academy,
		Camp,
		Forge,
		Rampart,
		BalistaTower,
		Builder,
		CannonTower,
		AirTower,
		DragonTower,
		Sham
	}
}
