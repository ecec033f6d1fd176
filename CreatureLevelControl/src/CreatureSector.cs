/*
 * Tracks creature kills per map sector with networked CreatureSector objects that keep their kill
 * count and last kill time in their ZDO, and turns those counts into bonus levels. When an owned
 * creature dies, increaseSectorKills makes sure a sector object exists in each cell of the 3x3
 * block around it, adds to all of them and announces when a threshold from creatureSectorLevelUp
 * is newly crossed, optionally pinning the spot on every client's map through an RPC.
 * sectorBonusLevel reads the highest kill count in the same block to pick the bonus. The sector
 * prefab is registered when ZNetScene wakes, and live instances sit in a static set.
 */
using System.Globalization;
using HarmonyLib;

namespace CreatureLevelControl;

public class CreatureSector: MonoBehaviour
{
	/// <summary>
	/// Filled and emptied by each instance's Awake and OnDestroy, and replaced with an empty set
	/// whenever a ZNetScene wakes.
	/// </summary>
	private static HashSet<CreatureSector> creatureSectors = new HashSet<CreatureSector>();

	private static readonly Queue<Pin> pins = new Queue<Pin>();
	private ZNetView zNetView = null!;

	public float sectorKills
	{
		// Kills read as 0 once the last kill is older than creatureSectorResetTime minutes, e.g.
		// 30 gives an 1800-second window, while 0 never expires them. Because increments go
		// through this getter, the first kill after expiry starts the count over.
		get => CreatureLevelControl.creatureSectorResetTime.Value == 0 || lastSectorKill > ZNet.instance.GetTimeSeconds() - 60 * CreatureLevelControl.creatureSectorResetTime.Value ? zNetView.GetZDO().GetFloat("kills", 0) : 0;
		private set => zNetView.GetZDO().Set("kills", value);
	}

	private float lastSectorKill
	{
		get => zNetView.GetZDO().GetFloat("last kill", 0);
		set => zNetView.GetZDO().Set("last kill", value);
	}

	public static CreatureSector? currentSector(ZNetView netView)
	{
		Vector2i sector = netView.GetZDO().GetSector();
		return creatureSectors.FirstOrDefault(cz => cz.zNetView.GetZDO().GetSector() == sector);
	}

