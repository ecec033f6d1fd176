// Stand-in for the game's own classes that the plugins call, patch or need to be driven; a flat,
// single-process world where every peer lives in this one process.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
	/// <summary>True until the player is spawned after the first RequestRespawn.</summary>
	public bool m_firstSpawn = true;
	private bool m_requestRespawn;

	public void RequestRespawn() => m_requestRespawn = true;

	private void Update()
	{
		if (m_requestRespawn && Player.m_localPlayer)
		{
			m_requestRespawn = m_firstSpawn = false;
		}
	}
}

public class FejdStartup : MonoBehaviour
{
	/// <summary>
	/// Empty in this stub; the game's Start builds the main menu.
	/// </summary>
	public void Start() { }
}

public record struct Vector2i(int x, int y)
{
	public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
	public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
}

/// <summary>A flat world of 64-unit zones; zone * 64 is a zone's centre.</summary>
public class ZoneSystem : MonoBehaviour
{
	public static ZoneSystem instance;
	public HashSet<string> m_globalKeys = new HashSet<string>();

	private void Awake() => instance = this;
	public void Start() { }
	public static Vector2i GetZone(Vector3 point) => new Vector2i((int)Math.Floor((point.x + 32) / 64), (int)Math.Floor((point.z + 32) / 64));
	public Vector3 GetZonePos(Vector2i zone) => new Vector3(zone.x * 64, 0, zone.y * 64);
	/// <summary>
	/// Always 0 in this stub, a flat world; the game gives the terrain height under the point.
	/// </summary>
	public float GetGroundHeight(Vector3 point) => 0;
	public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

/// <summary>A peer's connection: here only the host name that the admin list holds.</summary>
public class ZSocket
{
	public string m_hostName = "";
	public string GetHostName() => m_hostName;
}

public class ZNetPeer
{
	public ZSocket m_socket = new ZSocket();
	public long m_uid;
	public Player m_player;
	public bool m_server;
}

public class ZNet : MonoBehaviour
{
	public static ZNet instance;
	public static bool m_isServer;
	public static bool m_isDedicated;
	/// <summary>The peer this process acts as: the host sets it, ZRoutedRpc switches it while a handler runs.</summary>
	public static long m_currentPeer;
	public List<ZNetPeer> m_peers = new List<ZNetPeer>();
	public List<string> m_adminList = new List<string>();

	public void Awake()
	{
		instance = this;
		ZRoutedRpc.instance = new ZRoutedRpc();
	}

	public bool IsServer() => m_isServer;
	public bool IsDedicated() => m_isDedicated;
	public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
	public double GetTimeSeconds() => Time.timeAsDouble;
	public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
	public ZNetPeer GetPeerByPlayerName(string name) => m_peers.Find(p => p.m_player && p.m_player.GetPlayerName() == name);
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	public const long Everybody = 0;
	private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

	public long GetServerPeerID() => ZNet.instance.m_peers.Find(p => p.m_server).m_uid;

	public void Register<T>(string name, Action<long, T> handler) => m_functions[name] = (sender, args) => handler(sender, (T)args[0]);

	/// <summary>Runs the handler as the target peer (Everybody: once, here), then restores this peer.</summary>
	public void InvokeRoutedRPC(long target, string method, params object[] args)
	{
		// Unlike the game, nothing is sent over a network: the handler runs in this process while
		// the current peer, local player and server flag are switched to the target's.
		long sender = ZNet.m_currentPeer;
		Player localPlayer = Player.m_localPlayer;
		bool isServer = ZNet.m_isServer;
		if (target != Everybody)
		{
			ZNetPeer peer = ZNet.instance.GetPeer(target);
			ZNet.m_currentPeer = peer.m_uid;
			Player.m_localPlayer = peer.m_player;
			ZNet.m_isServer = peer.m_server;
		}

		try
		{
			foreach (ZPackage package in args.OfType<ZPackage>()) package.Rewind();
			if (m_functions.TryGetValue(method, out Action<long, object[]> handler)) handler(sender, args);
		}
		finally
		{
			ZNet.m_currentPeer = sender;
			Player.m_localPlayer = localPlayer;
			ZNet.m_isServer = isServer;
		}
	}
}

public class ZPackage
{
	private readonly MemoryStream m_stream = new MemoryStream();
	private readonly BinaryWriter m_writer;
	private readonly BinaryReader m_reader;

	public ZPackage()
	{
		m_writer = new BinaryWriter(m_stream);
		m_reader = new BinaryReader(m_stream);
	}

