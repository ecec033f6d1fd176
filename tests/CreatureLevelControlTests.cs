/*
 * Starts worlds through Host.Start with config texts written as YAML files, moves time with
 * Frame.Step and then checks the plugin's static config, creature levels, chat messages, map pins
 * and config files. The config tests cover parsing and error logging at startup, the synced list
 * of file contents and reloading from disk. The sector tests cover player kills counted around a
 * spot and the level bonus they add to spawns. The other classes cover boss and creature healing,
 * summoning and translated texts.
 */
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

public class StartTests
{
	[Fact]
	public void BothPluginsStartAndPatchTheGame()
	{
		World world = Host.Start();
		Assert.NotNull(ZNetScene.instance.GetPrefab("CLLC_CreatureSector"));
		Assert.EndsWith("Inspect Inventory", world.other.GetHoverText());
	}
}

public class CreatureConfigTests
{
	/// <summary>
	/// Gives Greydwarf_Elite the star list [1, 2] under key 0.
	/// </summary>
	private const string Greydwarf = "Greydwarf_Elite:\n  sectorStars:\n    0: [1, 2]\n";

	[Fact]
	public void FilesAtMenuStartAreReadAndProcessedOnTheFirstSpawn()
	{
		// The first file has a valid entry and an unknown prefab, the second a bad setting and a
		// bad key, and the third is broken YAML. Eikthyr is still kept with its valid parts, while
		// Missing and Troll are dropped.
		string log = Host.Log(() => Host.Start(Greydwarf + "Missing:\n  sectorStars:\n    0: -1\n", "Eikthyr:\n  sectorCount:\n    0:\n      0: 3\n  speed: fast\n  sectorStars:\n    x: 1\n", "Troll: ["));
		Assert.Contains("Eikthyr: unknown setting 'speed'", log);
		Assert.Contains("Eikthyr.sectorStars: 'x' is not a number", log);
		Assert.Contains("no creature prefab named Missing", log);
		Assert.Contains("parsing failed", log);
		// Entries are keyed by the creature's name token, such as $enemy_eikthyr, not by the
		// prefab name.
		Assert.Equal(new[] { "$enemy_eikthyr", "$enemy_greydwarfelite" }, Plugin.PrefabConfig.Keys.Order());
		Assert.Equal(new[] { 1f, 2f }, Plugin.PrefabConfig["$enemy_greydwarfelite"].sectorStars![0]);
		Assert.Equal(3, Plugin.PrefabConfig["$enemy_eikthyr"].sectorCount![0][0]);
		List<string> data = Plugin.configFileData.Value;
		// The synced value is a flat list of path then file text, so three files give six entries,
		// and each path is followed by its file's text.
		Assert.Equal(6, data.Count);
		for (int i = 0; i < 3; i++)
		{
			Assert.Equal(File.ReadAllText(Host.ConfigPath(i)), data[data.IndexOf(Host.ConfigPath(i)) + 1]);
		}
	}

	[Fact]
	public void DedicatedServerReadsTheFilesAtZNetAwake()
	{
		// A dedicated server with one file gives a two-entry list.
		Host.Start("English", true, Greydwarf);
		Assert.Equal(new[] { Host.ConfigPath(0), Greydwarf }, Plugin.configFileData.Value);
	}

	[Fact]
	public void SyncedUpdateIsAllOrNothingAndWrittenBackOnTheSourceOfTruth()
	{
		Host.Start(Greydwarf);
		string eikthyr = "Eikthyr:\n  sectorStars:\n    0: [4]\n";
		// The second file is broken, so none of the update is applied: the old entry stays, file 0
		// keeps its text and file 1 is not created.
		Plugin.configFileData.Value = new List<string> { Host.ConfigPath(0), eikthyr, Host.ConfigPath(1), "Eikthyr:\n  sectorStars: [" };
		Assert.Equal("$enemy_greydwarfelite", Assert.Single(Plugin.PrefabConfig).Key);
		Assert.Equal(Greydwarf, File.ReadAllText(Host.ConfigPath(0)));
		Assert.False(File.Exists(Host.ConfigPath(1)));

		// A valid update replaces the entries and is written to file 0.
		Plugin.configFileData.Value = new List<string> { Host.ConfigPath(0), eikthyr };
		Assert.Equal(new[] { 4f }, Assert.Single(Plugin.PrefabConfig).Value.sectorStars![0]);
		Assert.Equal(eikthyr, File.ReadAllText(Host.ConfigPath(0)));
	}

