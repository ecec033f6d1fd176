namespace CreatureLevelControl;

public enum BossAffix
{
	None,
	Mending,
	Summoner
}

public enum CreatureExtraEffect
{
	None,
	Regenerating
}

public static class API
{
	private static readonly string[] bossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };

	/// <summary>The number of the five bosses that the world has defeated.</summary>
	public static int GetWorldLevel() => bossKeys.Count(ZoneSystem.instance.GetGlobalKey);

	/// <summary>The affix stored on the creature's ZDO with the world's data.</summary>
	public static BossAffix GetAffixBoss(Character character) => (BossAffix)character.GetComponent<ZNetView>().GetZDO().GetInt("affix");

	/// <summary>The extra effect stored on the creature's ZDO with the world's data.</summary>
	public static CreatureExtraEffect GetExtraEffectCreature(Character character) => (CreatureExtraEffect)character.GetComponent<ZNetView>().GetZDO().GetInt("extra effect");
}
