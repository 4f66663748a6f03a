/*
 * Drives the stub game through Host: once the language is set and Host.Start has run, it fills a
 * chest with three axes, a sword and wood and opens the chest's window. It builds a second chest
 * on the first one's ZDO to load the saved items, turns the wheel twice over the axes to print
 * their tooltip, then clicks items into the player's grid and prints both grids.
 */
using System;
using System.Linq;

// The game sets up its language before the loader starts the plug-in.
Localization.instance.SetupLanguage("English");
Host.Start();
var chest = Host.Chest();
var inv = chest.m_inventory;
inv.AddItem(Host.Item("Axe", durability: 100));
inv.AddItem(Host.Item("Sword"));
inv.AddItem(Host.Item("Axe", durability: 40, quality: 2));
inv.AddItem(Host.Item("Axe", durability: 75, quality: 3));
inv.AddItem(Host.Item("Wood", 20, 50));
var gui = Host.Open(chest);
Show("Chest after putting tools in:", gui.m_containerGrid);

// The second chest shares the ZDO that every save of the first chest wrote into.
var loaded = Host.Chest(zdo: chest.m_nview.GetZDO());
loaded.Load();
Console.WriteLine("Loaded from the saved chest: " + string.Join(", ", loaded.m_inventory.m_inventory.Select(i => $"{i.m_shared.m_name} ({i.m_gridPos.x},{i.m_gridPos.y})")));

var grid = gui.m_containerGrid;
Host.Frame(gui, grid, 0, 0, -1);
Host.Frame(gui, grid, 0, 0, -1);
Host.Frame(gui, grid, 0, 0);
Console.WriteLine("\nTooltip over the axes, the wheel turned down twice:\n" + Host.Tooltip(grid));

Host.Click(gui, grid, 0, 0);
Console.WriteLine($"\nTaken: {gui.m_dragItem.m_shared.m_name}, durability {gui.m_dragItem.m_durability}");
Host.Click(gui, gui.m_playerGrid, 0, 0);
Host.Frame(gui, grid, 0, 0);
Host.Click(gui, grid, 0, 0);
Console.WriteLine("Dragging the rest of the stack, label " + gui.m_dragGo.transform.Find("amount").GetComponent<TMPro.TMP_Text>().text);
Host.Click(gui, gui.m_playerGrid, 1, 0);
Show("\nChest:", grid);
Show("Player:", gui.m_playerGrid);

// Prints one line per row with cells joined by "|": the sprite name, plus the amount text when
// that label is shown, padded to nine characters; an empty cell is blank.
static void Show(string title, InventoryGrid grid)
{
    var width = grid.GetInventory().GetWidth();
    Console.WriteLine(title);
    for (var y = 0; y < grid.GetInventory().GetHeight(); y++)
        Console.WriteLine(string.Join("|", Enumerable.Range(0, width).Select(x => grid.GetElement(x, y, width))
            .Select(e => (e.m_icon.enabled ? e.m_icon.sprite.name + (e.m_amount.enabled ? " " + e.m_amount.text : "") : "").PadRight(9))));
}