	/// <summary>
	/// Entries that fail to parse become 0 and are dropped along with explicit zeros, so
	/// "10,abc,25" yields 10 and 25; the string is reparsed on each use.
	/// </summary>
	private static IEnumerable<float> SectorLevels => CreatureLevelControl.creatureSectorLevelUp.Value.Split(',').Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float val) ? val : 0).Where(level => level != 0);

	private struct Pin
	{
		public double removalTime;
		public Minimap.PinData pin;
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
	private static class RegisterRPCPatch
	{
		/// <summary>
		/// Every peer registers the handler, which pins the sent position on its map and queues the
		/// pin for removal after creatureSectorPingTime seconds.
		/// </summary>
		private static void Postfix() => ZRoutedRpc.instance.Register<ZPackage>("cllc creaturesectorlevelup", HandleSectorLevelUp);

		private static void HandleSectorLevelUp(long id, ZPackage package)
		{
			Vector3 pos = package.ReadVector3();
			string name = package.ReadString();
			Minimap.PinData pin = Minimap.instance.AddPin(pos, Minimap.PinType.EventArea, name, save: false, isChecked: false);
			pins.Enqueue(new Pin
			{
				removalTime = ZNet.instance.GetTimeSeconds() + CreatureLevelControl.creatureSectorPingTime.Value,
				pin = pin,
			});
		}
	}

	public void Awake()
	{
		creatureSectors.Add(this);
		zNetView = GetComponent<ZNetView>();
	}

	public void OnDestroy() => creatureSectors.Remove(this);

	[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
	private class SkipAwakeInit
	{
		public static bool skipAwake;

		/// <summary>
		/// While skipAwake is set, every ZNetView.Awake is skipped; it is raised only around
		/// building the sector template, so the ZNetView added to it does not run Awake.
		/// </summary>
		private static bool Prefix() => !skipAwake;
	}

	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
	private class PatchCreatureSectors
	{
		/// <summary>
		/// Builds the sector template as a hidden, persistent networked object and adds it to the
		/// scene's prefab list so it can be fetched by name and instantiated.
		/// </summary>
		private static void Prefix(ZNetScene __instance)
		{
			SkipAwakeInit.skipAwake = true;
			GameObject prefab = new GameObject("CLLC_CreatureSector")
			{
				hideFlags = HideFlags.HideInHierarchy
			};
			ZNetView netView = prefab.AddComponent<ZNetView>();
			netView.m_persistent = true;
			prefab.AddComponent<CreatureSector>();
			__instance.m_prefabs.Add(prefab);
			SkipAwakeInit.skipAwake = false;
			creatureSectors = new HashSet<CreatureSector>();
		}
	}

	/// <summary>
	/// Scans thresholds from the last one down and returns the position plus one of the first that
	/// kills strictly exceed: with [10, 25, 50], 30 kills give 2, and exactly 10 kills give 0.
	/// </summary>
	private static int sectorBonusLevel(float kills, float[] sectorLevels)
	{
		for (int i = sectorLevels.Length - 1; i >= 0; --i)
		{
			if (kills > sectorLevels[i])
			{
				return i + 1;
			}
		}

		return 0;
	}

	/// <summary>
	/// A per-creature curve for the current world level replaces the global thresholds; a curve
	/// with a single value of 0 or less keeps the global thresholds and multiplies the result by
	/// its negation, so [-2] doubles the bonus and [0] removes it.
	/// </summary>
	public static int sectorBonusLevel(Character character)
	{
		float[]? valCurve = null;
		int starMultiplier = 1;
		if (Utils.GetToggle(CreatureLevelControl.configFileActive) && CreatureLevelControl.PrefabConfig.TryGetValue(character.m_name, out CreatureConfig config) && config.sectorStars != null)
		{
			config.sectorStars.TryGetValue(API.GetWorldLevel(), out valCurve);
			if (valCurve is { Length: 1 } && valCurve[0] <= 0)
			{
				starMultiplier = (int)-valCurve[0];
				valCurve = null;
			}
		}

		if (valCurve == null)
		{
			valCurve = SectorLevels.ToArray();
		}

		Vector2i zone = character.GetComponent<ZNetView>().GetZDO().GetSector();
		float baseKills = 0;
		// Takes the largest kill count among sectors in the 3x3 block around the creature's
		// sector.
		foreach (CreatureSector sector in creatureSectors)
		{
			Vector2i diff = sector.zNetView.GetZDO().GetSector() - zone;
			if (Math.Abs(diff.x) <= 1 && Math.Abs(diff.y) <= 1 && baseKills < sector.sectorKills)
			{
				baseKills = sector.sectorKills;
			}
		}

		return sectorBonusLevel(baseKills, valCurve) * starMultiplier;
	}

	public void Update()
	{
		// Runs in every sector instance, but the queue is shared, so each due pin is removed once.
		while (pins.Count > 0 && pins.Peek().removalTime < ZNet.instance.GetTimeSeconds())
		{
			Minimap.instance.RemovePin(pins.Dequeue().pin);
		}
	}

	private void increaseSectorKills(List<CreatureSector> neighborSectors, float count)
	{
		// The maximum is taken before the increment and includes this sector.
		float maxKills = neighborSectors.Max(cz => cz.sectorKills);
		sectorKills += count;
		// Announces only if this sector now leads its neighbours and the number of thresholds
		// below its count changed: with [10, 25], rising past a maximum of 9 to 11 moves that
		// number from 0 to 1.
		if (sectorKills > maxKills && SectorLevels.Count(s => s < maxKills) != SectorLevels.Count(s => s < sectorKills))
		{
			string msg = "The creatures near " + Player.m_localPlayer.GetHoverName() + " grow in power to avenge the death of their kin.";
			foreach (Player player in Player.GetAllPlayers())
			{
				switch (CreatureLevelControl.creatureSectorAnnouncementScope.Value)
				{
					case CreatureLevelControl.CreatureSectorAnnouncementScope.LocalArea:
						{
							Vector3 diff = player.transform.position - transform.position;
							// LocalArea reaches players within 96 units of the sector object on
							// both the x and z axes.
							if (Math.Max(Math.Abs(diff.x), Math.Abs(diff.z)) < 2 * 48)
							{
								player.Message(MessageHud.MessageType.Center, msg);
							}

							break;
						}

					case CreatureLevelControl.CreatureSectorAnnouncementScope.Global:
						player.Message(MessageHud.MessageType.Center, msg);
						break;
				}
			}

			if (CreatureLevelControl.creatureSectorPingTime.Value > 0)
			{
				ZPackage package = new ZPackage();
				package.Write(Player.m_localPlayer.transform.position);
				package.Write(Player.m_localPlayer.GetPlayerName());
				ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "cllc creaturesectorlevelup", package);
			}
		}

		lastSectorKill = (float)ZNet.instance.GetTimeSeconds();
	}

	public static void increaseSectorKills(Character character)
	{
		ZNetView netView = character.GetComponent<ZNetView>();
		// Only the peer owning the dead creature's ZDO counts the kill, so it is counted once.
		if (!netView.GetZDO().IsOwner())
		{
			return;
		}

		Vector2i zone = netView.GetZDO().GetSector();

		// Offsets of the 3x3 block; offsets already covered by a tracked sector are removed,
		// leaving those that need a new sector object.
		Dictionary<int, HashSet<int>> zonesToCheck = new Dictionary<int, HashSet<int>>
		{
			{-1, new HashSet<int>{ -1, 0, 1 }},
			{0, new HashSet<int>{ -1, 0, 1 }},
			{1, new HashSet<int>{ -1, 0, 1 }},
		};

		List<CreatureSector> neighborSectors = new List<CreatureSector>();
		foreach (CreatureSector sector in creatureSectors)
		{
			Vector2i diff = sector.zNetView.GetZDO().GetSector() - zone;
			if (Math.Abs(diff.x) <= 1 && Math.Abs(diff.y) <= 1)
			{
				zonesToCheck[diff.x].Remove(diff.y);
				neighborSectors.Add(sector);
			}
		}

		foreach (KeyValuePair<int, HashSet<int>> kv in zonesToCheck)
		{
			foreach (int y in kv.Value)
			{
				Vector2i currentZone = zone + new Vector2i(kv.Key, y);
				Vector3 zonePos = ZoneSystem.instance.GetZonePos(currentZone);
				// New sectors add themselves to creatureSectors in Awake and are also listed here
				// so they receive this kill.
				GameObject newCreatureSector = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("CLLC_CreatureSector"), zonePos, Quaternion.identity);
				neighborSectors.Add(newCreatureSector.GetComponent<CreatureSector>());
			}
		}

		float? count = Utils.ReadWithWorldLevelAndStarsFromConfig<float>(character, c => c.sectorCount);
		foreach (CreatureSector sector in neighborSectors)
		{
			// Falls back to 1 kill when no sectorCount is configured for this creature.
			sector.increaseSectorKills(neighborSectors, count ?? 1);
		}
	}

	/// <summary>
	/// Destroys every sector object in the 3x3 block around netView, so the next kill there creates
	/// fresh ones starting from 0.
	/// </summary>
	public static void resetSectorKills(ZNetView netView)
	{
		Vector2i zone = netView.GetZDO().GetSector();

		foreach (CreatureSector sector in creatureSectors)
		{
			Vector2i diff = sector.zNetView.GetZDO().GetSector() - zone;
			if (Math.Abs(diff.x) <= 1 && Math.Abs(diff.y) <= 1)
			{
				sector.GetComponent<ZNetView>().ClaimOwnership();
				ZNetScene.instance.Destroy(sector.gameObject);
			}
		}
	}
}
