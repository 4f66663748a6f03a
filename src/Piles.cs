using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ToolStacks;

/// <summary>
/// Piles in marked chest inventories: two or more items with one grid cell, members in the order of
/// the inventory's list. Inside the chest means the inventory's columns and the chest's rows (Box.Height).
/// None of these calls Inventory.Changed; the callers do.
/// </summary>
internal static class Piles
{
    private static readonly ConditionalWeakTable<Inventory, Box> boxes = new();

    internal static void Mark(Inventory inv, Box box) => boxes.AddOrUpdate(inv, box);

    internal static Box Of(Inventory inv) => inv != null && boxes.TryGetValue(inv, out var box) ? box : null;

    internal static bool Is(Inventory inv) => Of(inv) != null;

    internal static bool Pileable(ItemDrop.ItemData item) => item.m_shared.m_maxStackSize == 1;

    internal static bool Room(Inventory inv) => inv.m_inventory.Count < Plugin.MaxItems.Value;

    internal static bool Inside(Inventory inv, Box box, int x, int y) => x >= 0 && x < inv.GetWidth() && y >= 0 && y < box.Height;

    internal static int CountAt(Inventory inv, Vector2i pos) => inv.m_inventory.Count(i => i.m_gridPos == pos);

    internal static List<ItemDrop.ItemData> Members(Inventory inv, Vector2i pos) => inv.m_inventory.FindAll(i => i.m_gridPos == pos);

    internal static int EmptyCells(Inventory inv, Box box) => Cells(inv, box, true).Count(cell => CountAt(inv, cell) == 0);

    /// <summary>
    /// The cells inside the chest, rows from the top or from the bottom.
    /// </summary>
    private static IEnumerable<Vector2i> Cells(Inventory inv, Box box, bool topFirst)
    {
        for (var row = 0; row < box.Height; row++)
            for (var x = 0; x < inv.GetWidth(); x++)
                yield return new Vector2i(x, topFirst ? row : box.Height - 1 - row);
    }

    /// <summary>
    /// The cell inside the chest of the first item named name, other than item itself.
    /// </summary>
    internal static Vector2i? CellOf(Inventory inv, Box box, string name, ItemDrop.ItemData item) =>
        inv.m_inventory.Where(i => i != item && i.m_shared.m_name == name && Inside(inv, box, i.m_gridPos.x, i.m_gridPos.y))
            .Select(i => (Vector2i?)i.m_gridPos).FirstOrDefault();

    /// <summary>
    /// The first empty cell inside the chest, in the order the game places item.
    /// </summary>
    internal static Vector2i? FreeCell(Inventory inv, Box box, ItemDrop.ItemData item) =>
        Cells(inv, box, inv.TopFirst(item)).Where(cell => CountAt(inv, cell) == 0).Select(cell => (Vector2i?)cell).FirstOrDefault();

    /// <summary>
    /// A pileable item goes onto the pile of its name; false leaves the item to the game.
    /// </summary>
    internal static bool Join(Inventory inv, Box box, ItemDrop.ItemData item)
    {
        if (!Pileable(item) || !Room(inv) || CellOf(inv, box, item.m_shared.m_name, item) is not { } cell)
            return false;
        Put(inv, item, cell);
        return true;
    }

    private static void Put(Inventory inv, ItemDrop.ItemData item, Vector2i cell)
    {
        item.m_gridPos = cell;
        inv.m_inventory.Add(item);
    }

    /// <summary>
    /// Adding onto a cell. Null leaves it to the game.
    /// </summary>
    internal static bool? AddAt(Inventory inv, Box box, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var cell = new Vector2i(x, y);
        // While loading, the spread members saved below the chest's rows come back as they are.
        if (box.Loading)
        {
            if (y < box.Height)
                return null;
            Put(inv, item, cell);
            return true;
        }
        if (!Inside(inv, box, x, y))
            return false;
        var here = Members(inv, cell);
        if (here.Count > 0 && here[0].m_shared.m_name == item.m_shared.m_name && amount == item.m_stack && Pileable(item) && Room(inv))
        {
            Put(inv, item, cell);
            return true;
        }
        return here.Count >= 2 ? false : null;
    }

    /// <summary>
    /// A pile counts as one cell. Stack 0 or less means the item's own stack.
    /// </summary>
    internal static bool CanAdd(Inventory inv, Box box, ItemDrop.ItemData item, int stack)
    {
        var empty = EmptyCells(inv, box);
        if (Pileable(item))
            return Room(inv) && (empty > 0 || CellOf(inv, box, item.m_shared.m_name, item) != null);
        var max = item.m_shared.m_maxStackSize;
        var free = empty * max + inv.m_inventory
            .Where(i => i.m_shared.m_name == item.m_shared.m_name && Inside(inv, box, i.m_gridPos.x, i.m_gridPos.y) && CountAt(inv, i.m_gridPos) == 1)
            .Sum(i => Math.Max(0, max - i.m_stack));
        return free >= (stack <= 0 ? item.m_stack : stack);
    }