	public void Write(string value) => m_writer.Write(value);
	public void Write(int value) => m_writer.Write(value);
	public void Write(long value) => m_writer.Write(value);
	public void Write(Vector3 value)
	{
		m_writer.Write(value.x);
		m_writer.Write(value.y);
		m_writer.Write(value.z);
	}

	public string ReadString() => m_reader.ReadString();
	public int ReadInt() => m_reader.ReadInt32();
	public long ReadLong() => m_reader.ReadInt64();
	public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
	public int Size() => (int)m_stream.Length;
	internal void Rewind() => m_stream.Position = 0;
}

public class ZDO
{
	private readonly Vector3 m_position;
	private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
	private long m_owner = ZNet.m_currentPeer;

	public ZDO(Vector3 position) => m_position = position;

	public float GetFloat(string name, float defaultValue = 0) => m_values.TryGetValue(name, out object value) ? (float)value : defaultValue;
	public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object value) ? (int)value : defaultValue;
	public void Set(string name, float value) => m_values[name] = value;
	public void Set(string name, int value) => m_values[name] = value;
	public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
	public bool IsOwner() => m_owner == ZNet.m_currentPeer;
	internal void SetOwner() => m_owner = ZNet.m_currentPeer;
}

public class ZNetView : MonoBehaviour
{
	public bool m_persistent;
	private ZDO m_zdo;

	public void Awake() => m_zdo = new ZDO(transform.position);
	public ZDO GetZDO() => m_zdo;
	public void SetPersistent(bool persistent) => m_persistent = persistent;
	public void ClaimOwnership() => m_zdo.SetOwner();
	public bool IsOwner() => m_zdo.IsOwner();
	public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new List<GameObject>();

	public void Awake() => instance = this;
	public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
	public void Destroy(GameObject obj) => UnityEngine.Object.Destroy(obj);
}

public class Minimap : MonoBehaviour
{
	public static Minimap instance;
	public List<PinData> m_pins = new List<PinData>();

	public enum PinType { EventArea }

	public class PinData
	{
		public Vector3 m_pos;
		public PinType m_type;
		public string m_name;
	}

	private void Awake() => instance = this;

	/// <summary>
	/// save and isChecked are ignored here; the pin lives only in m_pins.
	/// </summary>
	public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
	{
		PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name };
		m_pins.Add(pin);
		return pin;
	}

	public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class MessageHud
{
	public enum MessageType { Center }
}

public class Localization
{
	public static Localization instance;
	public string m_language = "English";
	public Dictionary<string, string> m_words = new Dictionary<string, string>();

	/// <summary>Replaces each $word that has a translation.</summary>
	public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
	public string GetSelectedLanguage() => m_language;
}

public class HitData
{
	public float m_damage;
	public Character m_attacker;
	public Character GetAttacker() => m_attacker;
}

public class ZSyncAnimation
{
	public string m_lastTrigger;
	public void SetTrigger(string name) => m_lastTrigger = name;
}

public class Character : MonoBehaviour
{
	public string m_name = "";
	public float m_health = 100;
	public bool m_boss;
	protected ZSyncAnimation m_zanim;
	private float m_hitPoints;
	private int m_level = 1;

	public virtual void Awake()
	{
		m_zanim = new ZSyncAnimation();
		m_hitPoints = GetMaxHealth();
	}

	public bool IsBoss() => m_boss;
	public bool IsPlayer() => this is Player;
	public float GetHealth() => m_hitPoints;
	public float GetMaxHealth() => m_health;
	public void Heal(float hp, bool showText) => m_hitPoints = Math.Min(m_hitPoints + hp, GetMaxHealth());
	public int GetLevel() => m_level;
	public void SetLevel(int level) => m_level = level;
	public virtual string GetHoverName() => m_name;

	public void RPC_Damage(long sender, HitData hit)
	{
		// Raw damage is subtracted here, with no armor, resistances or owner check as the game
		// applies.
		if (m_hitPoints > 0 && (m_hitPoints -= hit.m_damage) <= 0)
		{
			OnDeath();
		}
	}

	/// <summary>
	/// Only destroys the object in this stub; the game's death also spawns effects and drops.
	/// </summary>
	public void OnDeath() => ZNetScene.instance.Destroy(gameObject);
}

public class Humanoid : Character { }

public class Player : Humanoid
{
	public static Player m_localPlayer;
	private static readonly List<Player> s_players = new List<Player>();
	public string m_playerName = "";
	/// <summary>The messages shown to this player.</summary>
	public List<string> m_messages = new List<string>();
	private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

