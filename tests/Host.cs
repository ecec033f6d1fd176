using System.Reflection;
using BepInEx;
using CreatureLevelControl;
using Xunit;
using Plugin = CreatureLevelControl.CreatureLevelControl;

// The plugins keep static state and Harmony patches: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
	/// <summary>
	/// Starts a world as the example does, in a new folder with these texts as config/CreatureConfig{i}.yml.
	/// A game process loads its config files once; each test stands for a new process, so what an earlier
	/// world left in the plugin's statics is cleared first.
	/// </summary>
	public static World Start(string language, bool dedicated, params string[] configs)
	{
		string root = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(root, "config"));
		for (int i = 0; i < configs.Length; i++)
		{
			File.WriteAllText(Path.Combine(root, "config", $"CreatureConfig{i}.yml"), configs[i]);
		}

		Plugin.configFile = null;
		Plugin.PrefabConfig = new Dictionary<string, CreatureConfig>();
		typeof(CreatureConfigLoader).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
		return World.Start(root, language, dedicated);
	}

	public static World Start(params string[] configs) => Start("English", false, configs);

	public static string ConfigPath(int i) => Path.Combine(Paths.ConfigPath, $"CreatureConfig{i}.yml");

	/// <summary>What the action logs.</summary>
	public static string Log(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter log = new StringWriter();
		Console.SetOut(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}

		return log.ToString();
	}
}
