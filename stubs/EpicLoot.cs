// Stand-in for EpicLoot: the magic-item data that an item's extended data can hold.
using System.Text.Json;

namespace EpicLoot
{
	public enum ItemRarity { Magic, Rare, Epic, Legendary }

	public class MagicItemEffect
	{
		public string EffectType;
		public float EffectValue;
	}

	public class MagicItem
	{
		public ItemRarity Rarity;
		public int AugmentedEffectIndex = -1;
		public string DisplayName;
		public string TypeNameOverride;
		public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
	}

	public class MagicItemComponent
	{
		public MagicItem MagicItem;
		/// <summary>The magic item as saved with the item.</summary>
		public string SavedData { get; private set; }

		public void Save() => SavedData = JsonSerializer.Serialize(MagicItem, new JsonSerializerOptions { IncludeFields = true });
	}
}