	[Fact]
	public void FileChangedOnDiskIsReloaded()
	{
		Host.Start(Greydwarf);
		File.WriteAllText(Host.ConfigPath(0), "Eikthyr:\n  sectorStars:\n    0: [7]\n");
		// Polls up to 100 times at 50 ms, about 5 seconds, because the change from disk only lands
		// in PrefabConfig during a Frame.Step.
		for (int i = 0; i < 100 && !Plugin.PrefabConfig.ContainsKey("$enemy_eikthyr"); i++)
		{
			Thread.Sleep(50);
			Frame.Step();
		}

		Assert.Equal(new[] { 7f }, Assert.Single(Plugin.PrefabConfig).Value.sectorStars![0]);
	}
}

public class CreatureSectorTests
{
	private static Character Spawn(World world, float x = 0, string prefab = "Greydwarf_Elite") => world.Spawn(prefab, new Vector3(x, 0, 0));

	private static void PlayerKills(World world, int kills)
	{
		for (int i = 0; i < kills; i++)
		{
			// Each kill is credited to the local player.
			World.Kill(Spawn(world), world.local);
		}
	}

	[Fact]
	public void PlayerKillsCountInNineSectorsAndRaiseSpawnLevels()
	{
		World world = Host.Start();
		Plugin.creatureSectorLevelUp.Value = "1";
		Character creature = Spawn(world, 5);
		// A kill by another creature is not counted, so there is no sector at that spot.
		World.Kill(Spawn(world), creature);
		Assert.Null(CreatureSector.currentSector(creature.GetComponent<ZNetView>()));

		PlayerKills(world, 2);
		// The two kills at the origin show in all nine sectors 64 apart around it. At 128 there is
		// no sector, and at 192 the level stays 1.
		for (int x = -1; x <= 1; x++)
		{
			for (int z = -1; z <= 1; z++)
			{
				ZNetView spawned = world.Spawn("Greydwarf_Elite", new Vector3(x * 64, 0, z * 64)).GetComponent<ZNetView>();
				Assert.Equal(2, CreatureSector.currentSector(spawned)!.sectorKills);
			}
		}

		Assert.Equal(2, Spawn(world).GetLevel());
		Assert.Null(CreatureSector.currentSector(Spawn(world, 128).GetComponent<ZNetView>()));
		Assert.Equal(1, Spawn(world, 192).GetLevel());

		// Resetting takes effect only after the next frame step.
		CreatureSector.resetSectorKills(creature.GetComponent<ZNetView>());
		Frame.Step();
		Assert.Equal(1, Spawn(world).GetLevel());
	}

	[Fact]
	public void PassingAThresholdAnnouncesAndPinsUntilThePingAndResetTimesPass()
	{
		World world = Host.Start();
		(Plugin.creatureSectorLevelUp.Value, Plugin.creatureSectorPingTime.Value, Plugin.creatureSectorResetTime.Value) = ("1", 10, 1);
		// The other player is moved far away, so only the local player gets the message until the
		// scope is set to Global.
		world.other.transform.position = new Vector3(500, 0, 0);
		PlayerKills(world, 1);
		Assert.Empty(world.local.m_messages);
		PlayerKills(world, 1);
		// The second kill passes the threshold, the message names the local player, and a pin with
		// that name is set.
		Assert.Contains("The creatures near Ingrid grow in power", Assert.Single(world.local.m_messages));
		Assert.Empty(world.other.m_messages);
		Assert.Equal("Ingrid", Assert.Single(Minimap.instance.m_pins).m_name);
		Frame.Step(9);
		Assert.Single(Minimap.instance.m_pins);
		Frame.Step(2);
		Assert.Empty(Minimap.instance.m_pins);

		Frame.Step(60);
		Assert.Equal(1, Spawn(world).GetLevel());
		Plugin.creatureSectorAnnouncementScope.Value = Plugin.CreatureSectorAnnouncementScope.Global;
		PlayerKills(world, 2);
		Assert.Single(world.other.m_messages);
	}

