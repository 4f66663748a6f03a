/*
 * Draws piled cells on inventory grids and lets the player pick one item out of a pile. Each
 * Update groups the grid's items by cell, then shows every cell holding two or more items with one
 * member's icon and the pile size as its amount. Hovering a pile makes the mouse wheel move a
 * chosen index, and the grid's scrolling is locked meanwhile. StartDrag and IsWholeDrag work with
 * the Pending cell set in the click hook to tell when a whole pile is being dragged. Panel
 * attaches an optional icon grid of all members beside the item tooltip.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ToolStacks;

internal static class Gui
{
    /// <summary>
    /// Set by the click hook to the clicked pile's inventory and cell, and always consumed by the
    /// next StartDrag.
    /// </summary>
    internal static (Inventory inv, Vector2i pos)? Pending;

    /// <summary>
    /// Index into the hovered pile; -1 means no member has been picked.
    /// </summary>
    private static int choice = -1;
    /// <summary>
    /// Reused scratch map from cell to items, cleared and refilled on every Update.
    /// </summary>
    private static readonly Dictionary<Vector2i, List<ItemDrop.ItemData>> stacks = new();
    /// <summary>
    /// Per grid, its ScrollRect and the sensitivity it had when first seen, so locking can later
    /// put the original speed back. A null ScrollRect is cached too, so the lookup is not repeated.
    /// </summary>
    private static readonly Dictionary<InventoryGrid, (ScrollRect scroll, float speed)> scrolls = new();
    private static Inventory dragInv;
    private static ItemDrop.ItemData dragHead;
    private static Inventory choiceInv;
    private static Vector2i choicePos;
    private static int choiceCount;

    /// <summary>
    /// Pending is cleared first, so a stale click can never mark a later drag as whole. A drag
    /// counts as whole only when it starts from the same inventory and cell as the pending click
    /// and that cell still holds at least two items.
    /// </summary>
    internal static void StartDrag(ItemDrop.ItemData item, Inventory inventory)
    {
        var pending = Pending;
        Pending = null;
        dragInv = null;
        dragHead = null;
        if (item == null || inventory == null || pending == null || pending.Value.inv != inventory)
            return;
        if (item.m_gridPos.x != pending.Value.pos.x || item.m_gridPos.y != pending.Value.pos.y)
            return;
        if (Piles.CountAt(inventory, item.m_gridPos) < 2)
            return;
        dragInv = inventory;
        dragHead = item;
    }

    internal static bool IsWholeDrag(Inventory inv, ItemDrop.ItemData item)
    {
        // Also false once the GUI is dragging anything other than the recorded head, so the flag
        // ends with the drag without needing a reset.
        if (dragHead == null || inv == null || inv != dragInv || item != dragHead)
            return false;
        var gui = InventoryGui.instance;
        return gui != null && gui.m_dragItem == dragHead;
    }

    internal static int ChosenAt(Inventory inv, Vector2i pos, int count)
    {
        // The choice is valid only for the exact inventory, cell and pile size it was made for. If
        // an item joins or leaves the pile, the count differs and -1 is returned, so an old index
        // can never point at the wrong member.
        if (choiceInv != inv || choicePos.x != pos.x || choicePos.y != pos.y || choiceCount != count)
            return -1;
        return choice;
    }

    internal static void ClearChoice()
    {
        choiceInv = null;
        choice = -1;
        choiceCount = 0;
    }

    /// <summary>
    /// Keeps the current choice while the same pile stays hovered; moving to another cell or a
    /// change in pile size resets it to none.
    /// </summary>
    private static void Hover(Inventory inv, Vector2i pos, int count)
    {
        if (choiceInv == inv && choicePos.x == pos.x && choicePos.y == pos.y && choiceCount == count)
            return;
        choiceInv = inv;
        choicePos = pos;
        choiceCount = count;
        choice = -1;
    }

    /// <summary>
    /// Called after each grid redraw, so it overwrites what the game drew for piled cells.
    /// </summary>
    internal static void Update(InventoryGrid grid)
    {
        var inv = grid.m_inventory;
        var width = inv.GetWidth();
        stacks.Clear();
        foreach (var item in inv.m_inventory)
        {
            if (!stacks.TryGetValue(item.m_gridPos, out var list))
                stacks[item.m_gridPos] = list = new List<ItemDrop.ItemData>(2);
            list.Add(item);
        }
        var gui = InventoryGui.instance;
        var dragging = gui != null && gui.m_dragGo != null;
        var hovered = grid.GetHoveredElement();
        var hoverPos = hovered != null ? grid.GetElementPos(hovered) : new Vector2i(-1, -1);
        List<ItemDrop.ItemData> hoverStack = null;
        // Only piles of two or more count as hovered; single items keep normal behaviour.
        if (hoverPos.x >= 0 && stacks.TryGetValue(hoverPos, out var members) && members.Count >= 2)
            hoverStack = members;
        if (hoverStack != null)
        {
            Hover(inv, hoverPos, hoverStack.Count);
            var wheel = ZInput.GetMouseScrollWheel();
            // Wheel down (negative) steps forward by one, wheel up backward; the wheel is ignored
            // while something is dragged.
            if (wheel != 0 && !dragging)
                choice = Piles.Step(choice, hoverStack.Count, wheel < 0 ? 1 : -1);
            // Stops the wheel from also scrolling the grid while it is used to pick a member.
            LockScroll(grid, true);
        }
        else
        {
            // Checked against this inventory because Update runs for each open grid; without the
            // check the grid that is not hovered would wipe the choice made on the other one.
            if (choiceInv == inv)
                ClearChoice();
            LockScroll(grid, false);
        }
        foreach (var entry in stacks)
        {
            var list = entry.Value;
            if (list.Count < 2)
                continue;
            var element = grid.GetElement(entry.Key.x, entry.Key.y, width);
            if (element == null)
                continue;
            var index = ChosenAt(inv, entry.Key, list.Count);
            // With no choice the first member stands for the pile.
            var chosen = index >= 0 ? list[index] : list[0];
            var whole = IsWholeDrag(inv, list[0]);
            // When a single member is being dragged, another member is shown so the cell doesn't
            // show the item in hand: if list[0] is in hand, list[1] is shown, otherwise list[0].
            if (!whole && dragging && gui.m_dragItem == chosen)
                chosen = list[0] != chosen ? list[0] : list[1];
            Show(element, chosen, whole);
            // The amount field shows the number of items in the pile, not a stack size.
            element.m_amount.enabled = true;
            element.m_amount.text = list.Count.ToString();
        }
        // The panel is hidden during a drag, and only drawn for the hovered pile.
        if (Plugin.Icons && hoverStack != null && !dragging)
            Panel.Show(grid, hoverStack, choice);
    }

    private static void Show(InventoryElement element, ItemDrop.ItemData item, bool grey)
    {
        element.m_icon.enabled = true;
        element.m_icon.sprite = item.GetIcon();
        // Grey marks a pile whose whole contents are being dragged.
        element.m_icon.color = grey ? Color.grey : Color.white;
        Durability(element, item);
        element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
        if (item.m_shared.m_maxQuality > 1)
            element.m_quality.text = item.m_quality.ToString();
    }

    internal static void Durability(InventoryElement element, ItemDrop.ItemData item)
    {
        // The bar appears only for items that use durability and are below their maximum.
        var show = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
        element.m_durability.gameObject.SetActive(show);
        if (!show)
            return;
        // A broken item shows a full bar that flashes: the sine of ten times the time changes sign
        // about every 0.31 seconds, switching between red and clear.
        if (item.m_durability <= 0)
        {
            element.m_durability.SetValue(1f);
            element.m_durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.clear);
        }
        else
        {
            element.m_durability.SetValue(item.GetDurabilityPercentage());
            element.m_durability.ResetColor();
        }
    }

    internal static string TooltipText(Inventory inv, Vector2i pos, List<ItemDrop.ItemData> members)
    {
        // Words.Ensure runs before text with $ keys is built.
        Words.Ensure();
        var index = ChosenAt(inv, pos, members.Count);
        var text = "$toolstacks_in_stack: " + members.Count;
        // In icon mode the member list is left out, since the panel shows it; the chosen or first
        // member's own tooltip follows the hint.
        if (Plugin.Icons)
        {
            var chosen = index >= 0 ? members[index] : members[0];
            return text + "\n" + Piles.Hint(index) + "\n\n" + chosen.GetTooltip();
        }
        // Without icons the text lists the members, and a member's full tooltip is added only once
        // one has been chosen.
        var tooltip = text + "\n" + Piles.Lines(members, index) + "\n\n" + Piles.Hint(index);
        if (index >= 0)
            tooltip += "\n\n" + members[index].GetTooltip();
        return tooltip;
    }

    private static void LockScroll(InventoryGrid grid, bool locked)
    {
        if (!scrolls.TryGetValue(grid, out var view))
        {
            var scroll = grid.m_gridRoot != null ? grid.m_gridRoot.GetComponentInParent<ScrollRect>() : null;
            view = (scroll, scroll != null ? scroll.scrollSensitivity : 0f);
            scrolls[grid] = view;
        }
        if (view.scroll == null)
            return;
        var setting = locked ? 0f : view.speed;
        // Only written when it differs, so the ScrollRect isn't touched every frame.
        if (view.scroll.scrollSensitivity != setting)
            view.scroll.scrollSensitivity = setting;
    }

    /// <summary>
    /// Icon grid of pile members attached to the game's tooltip background, scaled to 72% of a grid
    /// cell.
    /// </summary>
    private static class Panel
    {
        /// <summary>
        /// Harmony accessor for UITooltip's private static m_tooltip field, the tooltip object
        /// currently in use.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameObject> tooltipRef =
            AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

        private static GameObject owner;
        private static RectTransform panel;
        private static readonly List<InventoryElement> cells = new();
        private const float Scale = 0.72f;
        private const float Pad = 8f;
        private const float Gap = 6f;
        /// <summary>
        /// At most 40 members are drawn.
        /// </summary>
        internal const int Max = 40;

        internal static void Show(InventoryGrid grid, List<ItemDrop.ItemData> members, int chosen)
        {
            var tip = tooltipRef.Invoke();
            // Needs a visible tooltip whose first child is a RectTransform; that child is taken as
            // the background the panel attaches to.
            if (tip == null || !tip.activeSelf || tip.transform.childCount == 0)
                return;
            if (tip.transform.GetChild(0) is not RectTransform bkg)
                return;
            // Rebuilt when the tooltip object is a different one, or the panel was destroyed along
            // with it.
            if (owner != tip || panel == null)
                Build(tip, bkg);

            var shown = Math.Min(members.Count, Max);
            // Columns come from the setting but never exceed the shown count and are at least one;
            // rows round up, so 7 items in 4 columns give 2 rows.
            var columns = Math.Max(1, Math.Min(Plugin.IconColumns.Value, shown));
            var rows = (shown + columns - 1) / columns;
            var space = grid.m_elementSpace * Scale;
            // Cells are only ever added; spare ones beyond the shown count are deactivated below
            // and reused later.
            while (cells.Count < shown)
                cells.Add(Cell(grid));
            for (var i = 0; i < cells.Count; i++)
            {
                var element = cells[i];
                var used = i < shown;
                if (element.gameObject.activeSelf != used)
                    element.gameObject.SetActive(used);
                if (!used)
                    continue;
                ((RectTransform)element.transform).anchoredPosition = new Vector2(Pad + (i % columns) * space, -(Pad + (i / columns) * space));
                var item = members[i];
                element.m_icon.enabled = true;
                element.m_icon.sprite = item.GetIcon();
                element.m_icon.color = Color.white;
                Durability(element, item);
                element.m_quality.enabled = item.m_shared.m_maxQuality > 1;
                if (item.m_shared.m_maxQuality > 1)
                    element.m_quality.text = item.m_quality.ToString();
                if (element.m_selected != null)
                    element.m_selected.SetActive(i == chosen);
            }
            panel.sizeDelta = new Vector2(Pad * 2 + columns * space, Pad * 2 + rows * space);
            var corners = new Vector3[4];
            bkg.GetWorldCorners(corners);
            var width = panel.sizeDelta.x * panel.lossyScale.x;
            // The panel sits to the right of the background unless its width plus the gap would
            // pass the screen's right edge; then it is anchored to the left side with its right
            // edge as pivot.
            var flip = corners[2].x + Gap + width > Screen.width;
            panel.anchorMin = panel.anchorMax = new Vector2(flip ? 0f : 1f, 1f);
            panel.pivot = new Vector2(flip ? 1f : 0f, 1f);
            panel.anchoredPosition = new Vector2(flip ? -Gap : Gap, 0f);
        }

        private static void Build(GameObject tip, RectTransform bkg)
        {
            // Old cells belonged to the previous panel, so the list starts empty for the new one.
            cells.Clear();
            owner = tip;
            var root = new GameObject("ToolStacksIcons", typeof(RectTransform));
            panel = (RectTransform)root.transform;
            panel.SetParent(bkg, false);
            var le = root.AddComponent<LayoutElement>();
            // Keeps the tooltip's layout from placing or sizing the panel; it is positioned by
            // hand in Show.
            le.ignoreLayout = true;
            var group = root.AddComponent<CanvasGroup>();
            // The panel takes no clicks or hover, so it cannot interfere with the grid underneath.
            group.blocksRaycasts = false;
            group.interactable = false;
            var image = root.AddComponent<Image>();
            var original = bkg.GetComponent<Image>();
            // Copies the tooltip background's look when there is one, else uses a translucent
            // black fill.
            if (original != null)
            {
                image.sprite = original.sprite;
                image.type = original.type;
                image.color = original.color;
                image.pixelsPerUnitMultiplier = original.pixelsPerUnitMultiplier;
                image.material = original.material;
            }
            else
                image.color = new Color(0, 0, 0, 0.8f);
            image.raycastTarget = false;
        }

        private static InventoryElement Cell(InventoryGrid grid)
        {
            // Each cell is a copy of the grid's own element prefab, so it looks like an inventory
            // slot.
            var element = UnityEngine.Object.Instantiate(grid.m_elementPrefab, panel);
            // Tooltip, input and drag handlers are removed and raycasts turned off, leaving a
            // display-only icon.
            foreach (var tooltip in element.GetComponentsInChildren<UITooltip>(true))
                UnityEngine.Object.DestroyImmediate(tooltip);
            foreach (var handler in element.GetComponentsInChildren<UIInputHandler>(true))
                UnityEngine.Object.DestroyImmediate(handler);
            foreach (var drag in element.GetComponentsInChildren<UIDragHandler>(true))
                UnityEngine.Object.DestroyImmediate(drag);
            foreach (var graphic in element.GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
            var rect = (RectTransform)element.transform;
            // Anchored at the top left to match the offsets computed in Show.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.localScale = Vector3.one * Scale;
            var cell = element.GetComponent<InventoryElement>();
            var binding = element.transform.Find("binding");
            if (binding != null)
                binding.gameObject.SetActive(false);
            // Amount, equipped, queued, no-teleport, food and binding markers are hidden; only
            // icon, durability, quality and selection are used.
            cell.m_amount.enabled = false;
            cell.m_equiped.enabled = false;
            cell.m_queued.enabled = false;
            cell.m_noteleport.enabled = false;
            cell.m_food.enabled = false;
            if (cell.m_selected != null)
                cell.m_selected.SetActive(false);
            return cell;
        }
    }
}