	public override void Awake()
	{
		base.Awake();
		s_players.Add(this);
	}

	private void OnDestroy() => s_players.Remove(this);

	public static List<Player> GetAllPlayers() => s_players;

	public static int GetPlayersInRangeXZ(Vector3 point, float range) => s_players.Count(p => Math.Sqrt(Math.Pow(p.transform.position.x - point.x, 2) + Math.Pow(p.transform.position.z - point.z, 2)) < range);

	public string GetPlayerName() => m_playerName;
	public override string GetHoverName() => m_playerName;
	public string GetHoverText() => GetHoverName();
	/// <summary>
	/// Recorded in m_messages instead of being shown on the HUD as the game does.
	/// </summary>
	public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);
	public Inventory GetInventory() => m_inventory;
}

public class BaseAI : MonoBehaviour
{
	private ZNetView m_nview;
	private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new ItemData();

	/// <summary>Each instance gets its own copy of the prefab's item data.</summary>
	private void Awake() => m_itemData = m_itemData.Clone();

	public class ItemData
	{
		public GameObject m_dropPrefab;
		public int m_stack = 1;
		public Vector2i m_gridPos;
		public float m_durability = 100;
		public float m_maxDurability = 100;
		public int m_quality = 1;

		public float GetMaxDurability() => m_maxDurability;
		public ItemData Clone() => (ItemData)MemberwiseClone();
	}
}

public class Inventory
{
	public string m_name;
	public Sprite m_bkg;
	private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

	/// <summary>
	/// The width and height are ignored here; in the game they set the size of the grid.
	/// </summary>
	public Inventory(string name, Sprite bkg, int w, int h)
	{
		m_name = name;
		m_bkg = bkg;
	}

	public List<ItemDrop.ItemData> GetAllItems() => m_items;

	/// <summary>
	/// Always adds the item in this stub, with no check for free space or stacking as the game
	/// makes.
	/// </summary>
	public void AddItem(ItemDrop.ItemData item, int amount, int x, int y)
	{
		item.m_stack = amount;
		item.m_gridPos = new Vector2i(x, y);
		m_items.Add(item);
	}
}

public class Container : MonoBehaviour
{
	public Inventory m_inventory = new Inventory("Chest", new Sprite(), 5, 2);
	public bool m_inUse;

	/// <summary>The container is broken: its items drop out of it.</summary>
	public void OnDestroyed() => m_inventory.GetAllItems().Clear();
}

public class InventoryGrid
{
	public Inventory m_inventory;

	public void OnLeftClick(ItemDrop.ItemData item) => Take(m_inventory, item);
	public void OnRightClick(ItemDrop.ItemData item) => Take(m_inventory, item);

	/// <summary>Moves the item into the local player's inventory.</summary>
	internal static void Take(Inventory from, ItemDrop.ItemData item)
	{
		if (from.GetAllItems().Remove(item))
		{
			Player.m_localPlayer.GetInventory().GetAllItems().Add(item);
		}
	}
}

public class InventoryGui : MonoBehaviour
{
	public static InventoryGui instance;
	public Button m_takeAllButton;
	public float m_autoCloseDistance = 4f;
	public Container m_currentContainer;
	public InventoryGrid m_containerGrid = new InventoryGrid();

	private void Awake()
	{
		instance = this;
		m_takeAllButton = new GameObject("TakeAll").AddComponent<Button>();
		m_takeAllButton.gameObject.AddComponent<Text>().text = "Take all";
	}

	public void Show(Container container)
	{
		m_currentContainer = container;
		m_containerGrid.m_inventory = container.m_inventory;
		container.m_inUse = true;
	}

	public void Hide()
	{
		if (m_currentContainer) m_currentContainer.m_inUse = false;
		m_currentContainer = null;
	}

	private void Update()
	{
		if (m_currentContainer)
		{
			UpdateContainer(Player.m_localPlayer);
			UpdateInventory(Player.m_localPlayer);
		}
	}

	/// <summary>
	/// Both empty in this stub: the game's updates also close the container once the player is
	/// farther away than m_autoCloseDistance, while here it stays open until Hide.
	/// </summary>
	private void UpdateContainer(Player player) { }
	private void UpdateInventory(Player player) { }

	public void OnTakeAll() => m_currentContainer.m_inventory.GetAllItems().ToList().ForEach(item => InventoryGrid.Take(m_currentContainer.m_inventory, item));
}

public interface Interactable
{
	bool Interact(Humanoid user, bool hold);
	bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class WearNTear : MonoBehaviour { }

public class Piece : MonoBehaviour { }
