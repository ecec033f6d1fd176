// Stand-in for BepInEx, the plugin loader: the plugin base class, its in-memory config and the host's paths.
using System.ComponentModel;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
	}

	/// <summary>The folders of the BepInEx root; the host sets them.</summary>
	public static class Paths
	{
		public static string ConfigPath = "";
		public static string PluginPath = "";
	}

	public static class ThreadingHelper
	{
		public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

		/// <summary>Queues each call for the main thread, where the frame step runs it.</summary>
		private class MainThread : ISynchronizeInvoke
		{
			public bool InvokeRequired => true;

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				Frame.mainThread.Enqueue(() => method.DynamicInvoke(args));
				return Task.CompletedTask;
			}

			public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();
			public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();
		}
	}
}

namespace HarmonyLib
{
	/// <summary>BepInEx ships its own Harmony, which can unpatch what its instance patched.</summary>
	public static class HarmonyExtensions
	{
		public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
	}
}

namespace BepInEx.Configuration
{
	/// <summary>Kept in memory: each entry starts at its default.</summary>
	public class ConfigFile
	{
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new ConfigEntry<T> { Value = defaultValue };
	}

	public class ConfigEntry<T>
	{
		public T Value { get; set; }
	}
}
