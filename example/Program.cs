// The host's part: loads both plugins into the stand-in game, starts it as the game does and lets the
// local player act once per plugin. Usage: dotnet run --project example -- <BepInEx root folder>
using BepInEx;
using CreatureLevelControl;
using EpicLoot;
using ExtendedItemDataFramework;
using UnityEngine;
using Plugin = CreatureLevelControl.CreatureLevelControl;

// args[0] must name the BepInEx root folder; without an argument this line throws
// IndexOutOfRangeException.
World world = World.Start(args[0]);
Console.WriteLine($"Started both plugins in {Path.GetFullPath(args[0])}; {world.local.GetPlayerName()} and {world.other.GetPlayerName()} joined.");
Console.WriteLine($"Hover text on {world.other.GetPlayerName()}: {world.other.GetHoverText()}");

// Creature sectors: the local player kills creatures until the first threshold passes.
int kills = 0;
for (; world.local.m_messages.Count == 0; kills++)
{
	World.Kill(world.Spawn("Greydwarf_Elite", new Vector3(10, 0, 10)), world.local);
}

Frame.Step();
// Spawned in the same zone as the kills: GetZone floors (x + 32) / 64, which is 52/64 and 42/64,
// both 0, so both positions lie in zone (0, 0). Spawn's SetLevel(1) then takes the sector bonus.
Character spawned = world.Spawn("Greydwarf_Elite", new Vector3(20, 0, 0));
// currentSector can give null, in which case the kill count prints as empty.
Console.WriteLine($"{world.local.GetPlayerName()} killed {kills} creatures (thresholds {Plugin.creatureSectorLevelUp.Value}); the sector counts {CreatureSector.currentSector(spawned.GetComponent<ZNetView>())?.sectorKills} kills.");
Console.WriteLine($"Announcement: {world.local.m_messages[0]}");
Console.WriteLine($"Map pin: '{Minimap.instance.m_pins[0].m_name}' at {Minimap.instance.m_pins[0].m_pos}");
Console.WriteLine($"A Greydwarf_Elite spawned there afterwards has level {spawned.GetLevel()}.");

// Inspecting: the local player inspects the other player's inventory.
world.other.GetComponent<AdminTool.SpectateInventory>().Interact(world.local, false);
Frame.Step(1);
Container chest = InventoryGui.instance.m_currentContainer;
Console.WriteLine($"Opened{chest.m_inventory.m_name}(take-all button: {InventoryGui.instance.m_takeAllButton.GetComponent<UnityEngine.UI.Text>().text}):");
foreach (ItemDrop.ItemData item in chest.m_inventory.GetAllItems())
{
	Console.WriteLine($"  {item.m_dropPrefab.name} x{item.m_stack} at ({item.m_gridPos.x}, {item.m_gridPos.y}), durability {item.m_durability}, quality {item.m_quality}");
	// IsExtended is checked first because Extended() creates extended data for any item that has
	// none. Only the sword has a MagicItemComponent.
	if (item.IsExtended() && item.Extended().GetComponent<MagicItemComponent>()?.MagicItem is { } magic)
	{
		Console.WriteLine($"    magic: {magic.DisplayName} ({magic.Rarity}), effects: {string.Join(", ", magic.Effects.Select(e => $"{e.EffectType} {e.EffectValue}"))}");
	}
}

InventoryGui.instance.Hide();
Frame.Step(1.5f);
// !chest uses UnityEngine.Object's bool conversion, which is false once the object has been
// destroyed.
Console.WriteLine($"Closed the chest; it is gone: {!chest}");

/// <summary>The stand-in world, set up here once for the example and the tests.</summary>
public class World
{
	public Player local = null!;
	public Player other = null!;

