/*
 * Reads CreatureConfig*.yml files from the configured folders, parses them into
 * CreatureLevelControl.configFile and keeps them in sync through configFileData. loadConfigFile
 * runs once, either after the start screen opens or when a dedicated server's ZNet wakes. It
 * parses the files, publishes their paths and texts as one flat list, attaches a ValueChanged
 * handler and starts folder watchers. Watcher events reparse the files and push them through
 * configFileData, so local edits and received data reach the same handler, which swaps in a new
 * config only when every file parses without errors.
 */
using BepInEx;
using HarmonyLib;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace CreatureLevelControl;

public class CreatureConfigLoader
{
	/// <summary>
	/// Builds PrefabConfig from the loaded config only on the first respawn request of a session,
	/// and does nothing if no config file was loaded.
	/// </summary>
	[HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
	private class PatchConfigReading
	{
		private static void Postfix(bool ___m_firstSpawn)
		{
			if (___m_firstSpawn && CreatureLevelControl.configFile != null)
			{
				CreatureLevelControl.PrefabConfig = CreatureLevelControl.configFile.Process();
			}
		}
	}

	/// <summary>
	/// The start screen is one of two entry points to loadConfigFile; the other is the dedicated
	/// server patch below, and the initialized flag makes the second call return at once.
	/// </summary>
	[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
	private class DelayedConfigLoading
	{
		private static void Postfix()
		{
			loadConfigFile();
		}
	}

	private static List<FileSystemWatcher>? configFileWatchers;
	/// <summary>
	/// Raised by consumeConfigFileEvent while it publishes text just read from disk, so the
	/// ValueChanged handler does not write that same text back to the files.
	/// </summary>
	public static bool SkipSavingOfValueChange = false;
	private static bool initialized;

	private static void loadConfigFile()
	{
		if (initialized)
		{
			return;
		}

		initialized = true;

		// Only the top level of each configured folder is searched here, while the watchers below
		// also fire for subdirectories.
		List<string> configFiles = CreatureLevelControl.configFilePaths.SelectMany(path => Directory.GetFiles(path, "CreatureConfig*.yml")).ToList();
		if (configFiles.Count > 0)
		{
			Dictionary<string, string> configTexts = configFiles.ToDictionary(p => p, File.ReadAllText);
			// All files are parsed into this one ConfigFile in turn; a file that throws a
			// YamlException is skipped, and whatever earlier files added stays in place.
			CreatureLevelControl.configFile = new CreatureConfig.ConfigFile();
			foreach (KeyValuePair<string, string> kv in configTexts)
			{
				try
				{
					object yamlObject = new DeserializerBuilder().Build().Deserialize<object>(kv.Value);
					CreatureLevelControl.configFile.Parse(yamlObject);
					if (CreatureLevelControl.configFile.configErrors.Count > 0)
					{
						Debug.LogError($"Found Creature Level & Loot Control config errors in file at {kv.Key}. Please review the syntax of your file:\n{string.Join("\n", CreatureLevelControl.configFile.configErrors)}");
						Debug.LogWarning("Ignoring some configurations of Creature Level & Loot Control config file and defaulting to the other configuration options instead.");
						// Errors are cleared after each file so the next file's report lists only
						// its own errors.
						CreatureLevelControl.configFile.configErrors.Clear();
					}
				}
				catch (YamlException deserializerException)
				{
					Debug.LogError($"Found a Creature Level & Loot Control config file at {kv.Key}, but parsing failed with an error:\n{deserializerException.Message}" + (deserializerException.InnerException != null ? ": " + deserializerException.InnerException.Message : ""));
					Debug.LogWarning("Ignoring Creature Level & Loot Control config file and reverting to default config instead.");
				}
			}

			// Publishes the files as a flat list alternating path and text, e.g. [pathA, textA,
			// pathB, textB], including texts that failed to parse; the ValueChanged handler pairs
			// them back up.
			CreatureLevelControl.configFileData.Value = configTexts.SelectMany(kv => new[]
			{
				kv.Key, kv.Value
			}).ToList();
		}
		else if (Utils.GetToggle(CreatureLevelControl.configFileActive))
		{
			Debug.LogWarning($"Config file is set to active, but no CreatureConfig*.yml file was found at {string.Join(" or ", CreatureLevelControl.configFilePaths)}.");
		}

		// Attached after the initial publish above, so that first assignment does not reach this
		// handler; later assignments, from a watcher or from synchronized data, go through it.
		CreatureLevelControl.configFileData.ValueChanged += () =>
		{
			if (CreatureLevelControl.configFileData.Value == null)
			{
				return;
			}

			// Regroups the flat list by index / 2: indices 0 and 1 form pair 0, so [pathA, textA,
			// pathB, textB] becomes {pathA: textA, pathB: textB}.
			Dictionary<string, string> configTexts = CreatureLevelControl.configFileData.Value.Select((f, index) => new
			{
				f,
				index
			}).GroupBy(g => g.index / 2).ToDictionary(g => g.First().f, g => g.Last().f);

			bool hasError = false;
			// Parsing goes into a fresh ConfigFile so the current config stays untouched unless
			// every file succeeds.
			CreatureConfig.ConfigFile newConfigFile = new CreatureConfig.ConfigFile();
			foreach (KeyValuePair<string, string> kv in configTexts)
			{
				try
				{
					object yamlObject = new DeserializerBuilder().Build().Deserialize<object>(kv.Value);
					newConfigFile.Parse(yamlObject);
					if (newConfigFile.configErrors.Count > 0)
					{
						Debug.LogError($"Received new Creature Level & Loot Control yaml config data, with errors in file at {kv.Key}. Please review the syntax of your file:\n{string.Join("\n", newConfigFile.configErrors)}");
						newConfigFile.configErrors.Clear();
						hasError = true;
					}
				}
				catch (YamlException deserializerException)
				{
					Debug.LogError($"Received new Creature Level & Loot Control yaml config data, but parsing of {kv.Key} failed with an error:\n{deserializerException.Message}" + (deserializerException.InnerException != null ? ": " + deserializerException.InnerException.Message : ""));
					hasError = true;
				}
			}

			// An error in any file discards the whole update, and the received texts are logged so
			// the rejected data can be inspected.
			if (hasError)
			{
				Debug.LogWarning("Ignoring the changed Creature Level & Loot Control config data, retaining the originally received data. Dumping the config contents for inspection.");
				foreach (KeyValuePair<string, string> kv in configTexts)
				{
					Debug.LogWarning($"Contents of {kv.Key}:");
					Debug.Log(kv.Value);
				}

				return;
			}

			CreatureLevelControl.configFile = newConfigFile;
			// PrefabConfig is rebuilt here only when a running ZNetScene knows the _ZoneCtrl
			// prefab; otherwise the first-respawn patch builds it.
			if (ZNetScene.instance?.GetPrefab("_ZoneCtrl") != null)
			{
				CreatureLevelControl.PrefabConfig = CreatureLevelControl.configFile.Process();
			}

			// Texts are written back to their paths only where configSync is the source of truth,
			// and not when the change came from reading those same files. A failed write is logged
			// for that file and does not stop the others.
			if (!SkipSavingOfValueChange && CreatureLevelControl.configSync.IsSourceOfTruth)
			{
				foreach (KeyValuePair<string, string> kv in configTexts)
				{
					try
					{
						File.WriteAllText(kv.Key, kv.Value);
					}
					catch (IOException e)
					{
						Debug.LogError($"Failed writing config back to {kv.Key}, got error message: {e.Message}");
					}
				}
			}
		};

		// One watcher per configured folder, subfolders included; SynchronizingObject routes the
		// events through BepInEx's ThreadingHelper instead of the watcher's own thread. Deletions
		// are not watched.
		configFileWatchers = CreatureLevelControl.configFilePaths.Select(path =>
		{
			FileSystemWatcher watcher = new FileSystemWatcher(path, "CreatureConfig*.yml");
			watcher.Changed += consumeConfigFileEvent;
			watcher.Created += consumeConfigFileEvent;
			watcher.Renamed += consumeConfigFileEvent;
			watcher.IncludeSubdirectories = true;
			watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
			watcher.EnableRaisingEvents = true;
			return watcher;
		}).ToList();
	}

	/// <summary>
	/// Rereads every matching file, not just the one that changed, and parses them all into a fresh
	/// ConfigFile; if no file is found, nothing changes.
	/// </summary>
	private static void consumeConfigFileEvent(object sender, FileSystemEventArgs args)
	{
		List<string> configFiles = CreatureLevelControl.configFilePaths.SelectMany(path => Directory.GetFiles(path, "CreatureConfig*.yml")).ToList();
		if (configFiles.Count > 0)
		{
			Dictionary<string, string> configTexts = configFiles.ToDictionary(p => p, File.ReadAllText);

			bool hasError = false;
			CreatureConfig.ConfigFile newConfigFile = new CreatureConfig.ConfigFile();
			foreach (KeyValuePair<string, string> kv in configTexts)
			{
				try
				{
					object yamlObject = new DeserializerBuilder().Build().Deserialize<object>(kv.Value);
					newConfigFile.Parse(yamlObject);
					if (newConfigFile.configErrors.Count > 0)
					{
						Debug.LogError($"Found Creature Level & Loot Control config errors in file at {kv.Key}. Please review the syntax of your file:\n{string.Join("\n", newConfigFile.configErrors)}");
						newConfigFile.configErrors.Clear();
						hasError = true;
					}
				}
				catch (YamlException deserializerException)
				{
					Debug.LogError($"Found a Creature Level & Loot Control config file at {kv.Key}, but parsing failed with an error:\n{deserializerException.Message}" + (deserializerException.InnerException != null ? ": " + deserializerException.InnerException.Message : ""));
					hasError = true;
				}
			}

			if (hasError)
			{
				Debug.LogWarning("Ignoring the changed config file, retaining the originally loaded file.");
				return;
			}

			// The flag brackets the assignment so the ValueChanged handler, which parses and
			// applies the texts again, skips writing them back to disk.
			SkipSavingOfValueChange = true;
			CreatureLevelControl.configFileData.Value = configTexts.SelectMany(kv => new[]
			{
				kv.Key, kv.Value
			}).ToList();
			SkipSavingOfValueChange = false;

			Debug.Log("Successfully reloaded Creature Level & Loot Control yml config");
		}
	}


	/// <summary>
	/// On a dedicated server, ZNet.Awake triggers loading; elsewhere the check fails and only the
	/// start screen patch loads the files.
	/// </summary>
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
	private static class DedicatedServerConfigLoading
	{
		private static void Postfix(ZNet __instance)
		{
			if (__instance.IsDedicated() && __instance.IsServer())
			{
				loadConfigFile();
			}
		}
	}
}
