using System.Globalization;
using System.Numerics;

namespace CreatureLevelControl;

/// <summary>The settings of one creature, read from the CreatureConfig*.yml files.</summary>
public class CreatureConfig
{
	/// <summary>World level -> kill thresholds of the sector bonus; a single non-positive number is a star multiplier instead.</summary>
	public Dictionary<int, float[]>? sectorStars;
	/// <summary>World level -> stars -> how much one kill of this creature counts.</summary>
	public Dictionary<int, Dictionary<int, float>>? sectorCount;

	public class ConfigFile
	{
		public List<string> configErrors = new List<string>();
		private readonly Dictionary<string, CreatureConfig> creatures = new Dictionary<string, CreatureConfig>();

		/// <summary>
		/// Reads what the YAML deserializer gives: creature prefab names mapped to their settings. Adds to or
		/// overrides what earlier calls gave; each bad entry is reported in configErrors and skipped.
		/// </summary>
		public void Parse(object? yaml)
		{
			if (yaml is not Dictionary<object, object> root)
			{
				configErrors.Add("The file must map creature names to their settings.");
				return;
			}

			foreach (KeyValuePair<object, object> creature in root)
			{
				if (creature.Value is not Dictionary<object, object> settings)
				{
					configErrors.Add($"{creature.Key}: expected a map of settings.");
					continue;
				}

				string name = creature.Key.ToString()!;
				if (!creatures.TryGetValue(name, out CreatureConfig? config))
				{
					creatures[name] = config = new CreatureConfig();
				}

				foreach (KeyValuePair<object, object> setting in settings)
				{
					try
					{
						switch (setting.Key)
						{
							case "sectorStars":
								config.sectorStars = ParseMap(setting.Value, v => v is List<object> list ? list.Select(Number<float>).ToArray() : new[] { Number<float>(v) });
								break;
							case "sectorCount":
								config.sectorCount = ParseMap(setting.Value, stars => ParseMap(stars, Number<float>));
								break;
							default:
								configErrors.Add($"{name}: unknown setting '{setting.Key}'.");
								break;
						}
					}
					catch (FormatException e)
					{
						configErrors.Add($"{name}.{setting.Key}: {e.Message}");
					}
				}
			}
		}

		/// <summary>Keys the settings by each creature's m_name, found through the prefab of that name.</summary>
		public Dictionary<string, CreatureConfig> Process()
		{
			Dictionary<string, CreatureConfig> prefabConfig = new Dictionary<string, CreatureConfig>();
			foreach (KeyValuePair<string, CreatureConfig> kv in creatures)
			{
				if (ZNetScene.instance.GetPrefab(kv.Key)?.GetComponent<Character>() is { } character)
				{
					prefabConfig[character.m_name] = kv.Value;
				}
				else
				{
					Debug.LogWarning($"Creature config: no creature prefab named {kv.Key} was found, skipping it.");
				}
			}

			return prefabConfig;
		}

		private static Dictionary<int, T> ParseMap<T>(object yaml, Func<object, T> parseValue) => yaml is Dictionary<object, object> map ? map.ToDictionary(kv => Number<int>(kv.Key), kv => parseValue(kv.Value)) : throw new FormatException($"expected a map of numbers, got '{yaml}'.");

		private static T Number<T>(object yaml) where T : INumber<T> => T.TryParse(yaml as string, NumberStyles.Float, CultureInfo.InvariantCulture, out T? number) ? number : throw new FormatException($"'{yaml}' is not a number.");
	}
}