    /// <summary>
    /// Every member of a pile but its first moves to a cell of its own: the chest's empty cells, then
    /// the rows below the chest. Returns the moved items with their old cells.
    /// </summary>
    internal static List<(ItemDrop.ItemData item, Vector2i cell)> Spread(Inventory inv, Box box)
    {
        var spread = new List<(ItemDrop.ItemData, Vector2i)>();
        var taken = new HashSet<Vector2i>(inv.m_inventory.Select(i => i.m_gridPos));
        var cells = Cells(inv, box, true).Concat(Below(inv, box)).Where(cell => !taken.Contains(cell)).GetEnumerator();
        foreach (var item in inv.m_inventory.GroupBy(i => i.m_gridPos).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)).ToList())
        {
            cells.MoveNext();
            spread.Add((item, item.m_gridPos));
            item.m_gridPos = cells.Current;
        }
        return spread;
    }

    private static IEnumerable<Vector2i> Below(Inventory inv, Box box)
    {
        for (var y = box.Height; ; y++)
            for (var x = 0; x < inv.GetWidth(); x++)
                yield return new Vector2i(x, y);
    }

    internal static void Restore(List<(ItemDrop.ItemData item, Vector2i cell)> spread)
    {
        foreach (var (item, cell) in spread)
            item.m_gridPos = cell;
    }

    /// <summary>
    /// Gathers each pileable name onto the cell of its first item inside the chest, then moves the items
    /// below the chest's rows onto their pile or a free cell. True when anything moved.
    /// </summary>
    internal static bool Fold(Inventory inv, Box box)
    {
        var moved = false;
        foreach (var item in inv.m_inventory)
        {
            if (!Pileable(item) || !Inside(inv, box, item.m_gridPos.x, item.m_gridPos.y))
                continue;
            var cell = CellOf(inv, box, item.m_shared.m_name, null).Value;
            moved |= Move(item, cell);
        }
        foreach (var item in inv.m_inventory.Where(i => i.m_gridPos.y >= box.Height).ToList())
        {
            var cell = (Pileable(item) ? CellOf(inv, box, item.m_shared.m_name, item) : null) ?? FreeCell(inv, box, item);
            if (cell != null)
                moved |= Move(item, cell.Value);
        }
        return moved;
    }

    private static bool Move(ItemDrop.ItemData item, Vector2i cell)
    {
        if (item.m_gridPos == cell)
            return false;
        item.m_gridPos = cell;
        return true;
    }

    /// <summary>
    /// Changes when any item, its cell, its stack or the list order changes.
    /// </summary>
    internal static long Signature(Inventory inv)
    {
        long signature = 17;
        foreach (var item in inv.m_inventory)
            signature = signature * 31 + HashCode.Combine(RuntimeHelpers.GetHashCode(item), item.m_gridPos, item.m_stack);
        return signature;
    }

    /// <summary>
    /// The wheel steps through none (-1), 0 … count-1 and round again.
    /// </summary>
    internal static int Step(int choice, int count, int dir) => (choice + 1 + dir + count + 1) % (count + 1) - 1;

    internal static string Hint(int index) => index < 0 ? "$toolstacks_pick" : "$toolstacks_take";

    /// <summary>
    /// A line per member: its name, quality where the item has qualities, durability where it wears;
    /// the chosen one marked.
    /// </summary>
    internal static string Lines(List<ItemDrop.ItemData> members, int index) =>
        string.Join("\n", members.Select((item, i) => (i == index ? "> " : "  ") + item.m_shared.m_name
            + (item.m_shared.m_maxQuality > 1 ? " q" + item.m_quality : "")
            + (item.m_shared.m_useDurability ? $" {Math.Round(item.GetDurabilityPercentage() * 100)}%" : "")));

    /// <summary>
    /// Moves item ahead of the other members of its cell, so the game's GetItemAt finds it.
    /// </summary>
    internal static void BringToFront(Inventory inv, ItemDrop.ItemData item)
    {
        var list = inv.m_inventory;
        var first = list.FindIndex(i => i.m_gridPos == item.m_gridPos);
        list.Remove(item);
        list.Insert(first, item);
    }

    /// <summary>
    /// Moves the pile's members into to: onto target when it is a cell that takes the item, else where
    /// to.AddItem puts it. Members that to refuses stay and count in blocked.
    /// </summary>
    internal static int Distribute(Inventory from, Vector2i pos, Inventory to, Vector2i target, out int blocked)
    {
        var moved = 0;
        blocked = 0;
        foreach (var item in Members(from, pos))
        {
            if ((target.x >= 0 && to.AddItem(item, item.m_stack, target.x, target.y, true)) || to.AddItem(item))
            {
                from.m_inventory.Remove(item);
                moved++;
            }
            else
                blocked++;
        }
        return moved;
    }

    /// <summary>
    /// The items of cell a go to b, and those of b to a.
    /// </summary>
    internal static void MoveCell(Inventory inv, Vector2i a, Vector2i b)
    {
        foreach (var item in inv.m_inventory)
            item.m_gridPos = item.m_gridPos == a ? b : item.m_gridPos == b ? a : item.m_gridPos;
    }
}
