/*
 * Plugin entry point: Awake binds each config entry at its default, creates the synced config-file
 * value, sets the folders searched for CreatureConfig*.yml files, loads the selected language and
 * only then applies the Harmony patches, so the fields marked null! are filled before a patched
 * method can read them. The three patches work on creatures: each non-player Character gets an
 * OriginalCharacterData when it wakes, a creature whose data shows a last hit from a player adds a
 * kill to its sector just before it dies, and every SetLevel call is raised by the sector's bonus.
 * OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace CreatureLevelControl;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class CreatureLevelControl : BaseUnityPlugin
{
	private const string ModName = "CreatureLevelControl";
	private const string ModVersion = "1.0.0";
	private const string ModGUID = "CreatureLevelControl";

	/// <summary>
	/// Built when the type loads, before Awake, so configFileData can be attached to it there.
	/// </summary>
	public static readonly ConfigSync configSync = new ConfigSync(ModGUID);
	public static CustomSyncedValue<List<string>> configFileData = null!;
	public static CreatureConfig.ConfigFile? configFile;
	/// <summary>
	/// Keyed by the creature's m_name (for example "$enemy_greydwarfelite"), not its prefab name,
	/// because Utils.ReadWithWorldLevelAndStarsFromConfig looks it up by character.m_name; while
	/// empty, that lookup gives null for every creature.
	/// </summary>
	public static Dictionary<string, CreatureConfig> PrefabConfig = new Dictionary<string, CreatureConfig>();
	/// <summary>The folders searched for CreatureConfig*.yml files.</summary>
	public static List<string> configFilePaths = null!;

	/// <summary>
	/// All entries stay null until Awake binds them, so reading one earlier throws.
	/// </summary>
	public static ConfigEntry<Toggle> configFileActive = null!;
	public static ConfigEntry<int> creatureSectorResetTime = null!;
	public static ConfigEntry<string> creatureSectorLevelUp = null!;
	public static ConfigEntry<int> creatureSectorPingTime = null!;
	public static ConfigEntry<CreatureSectorAnnouncementScope> creatureSectorAnnouncementScope = null!;
	public static ConfigEntry<float> bossAffixPowerMending = null!;
	public static ConfigEntry<int> bossAffixPowerSummoner = null!;
	private static ConfigEntry<float> multiplayerRange = null!;

	public enum CreatureSectorAnnouncementScope
	{
		LocalArea,
		Global
	}

	private readonly Harmony harmony = new Harmony(ModGUID);

	/// <summary>
	/// Outside code reads the range through this method because the entry is private.
	/// </summary>
	public static float getMultiplayerRangeValue() => multiplayerRange.Value;

	private void Awake()
	{
		configFileActive = Config.Bind("1 - General", "Use config file", Toggle.On, "If on, the CreatureConfig*.yml files are used.");
		multiplayerRange = Config.Bind("1 - General", "Multiplayer range", 70f, "Range within which players are counted for a creature.");
		creatureSectorResetTime = Config.Bind("2 - Creature sectors", "Reset time", 30, "Minutes after the last kill in a sector until its kills are forgotten. 0 keeps kills forever.");
		creatureSectorLevelUp = Config.Bind("2 - Creature sectors", "Kills for level up", "20,50,100", "Comma separated kill counts; each one passed gives creatures spawned nearby one more level.");
		creatureSectorPingTime = Config.Bind("2 - Creature sectors", "Ping time", 30, "Seconds that a sector level up stays pinned on the map. 0 pins nothing.");
		creatureSectorAnnouncementScope = Config.Bind("2 - Creature sectors", "Announcement scope", CreatureSectorAnnouncementScope.LocalArea, "Which players are told of a sector level up.");
		bossAffixPowerMending = Config.Bind("3 - Boss affixes", "Mending power", 1f, "Multiplier of the healing of bosses with the Mending affix.");
		bossAffixPowerSummoner = Config.Bind("3 - Boss affixes", "Summoner power", 5, "How many times a boss with the Summoner affix summons over its health.");

		configFileData = new CustomSyncedValue<List<string>>(configSync, "config file data");
		configFilePaths = new List<string> { Paths.ConfigPath, Paths.PluginPath };
		LocalizationWrapper.LoadLanguage(Localization.instance.GetSelectedLanguage());
		// Runs last in Awake: a Character that wakes before this line gets no
		// OriginalCharacterData, and its death is never counted.
		harmony.PatchAll(Assembly.GetExecutingAssembly());
	}

	private void OnDestroy() => harmony.UnpatchSelf();

	[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
	private static class AddOriginalCharacterData
	{
		/// <summary>
		/// Postfix, so it runs after the game's own Awake; players are skipped, which keeps them
		/// out of the sector kill count.
		/// </summary>
		private static void Postfix(Character __instance)
		{
			if (!__instance.IsPlayer())
			{
				__instance.gameObject.AddComponent<OriginalCharacterData>();
			}
		}
	}

	[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
	private static class CountSectorKills
	{
		private static void Prefix(Character __instance)
		{
			// A creature without the component, or whose last hit was not from a player, adds no
			// kill.
			if (__instance.GetComponent<OriginalCharacterData>() is { lastHitFromPlayer: true })
			{
				CreatureSector.increaseSectorKills(__instance);
			}
		}
	}

	[HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
	private static class AddSectorLevels
	{
		/// <summary>
		/// The prefix changes the argument before SetLevel stores it: a spawner's SetLevel(1) with
		/// a bonus of 2 stores level 3. Every call is raised, not only the first one.
		/// </summary>
		private static void Prefix(Character __instance, ref int level) => level += CreatureSector.sectorBonusLevel(__instance);
	}
}
