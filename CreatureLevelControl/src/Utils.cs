using BepInEx.Configuration;

namespace CreatureLevelControl;

public enum Toggle
{
	On = 1,
	Off = 0
}

public static class Utils
{
	public static bool GetToggle(ConfigEntry<Toggle> toggle) => toggle.Value == Toggle.On;

	/// <summary>
	/// The creature's value for the world level and its stars (level - 1), or null when the config file
	/// is off, the creature has no config or there is no such value.
	/// </summary>
	public static T? ReadWithWorldLevelAndStarsFromConfig<T>(Character character, Func<CreatureConfig, Dictionary<int, Dictionary<int, T>>?> getValue) where T : struct
	{
		if (GetToggle(CreatureLevelControl.configFileActive) && CreatureLevelControl.PrefabConfig.TryGetValue(character.m_name, out CreatureConfig? config) && getValue(config) is { } worldLevels && worldLevels.TryGetValue(API.GetWorldLevel(), out Dictionary<int, T>? stars) && stars.TryGetValue(character.GetLevel() - 1, out T value))
		{
			return value;
		}

		return null;
	}
}
