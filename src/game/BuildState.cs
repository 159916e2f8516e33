namespace game
{
	/// <summary>
	/// State of a building as the server sends it in BuildingBean.bstate; Normal is zero. Idle (an
	/// academy free to train, as TrainingQueue counts it) and Constructed (a built tower, as
	/// popDeployTower lists it) are other names for Normal: AddQueue takes "idle" as 0 and
	/// grpTowerEntry shows the listed towers' slots only when Normal.
	/// </summary>
	public enum BuildState
	{
		Normal,
		Building,
		Upgrading,
		Unlocked,
		Locked,
		Idle = Normal,
		Constructed = Normal
	}
}