	/// <summary>
	/// Builds the world in a BepInEx root folder, loads both plugins as BepInEx does and starts the game in
	/// its order; a dedicated server shows no menu and has no local player. The server's admin list holds
	/// the local player.
	/// </summary>
	public static World Start(string root, string language = "English", bool dedicated = false)
	{
		Frame.Reset();
		Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
		Paths.PluginPath = Directory.CreateDirectory(Path.Combine(root, "plugins")).FullName;
		// Only KEY_Use has a translation, so $KEY_Use becomes "E" and every other $word stays as
		// written.
		Localization.instance = new Localization { m_language = language, m_words = { ["KEY_Use"] = "E" } };
		ZNet.m_isServer = ZNet.m_isDedicated = dedicated;
		ZNet.m_currentPeer = dedicated ? 1 : 2;
		// A creature's display name is the key of PrefabConfig, not its prefab name.
		List<GameObject> prefabs = new List<GameObject> { new GameObject("_ZoneCtrl"), Chest(), Creature("Greydwarf_Elite", "$enemy_greydwarfelite", false), Creature("Eikthyr", "$enemy_eikthyr", true), Item("SwordIron", 200), Item("Wood", 0) };

		// The plugins are added before _GameMain and before any creature, so their patches are in
		// place when the first Character wakes.
		GameObject bepInEx = new GameObject("BepInEx_Manager");
		bepInEx.AddComponent<Plugin>();
		bepInEx.AddComponent<AdminTool>();

		GameObject main = new GameObject("_GameMain");
		if (!dedicated)
		{
			main.AddComponent<FejdStartup>().Start();
		}

		ZNet zNet = main.AddComponent<ZNet>();
		main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
		main.AddComponent<ZoneSystem>().Start();
		main.AddComponent<Minimap>();
		main.AddComponent<InventoryGui>();
		main.AddComponent<Game>().RequestRespawn();

		// The players stand 30 units apart, inside the default multiplayer range of 70.
		World world = new World { local = SpawnPlayer("Ingrid", Vector3.zero), other = SpawnPlayer("Bjorn", new Vector3(30, 0, 0)) };
		Player.m_localPlayer = dedicated ? null! : world.local;
		zNet.m_peers.AddRange(new[] { new ZNetPeer { m_uid = 1, m_server = true }, new ZNetPeer { m_uid = 2, m_player = world.local, m_socket = new ZSocket { m_hostName = "host-ingrid" } }, new ZNetPeer { m_uid = 3, m_player = world.other, m_socket = new ZSocket { m_hostName = "host-bjorn" } } });
		// Admins are matched by host name, so only Ingrid's peer is an admin.
		zNet.m_adminList.Add("host-ingrid");
		world.other.GetInventory().AddItem(ItemOf("Wood"), 20, 0, 0);
		// ItemOf clones the prefab's item data, so setting durability and quality here leaves the
		// prefab unchanged.
		ItemDrop.ItemData sword = ItemOf("SwordIron");
		(sword.m_durability, sword.m_quality) = (150, 2);
		world.other.GetInventory().AddItem(sword, 1, 1, 0);
		// Extended() creates the sword's extended data here, so IsExtended is true for it later;
		// the wood never gets any.
		MagicItemComponent magic = sword.Extended().AddComponent<MagicItemComponent>();
		magic.MagicItem = new MagicItem { Rarity = ItemRarity.Epic, AugmentedEffectIndex = 0, DisplayName = "Stormcaller", TypeNameOverride = "Sword", Effects = { new MagicItemEffect { EffectType = "ModifyDamage", EffectValue = 12 } } };
		// Save serializes the magic item as it stands now; later changes to MagicItem are missing
		// from SavedData until Save runs again.
		magic.Save();
		// Runs three frames before the world is handed back, so Game.Update sees the local player.
		for (int i = 0; i < 3; i++)
		{
			Frame.Step();
		}

		return world;
	}

	/// <summary>Spawns a creature as a spawner does: placed, then given its level.</summary>
	public Character Spawn(string prefab, Vector3 position)
	{
		Character character = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponent<Character>();
		// Called after Instantiate, as a spawner does, so the AddSectorLevels prefix adds the
		// bonus of the creature's sector: the stored level is 1 plus that bonus.
		character.SetLevel(1);
		return character;
	}

	/// <summary>
	/// Damage equal to the victim's current health brings its hit points to exactly 0, which meets
	/// RPC_Damage's &lt;= 0 test and calls OnDeath.
	/// </summary>
	public static void Kill(Character victim, Character attacker) => victim.RPC_Damage(ZNet.m_currentPeer, new HitData { m_damage = victim.GetHealth(), m_attacker = attacker });

	private static Player SpawnPlayer(string name, Vector3 position)
	{
		Player player = new GameObject("Player") { transform = { position = position } }.AddComponent<Player>();
		player.m_playerName = name;
		return player;
	}

	private static GameObject Creature(string name, string displayName, bool boss)
	{
		GameObject prefab = new GameObject(name);
		prefab.AddComponent<ZNetView>();
		Humanoid character = prefab.AddComponent<Humanoid>();
		(character.m_name, character.m_health, character.m_boss) = (displayName, 1000, boss);
		// BaseAI is added after ZNetView, so its Awake finds the view.
		prefab.AddComponent<BaseAI>();
		prefab.AddComponent<Rigidbody>();
		return prefab;
	}

	private static GameObject Chest()
	{
		GameObject prefab = new GameObject("piece_chest");
		prefab.AddComponent<ZNetView>().m_persistent = true;
		prefab.AddComponent<Container>();
		prefab.AddComponent<WearNTear>();
		prefab.AddComponent<Piece>();
		return prefab;
	}

	private static GameObject Item(string name, float durability)
	{
		GameObject prefab = new GameObject(name);
		ItemDrop.ItemData item = prefab.AddComponent<ItemDrop>().m_itemData;
		(item.m_dropPrefab, item.m_durability, item.m_maxDurability) = (prefab, durability, durability);
		return prefab;
	}

	/// <summary>
	/// Clone is a MemberwiseClone, so the copy shares any reference fields with the prefab's data.
	/// </summary>
	private static ItemDrop.ItemData ItemOf(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
}
