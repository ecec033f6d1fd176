/*
 * Tests an admin inspecting another player's inventory. Inspect has the local player interact with
 * the other player's SpectateInventory and steps a second so the coroutine fills a chest shown in
 * InventoryGui. Close hides the GUI and steps on, after which the chest is gone. The checks cover
 * the chest's items and magic data, an empty chest for non-admins, blocked taking and the take-all
 * button's label.
 */
using EpicLoot;
using ExtendedItemDataFramework;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class InspectPlayerTests
{
	/// <summary>The local player inspects the other player; the chest is filled by its coroutine.</summary>
	private static Container Inspect(World world)
	{
		world.other.GetComponent<AdminTool.SpectateInventory>().Interact(world.local, false);
		Frame.Step(1);
		return InventoryGui.instance.m_currentContainer;
	}

	private static void Close()
	{
		InventoryGui.instance.Hide();
		// The 1.5 second step lets the hidden chest be destroyed, which is why the chest later
		// tests false.
		Frame.Step(1.5f);
	}

	[Fact]
	public void TheChestHoldsTheTargetsItemsWithTheirMagicDataForAnAdminOnly()
	{
		World world = Host.Start();
		Container chest = Inspect(world);
		Close();
		Assert.Equal(" <color=green>Bjorn's</color> Inventory ", chest.m_inventory.m_name);
		// Each item is written as prefab, stack, grid position, durability and quality.
		Assert.Equal(new[] { "Wood 20 (0, 0) 0 1", "SwordIron 1 (1, 0) 150 2" }, chest.m_inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} {i.m_stack} ({i.m_gridPos.x}, {i.m_gridPos.y}) {i.m_durability} {i.m_quality}"));
		MagicItem magic = chest.m_inventory.GetAllItems()[1].Extended().GetComponent<MagicItemComponent>().MagicItem;
		Assert.Equal(("Stormcaller", ItemRarity.Epic, "Sword", 0), (magic.DisplayName, magic.Rarity, magic.TypeNameOverride, magic.AugmentedEffectIndex));
		Assert.Equal(("ModifyDamage", 12f), (magic.Effects[0].EffectType, magic.Effects[0].EffectValue));
		// Plain wood gets no extended item data.
		Assert.False(chest.m_inventory.GetAllItems()[0].IsExtended());

		// Once no player is an admin, inspecting gives an empty chest.
		ZNet.instance.m_adminList.Clear();
		chest = Inspect(world);
		Close();
		Assert.Empty(chest.m_inventory.GetAllItems());
	}

	[Fact]
	public void WhileInspectingNothingCanBeTakenAndClosingEndsIt()
	{
		World world = Host.Start();
		Container chest = Inspect(world);
		List<ItemDrop.ItemData> items = chest.m_inventory.GetAllItems();
		InventoryGui.instance.m_containerGrid.OnLeftClick(items[0]);
		InventoryGui.instance.m_containerGrid.OnRightClick(items[1]);
		InventoryGui.instance.OnTakeAll();
		// Clicks, take all and the chest's destroy handler move nothing, so both items stay and
		// the local inventory stays empty.
		chest.OnDestroyed();
		Assert.Equal(2, items.Count);
		Assert.Empty(world.local.GetInventory().GetAllItems());
		Text takeAll = InventoryGui.instance.m_takeAllButton.GetComponentInChildren<Text>();
		Assert.Equal("Inspect", takeAll.text);

		Close();
		Assert.False(chest);
		// After inspection ends, a normal chest can be emptied again and the button's label is
		// back to normal.
		Container box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest"), Vector3.zero, Quaternion.identity).GetComponent<Container>();
		box.m_inventory = new Inventory("Chest", null, 5, 2);
		box.m_inventory.AddItem(new ItemDrop.ItemData(), 3, 0, 0);
		InventoryGui.instance.Show(box);
		Frame.Step();
		InventoryGui.instance.OnTakeAll();
		Assert.Single(world.local.GetInventory().GetAllItems());
		Assert.Equal("Take all", takeAll.text);
	}
}
