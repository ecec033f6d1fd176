// Stand-in for ExtendedItemDataFramework: extra data, made of components, kept beside an item.
using System.Runtime.CompilerServices;

namespace ExtendedItemDataFramework
{
	public class ExtendedItemData
	{
		private readonly List<object> components = new List<object>();

		public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

		public T AddComponent<T>() where T : new()
		{
			T component = new T();
			components.Add(component);
			return component;
		}
	}

	public static class ItemDataExtensions
	{
		private static readonly ConditionalWeakTable<ItemDrop.ItemData, ExtendedItemData> extended = new ConditionalWeakTable<ItemDrop.ItemData, ExtendedItemData>();

		public static bool IsExtended(this ItemDrop.ItemData item) => extended.TryGetValue(item, out _);
		public static ExtendedItemData Extended(this ItemDrop.ItemData item) => extended.GetOrCreateValue(item);
	}
}
