/*
 * Lets a player open another player's inventory as a read-only chest view. Interacting with
 * another player spawns a temporary chest 50 units below the ground under them and sends their
 * name to the server. The server checks that the requester is an admin or the host, then forwards
 * the request to the target's client. That client serializes its items, including EpicLoot magic
 * data, and sends them straight back to the requester. The requester rebuilds them into ItemList,
 * and a coroutine copies them into the chest once and tears the chest down on close, while the
 * isSpectating flag drives prefixes that block clicks, take-all and container drops.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExtendedItemDataFramework;
using System.Collections;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("InspectPlayerKG", "kginspct", "0.2.0")]
public class AdminTool : BaseUnityPlugin
{
	/// <summary>
	/// Kept so the static Interact path can start coroutines on a live MonoBehaviour.
	/// </summary>
	private static AdminTool plugin;
	//*********************************** status var
	private static bool isSpectating = false;
	/// <summary>
	/// Reset to false on every open so the coroutine fills the chest at most once per session.
	/// </summary>
	private static bool isUpdated = false;
	/// <summary>
	/// Written by RPC_ReceivedItemList and read by isChestOpen; cleared both when a chest opens and
	/// when it closes.
	/// </summary>
	private static List<ItemDrop.ItemData> ItemList = new List<ItemDrop.ItemData>();
	private static bool FirstEnter = true;
	//*********************************** 

	
	[HarmonyPatch(typeof(ZoneSystem), "Start")]
	public static class GameStartPatch
	{
		/// <summary>
		/// Every peer registers all three handlers, and each handler decides by its own checks
		/// whether to act; the names must match the strings passed to InvokeRoutedRPC.
		/// </summary>
		private static void Prefix() {
			
			ZRoutedRpc.instance.Register<ZPackage>("ReceivedItemListKGMODInspect", RPC_ReceivedItemList);
			ZRoutedRpc.instance.Register<ZPackage>("RequestGetItemsKGMODInspect",RPC_RequestGetItems);
			ZRoutedRpc.instance.Register<ZPackage>("ServerSendRequestKGMODInspect",RPC_ServerSendRequest);
			
		}
		
	}
	[HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
	public static class TakeAll_Button
	{
		/// <summary>
		/// Runs after every UpdateContainer, so the label switches back to "Take all" once
		/// spectating ends.
		/// </summary>
		private static void Postfix(InventoryGui __instance) {
			if (isSpectating){
				__instance.m_takeAllButton.GetComponentInChildren<Text>().text = "Inspect";
			} else {
				__instance.m_takeAllButton.GetComponentInChildren<Text>().text = "Take all";
			}
		}
	}
	[HarmonyPatch(typeof(InventoryGrid), "OnLeftClick")]
	public static class Cancel_LeftClick
	{
		/// <summary>
		/// A Harmony prefix returning false skips the original, so while spectating, clicks in any
		/// grid, including the player's own, are ignored.
		/// </summary>
		private static bool Prefix(InventoryGrid __instance)
		{
			return !isSpectating;
		}
	}
	[HarmonyPatch(typeof(InventoryGrid), "OnRightClick")]
	public static class Cancel_RightClick
	{
		private static bool Prefix(InventoryGrid __instance)
		{
			return !isSpectating;
		}
	}
	[HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
	public static class Cancel_TakeAll
	{
		private static bool Prefix(InventoryGui __instance)
		{
			return !isSpectating;
		}
	}
	[HarmonyPatch(typeof(Container), "OnDestroyed")]
	public static class ContainerDropCancel
	{
		/// <summary>
		/// Matters at close: the coroutine destroys the chest before clearing isSpectating, so this
		/// still skips OnDestroyed for that chest.
		/// </summary>
		private static bool Prefix(Container __instance)
		{
			return !isSpectating;
		}
	}
	[HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
	public static class FirstEnterInventoryBugFix
	{
		//first opening inventory is always bugged(Item is dissappeared) ,so just skip first enter and pretend first time
		private static bool Prefix(InventoryGui __instance) {
			// Only the first UpdateInventory call of the session is skipped; every later call runs
			// the original.
			if (FirstEnter) {
				FirstEnter = false;
				return false;
			} else {
				return true;
			}
		}
	}
	
	/// <summary>
	/// Runs on the server and expects a target name followed by a request type; only the item
	/// request type is relayed. The forwarded package carries the name and the requester's id so
	/// the target can reply directly.
	/// </summary>
	public static void RPC_ServerSendRequest(long sender, ZPackage pkg) {
		if(pkg!=null && pkg.Size()>0){
			string targetPlayerName = pkg.ReadString();
			string requestType = pkg.ReadString();
			if (requestType != "RequestGetItemsKGMODInspect") return;
			ZNetPeer senderPeer = ZNet.instance.GetPeer(sender);//null: the host itself
			if (senderPeer != null && !ZNet.instance.IsAdmin(senderPeer.m_socket.GetHostName())) return;
			ZNetPeer targetPeer = ZNet.instance.GetPeerByPlayerName(targetPlayerName);
			// An unknown name ends here silently, leaving the requester's chest empty until it is
			// closed.
			if (targetPeer == null) return;
			ZPackage sendPkg = new ZPackage();
			
			sendPkg.Write(targetPlayerName);
			sendPkg.Write(sender);
			ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer.m_uid, requestType, sendPkg);
		}
		
		
		
	}
	
	public static void RPC_RequestGetItems(long sender, ZPackage pkg) {
		
		// Only clients answer, and only the one whose local player name equals the requested name.
		if(ZNet.m_isServer==false && pkg!=null && pkg.Size()>0){
			Player player = Player.m_localPlayer;
			string requestedName = pkg.ReadString();
			long requesterPeerID = pkg.ReadLong();
			string playerName = player.GetPlayerName();
			if (requestedName == playerName) {
				ZPackage itemPkg = new ZPackage();
				
				Inventory inventory = player.GetInventory();
				// Layout: item count, then for each item one "prefab$stack$x$y$durability$quality"
				// string such as "Wood$50$3$1$100$1", followed by three more strings. Those three
				// are written even when empty so the reader stays aligned.
				itemPkg.Write(inventory.GetAllItems().Count);
				foreach (ItemDrop.ItemData itemData in inventory.GetAllItems())
				{
					itemPkg.Write(itemData.m_dropPrefab.name 
								+ "$" + itemData.m_stack.ToString()
								+ "$" + itemData.m_gridPos.x.ToString() 
								+ "$" + itemData.m_gridPos.y.ToString() 
								+ "$" + ((int)itemData.m_durability).ToString()
								+ "$" + itemData.m_quality.ToString()
								);
					string effects="";
					string effectValues="";
					string extendedInfo="";
					
					if(itemData.IsExtended()){
						if(itemData.Extended().GetComponent<EpicLoot.MagicItemComponent>()!=null) {
							EpicLoot.MagicItemComponent magicItemComponent = itemData.Extended().GetComponent<EpicLoot.MagicItemComponent>();
							int rarityNumber = 0;
							
							// Rarity is sent as 0 to 3; the receiver maps these back through its
							// switch.
							if(magicItemComponent.MagicItem.Rarity==EpicLoot.ItemRarity.Magic) rarityNumber = 0;
							if(magicItemComponent.MagicItem.Rarity==EpicLoot.ItemRarity.Rare) rarityNumber = 1;
							if(magicItemComponent.MagicItem.Rarity==EpicLoot.ItemRarity.Epic) rarityNumber = 2;
							if(magicItemComponent.MagicItem.Rarity==EpicLoot.ItemRarity.Legendary) rarityNumber = 3;
							
							// Laid out as effect index, display name, rarity number and type name
							// override, separated by '$'.
							extendedInfo = string.Format("{0}${1}${2}${3}", magicItemComponent.MagicItem.AugmentedEffectIndex,magicItemComponent.MagicItem.DisplayName, rarityNumber, magicItemComponent.MagicItem.TypeNameOverride);
							foreach (EpicLoot.MagicItemEffect magicItemEffect in magicItemComponent.MagicItem.Effects)
							{
								// Types and values are joined with '@' and the trailing '@' is
								// trimmed, with values truncated to int. For example, effects
								// A=5.7 and B=3 give "A@B" and "5@3".
								effects += magicItemEffect.EffectType +"@";
								effectValues += string.Format("{0}@",(int)magicItemEffect.EffectValue);
							}
							effects = effects.TrimEnd('@');
							effectValues = effectValues.TrimEnd('@');
						}
					}
					itemPkg.Write(extendedInfo);
					itemPkg.Write(effects);
					itemPkg.Write(effectValues);
				}
				ZRoutedRpc.instance.InvokeRoutedRPC(requesterPeerID, "ReceivedItemListKGMODInspect", itemPkg);
				
				
			}
			
			
		}
	}
	/// <summary>
	/// Runs on the requester; it reads the count, then for each item four strings in the order the
	/// sender wrote them.
	/// </summary>
	public static void RPC_ReceivedItemList(long sender, ZPackage pkg) { 
		
		
		if(pkg!=null && pkg.Size()>0){
			int ItemAmount = pkg.ReadInt();
			
			for(int i=0;i<ItemAmount;i++){
				
				string itemText = pkg.ReadString();
				// Every '$' becomes '@' before splitting, so fields 0 to 5 come out in the
				// sender's order.
				itemText = itemText.Replace("$","@");
				string[] itemFields = itemText.Split('@');
				
				// A prefab instance at the origin supplies a fresh ItemData whose fields are then
				// overwritten.
				GameObject obj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(itemFields[0]), Vector3.zero, Quaternion.identity);
				ItemDrop.ItemData itemData = obj.GetComponent<ItemDrop>().m_itemData;
				itemData.m_stack = Int32.Parse(itemFields[1]);
				itemData.m_gridPos = new Vector2i(Int32.Parse(itemFields[2]), Int32.Parse(itemFields[3]));
				int itemDurability = Int32.Parse(itemFields[4]);
				itemData.m_quality = Int32.Parse(itemFields[5]);
				// Quality is assigned first, and durability is then capped at GetMaxDurability;
				// sent 300 with a maximum of 200, it stores 200.
				itemData.m_durability = (itemDurability>itemData.GetMaxDurability()?itemData.GetMaxDurability():itemDurability);
				
				string extendedData = pkg.ReadString();
				string effect = pkg.ReadString();
				string effectValues = pkg.ReadString();
				
				// Magic data is rebuilt only when a non-empty string arrived and the item has no
				// magic component yet.
				if (extendedData!="" && itemData.Extended().GetComponent<EpicLoot.MagicItemComponent>()==null) {
					
				    string[] magicItemFields = extendedData.Split('$');
					EpicLoot.MagicItemComponent magicItemComponent = itemData.Extended().AddComponent<EpicLoot.MagicItemComponent>();
					magicItemComponent.MagicItem = new EpicLoot.MagicItem();
					magicItemComponent.MagicItem.AugmentedEffectIndex = Int32.Parse(magicItemFields[0]);
					magicItemComponent.MagicItem.DisplayName = magicItemFields[1];
					EpicLoot.ItemRarity itemRarity = EpicLoot.ItemRarity.Magic;
					int rarityInt = Int32.Parse(magicItemFields[2]);
					switch(rarityInt){
						case 0: itemRarity = EpicLoot.ItemRarity.Magic;break;
						case 1: itemRarity = EpicLoot.ItemRarity.Rare;break;
						case 2: itemRarity = EpicLoot.ItemRarity.Epic;break;
						case 3: itemRarity = EpicLoot.ItemRarity.Legendary;break;
						
					}
					magicItemComponent.MagicItem.Rarity = itemRarity;
					magicItemComponent.MagicItem.TypeNameOverride = magicItemFields[3];
					// Types and values are paired by position: effect i takes value i.
					string[] effects = effect.Split('@');
					string[] effectValue = effectValues.Split('@');
					int valueCount = 0;
					foreach(string effectType in effects){
						EpicLoot.MagicItemEffect magicItemEffect = new EpicLoot.MagicItemEffect();
						magicItemEffect.EffectType = effectType;
						magicItemEffect.EffectValue = Int32.Parse(effectValue[valueCount]);
						valueCount+=1;
						magicItemComponent.MagicItem.Effects.Add(magicItemEffect);
					}
					
					magicItemComponent.Save();
					
				}
				// The item data is kept in ItemList and the spawned object is destroyed
				// afterwards.
				ItemList.Add(itemData);
				
				ZNetScene.instance.Destroy(obj);
			}
			
		}
	}
	
	void OnDestroy()
	{
		Harm.UnpatchSelf();
	}

	void Awake()
	{
		// Applies every HarmonyPatch class nested in this assembly; OnDestroy removes them through
		// the same instance.
		Harm.PatchAll();
		plugin = this;
	}
	
	/// <summary>
	/// The Harmony id string comes from Module.Execute, evaluated when the plugin object is
	/// constructed.
	/// </summary>
	Harmony Harm = new Harmony(Module.Execute("", -73591418, 15));
	
	//*********************************** change Interactable
	[HarmonyPatch(typeof(Player), "Awake")]
	public static class Player_AwakePatch
	{
		
		private static void Postfix(Player __instance)
		{
			// Guards against adding a second component if Awake runs again on the same object.
			if (__instance.gameObject.GetComponent<SpectateInventory>()) return;
			if (Player.m_localPlayer != __instance)
			{
				
				__instance.gameObject.AddComponent<SpectateInventory>();
			}
		}
	}
	[HarmonyPatch(typeof(Player), "GetHoverText")]
	public static class ChangeHover
	{
		public static bool Prefix(ref string __result)
		{
			// Replaces the hover text for every Player and skips the original, so the prompt
			// appears on any player.
			__result = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]") + " Inspect Inventory";
			return false;
		}
	}
	//*********************************** player's interact method /has "Player" componenet(instance)
	public class SpectateInventory : MonoBehaviour, Interactable
	{
		public bool Interact(Humanoid user, bool hold)
		{
			// Held presses and presses while a view is already open do nothing.
			if (isSpectating || hold)
			{
				return false;
			}
			else
			{
				Player targetPlayer = GetComponent<Player>();
				((ZSyncAnimation)typeof(Player).GetField("m_zanim", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Player.m_localPlayer)).SetTrigger("interact");
				
				ItemList.Clear();
				
				Vector3 position = targetPlayer.transform.position;
				// The chest sits 50 below ground under the target; the auto-close distance is
				// raised to 300 so the GUI stays open at that range.
				position.y = ZoneSystem.instance.GetGroundHeight(position) - 50;
				InventoryGui.instance.m_autoCloseDistance = 300f;
				GameObject prefab = ZNetScene.instance.GetPrefab("piece_chest");
				GameObject newObj = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
				
				// WearNTear and Piece are removed, and the view is claimed and made
				// non-persistent, so the chest stays a local, temporary prop.
				UnityEngine.Object.Destroy(newObj.GetComponentInParent<WearNTear>());
				UnityEngine.Object.Destroy(newObj.GetComponentInParent<Piece>());
				newObj.GetComponent<ZNetView>().ClaimOwnership();
				newObj.GetComponent<ZNetView>().SetPersistent(false);
				Container itemContainer = newObj.GetComponent<Container>();
				// A fresh 8 by 4 inventory replaces the chest's own, keeping only its background.
				itemContainer.m_inventory = new Inventory("", itemContainer.m_inventory.m_bkg, 8, 4);
				itemContainer.m_inventory.m_name = " <color=green>"+targetPlayer.GetPlayerName()+"'s</color> Inventory ";
				InventoryGui.instance.Show(itemContainer);
				// Flags are set and the coroutine started before the request is sent, so any reply
				// finds the session ready.
				isSpectating = true;
				isUpdated = false;
				plugin.StartCoroutine(plugin.isChestOpen(itemContainer));

				
				ZPackage sendPkg = new ZPackage();
				
				sendPkg.Write(targetPlayer.GetPlayerName());//RequestGetItems
				sendPkg.Write("RequestGetItemsKGMODInspect");
				ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),"ServerSendRequestKGMODInspect",sendPkg);
				
			}
			// Always false, whether or not a view was opened.
			return false;
		}

		
		public bool UseItem(Humanoid user, ItemDrop.ItemData item)
		{
			return false;
		}
		
	}
	//*********************************** Coroutine method
	public IEnumerator isChestOpen(Container c)
	{
		// Waits half a second before the first m_inUse check, then polls once a second. A reply
		// arriving at 1.2 s appears at the 1.5 s poll.
		yield return new WaitForSeconds(0.5f);
		while(c.m_inUse){
			
			if(isUpdated == false){
				if (ItemList.Count > 0) {
					isUpdated = true;
					foreach(ItemDrop.ItemData item in ItemList){
						c.m_inventory.AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y);
					}
				}
			}

			yield return new WaitForSeconds(1f);
		}
		if(c.m_inUse == false){
			//close event
			ItemList.Clear();
			// Restores the auto-close distance, destroys the chest, and clears isSpectating last.
			InventoryGui.instance.m_autoCloseDistance = 4f;
			c.gameObject.GetComponent<ZNetView>().Destroy();
			ZNetScene.instance.Destroy(c.gameObject);
			isSpectating = false;
		}
	}

}
