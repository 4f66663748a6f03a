/*
 * Harmony patches that route game inventory, container and GUI calls through Piles for inventories
 * marked when their container wakes. Piles.Of returns a Box only for marked inventories, and each
 * patch lets the original method run when there is none. Save writes the inventory through
 * Piles.Spread and then Piles.Restore; Load sets the Box's Loading flag so add hooks stand aside,
 * then folds the items afterwards. Add and free-space queries are answered by Piles, and GUI
 * patches handle member choice on click, whole-pile drags, drops, tooltips and refolding when a
 * chest is shown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ToolStacks;

internal static class Hooks
{
    /// <summary>
    /// Time of the last centre message, used to allow at most one every half second.
    /// </summary>
    private static float lastMessage;

    internal static void Say(string key)
    {
        if (Player.m_localPlayer == null || Time.time - lastMessage < 0.5f)
            return;
        lastMessage = Time.time;
        Words.Ensure();
        // The key is sent with a $ prefix so the game's localization replaces it.
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$" + key);
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    private static class Language
    {
        /// <summary>
        /// Adds this mod's texts each time the game sets up a language.
        /// </summary>
        private static void Postfix(Localization __instance, string language) =>
            Words.Add(__instance, language);
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    private static class ContainerAwake
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Container __instance)
        {
            if (__instance.m_inventory == null || !Plugin.Wanted(__instance))
                return;
            Piles.Mark(__instance.m_inventory, new Box { Height = __instance.m_height });
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    private static class ContainerSave
    {
        /// <summary>
        /// Refreshes the stored height, then lets the original save run unchanged when Piles.Spread
        /// returns nothing.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            var inventory = __instance.m_inventory;
            var box = Piles.Of(inventory);
            if (box == null)
                return true;
            box.Height = __instance.m_height;
            var spread = Piles.Spread(inventory, box);
            if (spread.Count == 0)
                return true;
            var zdo = __instance.m_nview?.GetZDO();
            // Without a ZDO the result of Spread is handed straight to Piles.Restore and the
            // original Save runs.
            if (zdo == null)
            {
                Piles.Restore(spread);
                return true;
            }
            var package = new ZPackage();
            // The finally block makes Piles.Restore run even when Inventory.Save throws.
            try
            {
                inventory.Save(package);
            }
            finally
            {
                Piles.Restore(spread);
            }
            // The package written here goes to the ZDO items key with the current revision
            // recorded, and false skips the original Save.
            zdo.Set(ZDOVars.s_items, package.GetBase64());
            __instance.m_lastRevision = zdo.DataRevision;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Load))]
    private static class ContainerLoad
    {
        /// <summary>
        /// __state carries the Box from Prefix to Postfix and Finalizer. Loading makes the AddItem
        /// hooks defer to the originals while items are read in.
        /// </summary>
        private static void Prefix(Container __instance, out Box __state)
        {
            __state = Piles.Of(__instance.m_inventory);
            if (__state == null)
                return;
            __state.Height = __instance.m_height;
            __state.Loading = true;
        }

        private static void Postfix(Container __instance, bool __result, Box __state)
        {
            if (__state == null)
                return;
            __state.Loading = false;
            // Items are folded and rows updated only when the load reported success.
            if (!__result)
                return;
            Piles.Fold(__instance.m_inventory, __state);
            __instance.UpdateRows();
        }

        /// <summary>
        /// Clears Loading even if Load throws; returning the exception unchanged keeps it thrown.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Box __state)
        {
            if (__state != null)
                __state.Loading = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    private static class AddItem
    {
        /// <summary>
        /// When Piles.Join accepts the item, the original AddItem is skipped and the call reports
        /// success; during loading or on refusal the original runs.
        /// </summary>
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            var box = Piles.Of(__instance);
            if (box == null || box.Loading || !Piles.Join(__instance, box, item))
                return true;
            __instance.Changed(true, false);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
    private static class AddItemAt
    {
        /// <summary>
        /// Same as the plain AddItem hook; the target position is not used.
        /// </summary>
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            var box = Piles.Of(__instance);
            if (box == null || box.Loading || !Piles.Join(__instance, box, item))
                return true;
            __instance.Changed(true, false);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    private static class AddItemAmount
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
        {
            var box = Piles.Of(__instance);
            if (box == null || item == null)
                return true;
            // Piles.AddAt returns null to defer to the original, otherwise the result to return.
            var handled = Piles.AddAt(__instance, box, item, amount, x, y);
            if (handled == null)
                return true;
            __result = handled.Value;
            // Changed is raised only on success and only when a local player exists.
            if (handled.Value && Player.m_localPlayerExists)
                __instance.Changed(true, false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    private static class CanAddItem
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            var box = Piles.Of(__instance);
            // Items without shared data are left to the original check.
            if (box == null || item?.m_shared == null)
                return true;
            __result = Piles.CanAdd(__instance, box, item, stack);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    private static class HaveEmptySlot
    {
        private static bool Prefix(Inventory __instance, ref bool __result)
        {
            var box = Piles.Of(__instance);
            if (box == null)
                return true;
            // Free space is Piles' count of empty cells rather than the game's own.
            __result = Piles.EmptyCells(__instance, box) > 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    private static class GetEmptySlots
    {
        private static bool Prefix(Inventory __instance, ref int __result)
        {
            var box = Piles.Of(__instance);
            if (box == null)
                return true;
            __result = Piles.EmptyCells(__instance, box);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.SlotsUsedPercentage))]
    private static class SlotsUsed
    {
        private static bool Prefix(Inventory __instance, ref float __result)
        {
            var box = Piles.Of(__instance);
            if (box == null)
                return true;
            var total = __instance.GetWidth() * __instance.GetHeight();
            // An inventory with no cells counts as full; otherwise used cells over total, so 8
            // empty of 32 gives 75.
            __result = total <= 0 ? 100f : (total - Piles.EmptyCells(__instance, box)) * 100f / total;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupDragItem))]
    private static class DragItem
    {
        /// <summary>
        /// Runs after the game sets up a drag, so the Pending cell from the click can be checked.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, Inventory inventory) => Gui.StartDrag(item, inventory);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateItemDrag))]
    private static class DragCount
    {
        private static void Postfix(InventoryGui __instance)
        {
            // For a whole-pile drag, the dragged icon's amount label shows the number of items in
            // the pile.
            if (__instance.m_dragGo == null || !Gui.IsWholeDrag(__instance.m_dragInventory, __instance.m_dragItem))
                return;
            var label = __instance.m_dragGo.transform.Find("amount")?.GetComponent<TMP_Text>();
            if (label != null)
                label.text = Piles.CountAt(__instance.m_dragInventory, __instance.m_dragItem.m_gridPos).ToString();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    private static class SelectedItem
    {
        /// <summary>
        /// item is by reference so the original method acts on the member chosen here. Pending is
        /// cleared up front and set again only for an unchosen pile click.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ref ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            Gui.Pending = null;
            if (__instance.m_dragGo != null || item == null || grid == null)
                return true;
            var inv = grid.GetInventory();
            if (!Piles.Is(inv))
                return true;
            var members = Piles.Members(inv, item.m_gridPos);
            if (members.Count < 2)
                return true;
            var index = Gui.ChosenAt(inv, item.m_gridPos, members.Count);
            Gui.ClearChoice();
            if (index >= 0)
            {
                // With a member chosen, it is brought to the front and passed on, so the original
                // picks that one up.
                Piles.BringToFront(inv, members[index]);
                item = members[index];
                return true;
            }
            // Remembered so StartDrag can treat the following drag as a whole-pile drag.
            Gui.Pending = (inv, item.m_gridPos);
            var player = Player.m_localPlayer;
            // With the Move modifier and a container open, the whole pile is sent to the player's
            // inventory here instead of starting a drag.
            if (mod != InventoryGrid.Modifier.Move || player == null || __instance.m_currentContainer == null || player.IsTeleporting())
                return true;
            Gui.Pending = null;
            var target = player.GetInventory();
            // Position -1,-1 is passed as the target; blocked counts items that found no room.
            var moved = Piles.Distribute(inv, item.m_gridPos, target, new Vector2i(-1, -1), out var blocked);
            if (moved > 0)
            {
                inv.Changed(false, false);
                target.Changed(false, false);
                __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
            }
            if (blocked > 0)
                Say("toolstacks_noroom");
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    private static class GridDrop
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            var to = __instance.m_inventory;
            var box = Piles.Of(to);
            var tracked = Piles.Is(fromInventory);
            // Drops involving no tracked inventory, or an item not in the source, go to the
            // original.
            if ((box == null && !tracked) || item == null || fromInventory == null || to == null)
                return true;
            if (!fromInventory.ContainsItem(item))
                return true;
            if (to == fromInventory)
            {
                if (box == null)
                    return true;
                // Dropping onto its own cell is a success with nothing to do.
                if (item.m_gridPos.x == pos.x && item.m_gridPos.y == pos.y)
                {
                    __result = true;
                    return false;
                }
                // Moves within a tracked inventory go through Piles.MoveCell, which moves by cell;
                // targets outside Piles.Inside use the original.
                if (!Piles.Inside(to, box, pos.x, pos.y))
                    return true;
                Piles.MoveCell(to, item.m_gridPos, pos);
                to.Changed(false, false);
                __result = true;
                return false;
            }
            // A whole-pile drag into another inventory sends every member there via
            // Piles.Distribute and succeeds if any moved.
            if (tracked && Gui.IsWholeDrag(fromInventory, item))
            {
                var moved = Piles.Distribute(fromInventory, item.m_gridPos, to, pos, out var blocked);
                if (moved > 0)
                {
                    fromInventory.Changed(false, false);
                    to.Changed(false, false);
                }
                if (blocked > 0)
                    Say("toolstacks_noroom");
                __result = moved > 0;
                return false;
            }
            // Taking one member of a pile onto an occupied cell of an untracked inventory puts it
            // into an empty slot instead, or reports no room.
            if (tracked && box == null && Piles.CountAt(fromInventory, item.m_gridPos) >= 2 && to.GetItemAt(pos.x, pos.y) != null)
            {
                var cell = to.FindEmptySlot(to.TopFirst(item));
                if (cell.x < 0)
                {
                    Say("toolstacks_noroom");
                    __result = false;
                    return false;
                }
                fromInventory.m_inventory.Remove(item);
                item.m_gridPos = cell;
                to.m_inventory.Add(item);
                fromInventory.Changed(false, false);
                to.Changed(false, false);
                __result = true;
                return false;
            }
            if (box == null)
                return true;
            var whole = item.m_stack == amount;
            // A full stack of a pileable item joins the cell found by Piles.CellOf for items of
            // the same name, when the target has room.
            if (whole && Piles.Pileable(item) && Piles.Room(to))
            {
                var pile = Piles.CellOf(to, box, item.m_shared.m_name, item);
                if (pile != null)
                {
                    fromInventory.RemoveItem(item);
                    item.m_gridPos = pile.Value;
                    to.m_inventory.Add(item);
                    to.Changed(false, false);
                    __result = true;
                    return false;
                }
            }
            // A full stack dropped onto a pile of two or more goes to a free cell from
            // Piles.FreeCell instead.
            if (whole && Piles.CountAt(to, pos) >= 2)
            {
                var cell = Piles.FreeCell(to, box, null);
                if (cell == null)
                {
                    Say("toolstacks_noroom");
                    __result = false;
                    return false;
                }
                fromInventory.RemoveItem(item);
                item.m_gridPos = cell.Value;
                to.m_inventory.Add(item);
                to.Changed(false, false);
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    private static class GroundDrop
    {
        /// <summary>
        /// Guards against recursion, since the extra drops below call this patched method again.
        /// </summary>
        private static bool dropping;

        private static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // For a whole-pile drag every other member is dropped in full first; the original then
            // drops the dragged head.
            if (dropping || item == null || !Gui.IsWholeDrag(inventory, item))
                return;
            var pile = Piles.Members(inventory, item.m_gridPos);
            dropping = true;
            try
            {
                foreach (var piled in pile)
                    if (piled != item)
                        __instance.DropItem(inventory, piled, piled.m_stack);
            }
            finally
            {
                dropping = false;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    private static class GridGui
    {
        private static void Postfix(InventoryGrid __instance)
        {
            if (!Piles.Is(__instance.m_inventory))
                return;
            // Errors are caught and logged so a failure here doesn't break the game's grid update.
            try
            {
                Gui.Update(__instance);
            }
            catch (Exception e)
            {
                Plugin.Warn("window: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    private static class GridTooltip
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            // Piles of two or more replace the game's tooltip with the pile text.
            if (item == null || tooltip == null || !Piles.Is(__instance.m_inventory))
                return true;
            var members = Piles.Members(__instance.m_inventory, item.m_gridPos);
            if (members.Count < 2)
                return true;
            tooltip.Set(item.m_shared.m_name, Gui.TooltipText(__instance.m_inventory, item.m_gridPos, members), __instance.m_tooltipAnchor);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    private static class OpenChest
    {
        private static void Prefix(InventoryGui __instance)
        {
            var container = __instance.m_currentContainer;
            // Only the owning client refolds, and never during a drag.
            if (container == null || __instance.m_dragGo != null || !container.IsOwner())
                return;
            var inv = container.m_inventory;
            var box = Piles.Of(inv);
            if (box == null || box.Loading)
                return;
            var signature = Piles.Signature(inv);
            // The signature is compared to the last one seen so an unchanged inventory is not
            // refolded on every update.
            if (signature == box.Seen)
                return;
            box.Height = container.m_height;
            if (Piles.Fold(inv, box))
            {
                container.UpdateRows();
                inv.Changed(false, false);
                Plugin.Debug("gathered the stacks of " + container.name);
            }
            // Recomputed after folding, since folding itself changes the signature.
            box.Seen = Piles.Signature(inv);
        }
    }
}
