// Stand-in for the config-sync library: a synced value raises ValueChanged when set, locally or by the server.
namespace ServerSync
{
	public class ConfigSync
	{
		public ConfigSync(string name) => Name = name;
		public string Name { get; }
		/// <summary>True unless the host made this a client of a server.</summary>
		public bool IsSourceOfTruth { get; set; } = true;
	}

	public class CustomSyncedValue<T>
	{
		private T value;

		public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) => this.value = value;

		public T Value
		{
			get => value;
			set
			{
				this.value = value;
				ValueChanged?.Invoke();
			}
		}

		public event Action ValueChanged;
	}
}