	[Fact]
	public void ConfigSectorStarsOverrideTheThresholdsOrMultiplyTheBonus()
	{
		// With Greydwarf_Elite at [3], two kills give no bonus and four give level 2. Eikthyr's -2
		// doubles the one-star bonus, giving level 3.
		World world = Host.Start("Greydwarf_Elite:\n  sectorStars:\n    0: [3]\n    1: [5]\nEikthyr:\n  sectorStars:\n    0: -2\n");
		Plugin.creatureSectorLevelUp.Value = "1";
		PlayerKills(world, 2);
		Assert.Equal(1, Spawn(world).GetLevel());
		Assert.Equal(3, Spawn(world, 0, "Eikthyr").GetLevel());
		PlayerKills(world, 2);
		Assert.Equal(2, Spawn(world).GetLevel());
		// With this global key, the list under key 1 applies, so its threshold of 5 keeps four
		// kills at level 1.
		ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
		Assert.Equal(1, Spawn(world).GetLevel());
	}
}

public class BossAffixTests
{
	private static Character Spawn(World world, string prefab, string key, int value)
	{
		Character character = world.Spawn(prefab, Vector3.zero);
		character.GetComponent<ZNetView>().GetZDO().Set(key, value);
		return character;
	}

	[Fact]
	public void RegeneratingCreaturesAndMendingBossesHeal()
	{
		World world = Host.Start();
		Plugin.bossAffixPowerMending.Value = 2;
		// Each creature drops to 400 health after the 600 damage. The regenerating Eikthyr does
		// not heal, while the other two do, at a ratio of 2 to 1.5 with mending power 2.
		Character regenerating = Spawn(world, "Greydwarf_Elite", "extra effect", (int)CreatureExtraEffect.Regenerating);
		Character mending = Spawn(world, "Eikthyr", "affix", (int)BossAffix.Mending);
		Character plain = Spawn(world, "Eikthyr", "extra effect", (int)CreatureExtraEffect.Regenerating);
		foreach (Character character in new[] { regenerating, mending, plain })
		{
			character.RPC_Damage(0, new HitData { m_damage = 600 });
		}

		Frame.Step(1.2f);
		Assert.Equal(400, plain.GetHealth());
		Assert.True(regenerating.GetHealth() > 400);
		Assert.Equal(2 / 1.5f, (mending.GetHealth() - 400) / (regenerating.GetHealth() - 400), 3);
	}

	[Fact]
	public void SummonerBossSummonsItsMinionsWhenHealthPassesAStep()
	{
		World world = Host.Start();
		Plugin.bossAffixPowerSummoner.Value = 5;
		Character boss = Spawn(world, "Eikthyr", "affix", (int)BossAffix.Summoner);
		// The 100 damage on this level 2 boss passes one health step. That summons one level 2
		// Greydwarf_Elite, which is not thrown downward, and sends a message. The next 50 damage
		// passes no new step.
		boss.SetLevel(2);
		boss.RPC_Damage(0, new HitData { m_damage = 100 });
		Frame.Step(1.2f);
		Character[] Minions() => UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c.name == "Greydwarf_Elite" && c.GetLevel() == 2).ToArray();
		Assert.True(Assert.Single(Minions()).GetComponent<Rigidbody>().velocity.y >= 0);
		Assert.Equal("Eikthyr the Summoner summons a Greydwarf Brute to his aid", Assert.Single(world.local.m_messages));

		boss.RPC_Damage(0, new HitData { m_damage = 50 });
		Frame.Step(1.2f);
		Assert.Single(Minions());
	}
}

public class TranslationTests
{
	[Fact]
	public void TextsAreTranslatedIntoTheGamesLanguage()
	{
		// German is loaded last: a language without a file keeps what was loaded before.
		Host.Start("Klingon", false);
		// Klingon has no file, so the English text is used and % is replaced by the creature's
		// name.
		Assert.Equal("Mending", LocalizationWrapper.getTranslation("Mending"));
		Assert.Equal("Eikthyr the Summoner", LocalizationWrapper.getTranslation("% the Summoner", "Eikthyr"));

		Host.Start("German", false);
		Assert.Equal("Heilend", LocalizationWrapper.getTranslation("Mending"));
		Assert.Equal("Eikthyr der Beschwörer", LocalizationWrapper.getTranslation("% the Summoner", "Eikthyr"));
		// Dragon gets a different German name and the feminine form.
		Assert.Equal("Moder die Beschwörerin", LocalizationWrapper.getTranslation("% the Summoner", "Dragon"));
	}
}
