using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using ToolStacks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test a job, through the plug-in as its Awake joins it to the stand-in game. The plug-in starts
/// once, with a config file that sets IconColumns.
/// </summary>
public class Jobs
{
    /// <summary>
    /// Runs when the assembly loads, before any test, so the config file exists before Start binds
    /// the settings. The stub reads only "Key = value" lines, so it skips "[General]" and reads
    /// IconColumns as 4.
    /// </summary>
    [ModuleInitializer]
    internal static void StartOnce()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/toolstacks.cfg", "[General]\nIconColumns = 4\n");
        Start();
    }

    /// <summary>
    /// Every axe has the name "axe", so axes added to a listed chest fall into one pile.
    /// </summary>
    internal static ItemDrop.ItemData Axe(float durability = 100, int quality = 1) => Item("axe", durability: durability, quality: quality);

    /// <summary>A listed 4×2 chest with a pile of axes at (0,0), open in a new window.</summary>
    internal static (Inventory inv, InventoryGui gui, List<ItemDrop.ItemData> axes) Pile(int count)
    {
        var chest = Chest();
        var axes = Enumerable.Range(0, count).Select(i => Axe(100 - i * 10, i + 1)).ToList();
        axes.ForEach(axe => chest.m_inventory.AddItem(axe));
        return (chest.m_inventory, Open(chest), axes);
    }

    /// <summary>
    /// The cell where Pile and Full put their axes.
    /// </summary>
    private static readonly Vector2i Origin = new(0, 0);

    [Fact]
    public void Start_binds_the_settings_and_applies_the_patches()
    {
        // IconColumns comes from the file written at start-up. MaxItems is not in that file, so
        // its 200 comes from the plug-in.
        Assert.Equal(4, Plugin.IconColumns.Value);
        Assert.Equal(200, Plugin.MaxItems.Value);
        Assert.True(Plugin.Icons);
        Assert.True(Piles.Is(Chest().m_inventory));
    }

    [Fact]
    public void Texts_are_in_the_language_also_when_it_was_set_up_before_the_start()
    {
        // Setting German first checks that the plug-in's texts reach the word table even when the
        // language was set up before the start.
        Localization.instance.SetupLanguage("German");
        Assert.Equal("No room", Localization.instance.Localize("$toolstacks_noroom"));
        // The private word table is emptied through Traverse, so the final "No room" can only
        // appear if opening the chest adds the plug-in's texts again.
        Traverse.Create(Localization.instance).Field<Dictionary<string, string>>("words").Value.Clear();
        Open(Chest());
        // A repeat of the same message within 0.4 s is held back, as the whole-pile drag test
        // shows, so the clock is moved on a full second before Say.
        Time.time += 1;
        Hooks.Say("toolstacks_noroom");
        Assert.Equal("No room", Player.m_localPlayer.m_lastMessage);
    }

    [Fact]
    public void Marking_gives_piles_to_listed_chests_only()
    {
        Assert.True(Piles.Is(Chest("piece_chest").m_inventory));
        // Only listed names get piles. This chest keeps one item to a cell, so its two axes land
        // in two cells.
        var other = Chest("piece_chest_private(Clone)").m_inventory;
        Assert.False(Piles.Is(other));
        other.AddItem(Axe());
        other.AddItem(Axe());
        Assert.Equal(2, other.m_inventory.Select(i => i.m_gridPos).Distinct().Count());
    }

    [Fact]
    public void Putting_items_in_piles_same_names()
    {
        var inv = Chest().m_inventory;
        // Only the two axes share a name, so they pile at a's cell, while the sword and the wood
        // each take a cell of their own.
        var (a, sword, b, wood) = (Axe(), Item("sword"), Axe(), Item("wood", 10, 50));
        Assert.All(new[] { a, sword, b, wood }, item => Assert.True(inv.AddItem(item)));
        Assert.Equal(new[] { a, b }, Piles.Members(inv, a.m_gridPos));
        Assert.Equal(new Vector2i(1, 0), sword.m_gridPos);
        Assert.Equal(new Vector2i(0, 1), wood.m_gridPos);
    }

    [Fact]
    public void Adding_onto_a_cell()
    {
        var (inv, _, _) = Pile(2);
        inv.AddItem(Item("sword"));
        inv.AddItem(Item("sword"));
        // Placing an axe on the pile's cell joins it, so 2 + 1 = 3.
        Assert.True(inv.AddItem(Axe(), 1, 0, 0, false));
        Assert.Equal(3, Piles.CountAt(inv, Origin));
        // Row 2 lies outside the chest's two rows, and (1,0) holds a sword of another name, so
        // both placements fail. (3,1) is free, so the last placement succeeds.
        Assert.False(inv.AddItem(Axe(), 1, 0, 2, false));
        Assert.False(inv.AddItem(Axe(), 1, 1, 0, false));
        var placed = Axe();
        Assert.True(inv.AddItem(placed, 1, 3, 1, false));
        Assert.Equal(new Vector2i(3, 1), placed.m_gridPos);
    }

    [Fact]
    public void Room_counts_a_pile_as_one_cell_and_keeps_to_MaxItems()
    {
        // The three axes make one pile, so the 2×2 chest shows 3 of 4 cells empty and 1 of 4,
        // which is 25%, used.
        var inv = Chest(width: 2, height: 2).m_inventory;
        for (var i = 0; i < 3; i++)
            inv.AddItem(Axe());
        Assert.Equal(3, inv.GetEmptySlots());
        Assert.True(inv.HaveEmptySlot());
        Assert.Equal(25f, inv.SlotsUsedPercentage());
        // MaxItems caps items, not cells. With the cap at 4, the chest holds 3 and takes one more,
        // then refuses a fifth even though three cells are still free. The setting is static and
        // shared, so it goes back to 200 afterwards.
        Plugin.MaxItems.Value = 4;
        Assert.True(inv.CanAddItem(Axe()));
        inv.AddItem(Axe());
        Assert.False(inv.CanAddItem(Axe()));
        Plugin.MaxItems.Value = 200;
        // The sword, bow and club fill the three free cells, so the knife has no room.
        new[] { "sword", "bow", "club" }.ToList().ForEach(name => inv.AddItem(Item(name)));
        Assert.False(inv.CanAddItem(Item("knife")));
    }

    /// <summary>A listed 2×2 chest with a pile of five axes and a sword: full once spread.</summary>
    private static Container Full()
    {
        var chest = Chest(width: 2, height: 2);
        // Five axes of durability 100 down to 96 pile in one cell and the sword takes another, so
        // only 2 of 4 cells are used. Written one item to a cell, though, the six items need six
        // cells, two more than the chest has.
        for (var i = 0; i < 5; i++)
            chest.m_inventory.AddItem(Axe(100 - i));
        chest.m_inventory.AddItem(Item("sword"));
        return chest;
    }

    [Fact]
    public void Save_writes_one_item_a_cell_and_keeps_the_piles()
    {
        var chest = Full();
        // The save spreads six items over six cells, more than the chest's two rows hold, so the
        // data is read back into a 2×9 inventory whose extra rows take the overflow.
        var saved = new Inventory(2, 9);
        saved.Load(new ZPackage(chest.m_nview.GetZDO().GetString(ZDOVars.s_items)));
        Assert.Equal(6, saved.m_inventory.Select(i => i.m_gridPos).Distinct().Count());
        // At least one item is written below the chest's two rows, while the live chest still
        // keeps its five axes as one pile.
        Assert.Contains(saved.m_inventory, i => i.m_gridPos.y >= 2);
        Assert.Equal(5, Piles.CountAt(chest.m_inventory, Origin));
    }

    [Fact]
    public void Load_folds_back_the_same_piles_in_the_same_order()
    {
        var chest = Full();
        // A second chest on the same ZDO loads the saved data. Matching durability and cell in
        // list order shows that the overflow rows fold back into the same piles, with members in
        // the same order.
        var loaded = Chest(width: 2, height: 2, zdo: chest.m_nview.GetZDO());
        Assert.True(loaded.Load());
        Assert.Equal(chest.m_inventory.m_inventory.Select(i => (i.m_durability, i.m_gridPos)), loaded.m_inventory.m_inventory.Select(i => (i.m_durability, i.m_gridPos)));
    }

    [Fact]
    public void Open_chest_gathers_strays_for_its_owner_only()
    {
        var (inv, gui, _) = Pile(2);
        var stray = Axe();
        // Placing at a cell puts this axe on its own at (3,1), apart from the pile.
        inv.AddItem(stray, 1, 3, 1, false);
        Assert.Equal(new Vector2i(3, 1), stray.m_gridPos);
        var zdo = gui.m_currentContainer.m_nview.GetZDO();
        var revision = zdo.DataRevision;
        // While the local side owns the chest, an update gathers the stray into the pile at Origin
        // and raises the ZDO's data revision.
        gui.Update();
        Assert.Equal(Origin, stray.m_gridPos);
        Assert.True(zdo.DataRevision > revision);
        // Once the chest is no longer owned here, the same update leaves a new stray where it is.
        gui.m_currentContainer.m_nview.m_owner = false;
        inv.AddItem(stray = Axe(), 1, 3, 1, false);
        gui.Update();
        Assert.Equal(new Vector2i(3, 1), stray.m_gridPos);
    }

    [Fact]
    public void Grid_view_shows_count_chosen_member_and_grey_whole_drag()
    {
        var (_, gui, _) = Pile(2);
        var grid = gui.m_containerGrid;
        // In the whole-pile view, the amount shows the member count and the durability bar is
        // hidden.
        var cell = grid.GetElement(0, 0, 4);
        Assert.Equal("2", cell.m_amount.text);
        Assert.False(cell.m_durability.gameObject.activeSelf);
        // Each wheel step of −1 moves the choice on: the first picks member 0 and the second picks
        // member 1, whose 90% and quality 2 the cell then shows.
        Frame(gui, grid, 0, 0, -1);
        Frame(gui, grid, 0, 0, -1);
        Assert.Equal(0.9f, cell.m_durability.m_value);
        Assert.Equal("2", cell.m_quality.text);
        // A third step passes the last of the two members and returns to the whole pile, so the
        // click drags all of it and the icon turns grey.
        Frame(gui, grid, 0, 0, -1);
        Click(gui, grid, 0, 0);
        Assert.Equal(Color.grey, cell.m_icon.color);
    }

    [Fact]
    public void Wheel_picks_a_member_and_locks_the_scroll_over_a_pile()
    {
        var (inv, gui, _) = Pile(3);
        var grid = gui.m_containerGrid;
        var scroll = grid.m_gridRoot.GetComponentInParent<ScrollRect>();
        // Over a pile of three, four steps of −1 pick 0, 1, 2 and then −1, the whole pile; a step
        // of +1 goes back to 2.
        var picks = new[] { -1f, -1, -1, -1, 1 }.Select(wheel =>
        {
            Frame(gui, grid, 0, 0, wheel);
            return Gui.ChosenAt(inv, Origin, 3);
        }).ToList();
        Assert.Equal(new[] { 0, 1, 2, -1, 2 }, picks);
        // Scrolling is off while the pointer is over a pile and returns to 40 over (3,1), which
        // holds no pile.
        Assert.Equal(0, scroll.scrollSensitivity);
        Frame(gui, grid, 3, 1);
        Assert.Equal(40, scroll.scrollSensitivity);
    }

    [Fact]
    public void Tooltip_lists_the_pile_with_icons_on_and_off()
    {
        var (_, gui, axes) = Pile(2);
        var grid = gui.m_containerGrid;
        // Two steps choose axes[1], and the frame without a wheel step then shows its tooltip.
        Frame(gui, grid, 0, 0, -1);
        Frame(gui, grid, 0, 0, -1);
        Frame(gui, grid, 0, 0);
        var take = "Click or drag to take this one\n\n" + axes[1].GetTooltip();
        Assert.Equal("In this stack: 2\n" + take, Tooltip(grid));
        // The icons setting is reached through its private field. With it off, the frame lists
        // each member by name, quality and durability and marks the chosen one with ">". The
        // setting goes back on at once, but the text read afterwards was built while it was off.
        var icons = Traverse.Create(typeof(Plugin)).Field<ConfigEntry<bool>>("icons").Value;
        icons.Value = false;
        Frame(gui, grid, 0, 0);
        icons.Value = true;
        Assert.Equal("In this stack: 2\n  axe q1 100%\n> axe q2 90%\n\n" + take, Tooltip(grid));
    }

    [Fact]
    public void Icon_panel_shows_up_to_40_in_columns_and_flips_at_the_right_edge()
    {
        // The 45 members are more than the 40 the panel shows.
        var (_, gui, _) = Pile(45);
        var grid = gui.m_containerGrid;
        Frame(gui, grid, 0, 0, -1);
        Frame(gui, grid, 0, 0, -1);
        var tip = Traverse.Create<UITooltip>().Field<GameObject>("m_tooltip").Value;
        var panel = (RectTransform)tip.transform.GetChild(0).Find("ToolStacksIcons");
        // Only active cells are counted, so the 40 is what is shown.
        var cells = panel.gameObject.GetComponentsInChildren<InventoryElement>(false);
        Assert.Equal(40, cells.Length);
        Vector2 At(int i) => ((RectTransform)cells[i].transform).anchoredPosition;
        // With IconColumns at 4 from the config file, cells 0 to 3 share a row and cell 4 starts
        // the next row under cell 0.
        Assert.Equal(At(0).y, At(3).y);
        Assert.Equal(At(0).x, At(4).x);
        // Only cell 1, the member chosen by the two wheel steps, is marked.
        Assert.Equal(new[] { 1 }, Enumerable.Range(0, 40).Where(i => cells[i].m_selected.activeSelf));
        Assert.Equal(0, panel.pivot.x);
        // The panel's pivot is on its left (0) at the full screen width and flips to its right (1)
        // on a narrower screen. Screen.width is shared, so it goes back to 1920 before the assert.
        Screen.width = 1600;
        Frame(gui, grid, 0, 0);
        Screen.width = 1920;
        Assert.Equal(1, panel.pivot.x);
    }

    [Fact]
    public void Click_takes_the_chosen_member_alone()
    {
        var (inv, gui, axes) = Pile(3);
        var grid = gui.m_containerGrid;
        Frame(gui, grid, 0, 0, -1);
        Frame(gui, grid, 0, 0, -1);
        // The click drags only the chosen member, axes[1], which stays in the chest's cell until
        // it is put down.
        Click(gui, grid, 0, 0);
        Assert.Same(axes[1], gui.m_dragItem);
        Assert.Same(axes[1], inv.GetItemAt(0, 0));
        Click(gui, gui.m_playerGrid, 0, 0);
        Assert.Same(axes[1], Player.m_localPlayer.GetInventory().GetItemAt(0, 0));
        // One more wheel step chooses a single member again, and the move-click sends only that
        // member, leaving axes[2] alone in the pile.
        Frame(gui, grid, 0, 0, -1);
        Click(gui, grid, 0, 0, InventoryGrid.Modifier.Move);
        Assert.Equal(new[] { axes[2] }, Piles.Members(inv, Origin));
    }

    [Fact]
    public void Whole_pile_drag_moves_what_fits_and_says_no_room()
    {
        var (inv, gui, _) = Pile(3);
        var player = Player.m_localPlayer.GetInventory();
        for (var i = 0; i < 30; i++)
            player.AddItem(Item("gem" + i));
        Frame(gui, gui.m_containerGrid, 0, 0);
        // With no member chosen, the click drags the whole pile, so the drag label shows its count
        // of 3.
        Click(gui, gui.m_containerGrid, 0, 0);
        Assert.Equal("3", gui.m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text);
        Click(gui, gui.m_playerGrid, 6, 3);
        // Two axes moved and one stayed: the player holds 32 items, 30 gems and two axes, and
        // hears "No room".
        Assert.Single(inv.m_inventory);
        Assert.Equal(32, player.m_inventory.Count);
        Assert.Equal("No room", Player.m_localPlayer.m_lastMessage);
        Player.m_localPlayer.m_lastMessage = null;
        // A second "No room" only 0.4 s later is held back.
        Time.time += 0.4f;
        Hooks.Say("toolstacks_noroom");
        Assert.Null(Player.m_localPlayer.m_lastMessage);
    }

    [Fact]
    public void Move_click_moves_the_whole_pile_to_the_player()
    {
        var (inv, gui, _) = Pile(3);
        Frame(gui, gui.m_containerGrid, 0, 0);
        // A move-click with no member chosen sends all three members to the player.
        Click(gui, gui.m_containerGrid, 0, 0, InventoryGrid.Modifier.Move);
        Assert.Empty(inv.m_inventory);
        Assert.Equal(3, Player.m_localPlayer.GetInventory().m_inventory.Count);
    }

    [Fact]
    public void Pile_moves_to_another_cell_of_the_chest()
    {
        var (inv, gui, axes) = Pile(2);
        var sword = Item("sword");
        inv.AddItem(sword);
        var grid = gui.m_containerGrid;
        // Dropping the dragged pile on the sword's cell swaps them: the pile moves to (1,0) and
        // the sword to Origin.
        Click(gui, grid, 0, 0);
        Click(gui, grid, 1, 0);
        Assert.Equal(axes, Piles.Members(inv, new Vector2i(1, 0)));
        Assert.Equal(Origin, sword.m_gridPos);
        // Picking the pile up and putting it back on its own cell ends the drag with nothing
        // changed.
        Click(gui, grid, 1, 0);
        Click(gui, grid, 1, 0);
        Assert.Null(gui.m_dragGo);
        Assert.Equal(axes, Piles.Members(inv, new Vector2i(1, 0)));
    }

    [Fact]
    public void One_member_onto_a_taken_player_cell_goes_to_the_first_empty_slot()
    {
        var (inv, gui, axes) = Pile(3);
        var player = Player.m_localPlayer.GetInventory();
        // The gem takes the player's first cell, so the chosen axe dropped there goes to the first
        // empty slot, (1,0).
        player.AddItem(Item("gem"));
        void TakeFirst()
        {
            Frame(gui, gui.m_containerGrid, 0, 0, -1);
            Click(gui, gui.m_containerGrid, 0, 0);
            Click(gui, gui.m_playerGrid, 0, 0);
        }
        TakeFirst();
        Assert.Equal(new Vector2i(1, 0), axes[0].m_gridPos);
        Assert.True(player.ContainsItem(axes[0]));
        // The gem, the axe and 30 more gems make 32 items, the number the whole-pile test found
        // room for. The next axe therefore cannot be placed, so the pile keeps its other two and
        // the player hears "No room".
        for (var i = 0; i < 30; i++)
            player.AddItem(Item("gem" + i));
        TakeFirst();
        Assert.Equal(2, Piles.CountAt(inv, Origin));
        Assert.Equal("No room", Player.m_localPlayer.m_lastMessage);
    }

    [Fact]
    public void Whole_stack_dropped_on_the_chest_joins_its_pile_or_takes_a_free_cell()
    {
        // The two axes pile at (0,0), leaving (1,0) as the only free cell.
        var chest = Chest(width: 2, height: 1);
        chest.m_inventory.AddItem(Axe());
        chest.m_inventory.AddItem(Axe());
        var gui = Open(chest);
        var player = Player.m_localPlayer.GetInventory();
        var (axe, wood, stone) = (Axe(), Item("wood", 10, 50), Item("stone", 10, 50));
        new[] { axe, wood, stone }.ToList().ForEach(item => player.AddItem(item));
        void Drop(ItemDrop.ItemData item)
        {
            Click(gui, gui.m_playerGrid, item.m_gridPos.x, item.m_gridPos.y);
            Click(gui, gui.m_containerGrid, 0, 0);
        }
        Drop(axe);
        Assert.Equal(3, Piles.CountAt(chest.m_inventory, Origin));
        // Wood has another name, so when dropped on the pile it takes the free cell instead.
        Drop(wood);
        Assert.Equal(new Vector2i(1, 0), wood.m_gridPos);
        // With no free cell left, the stone stays with the player.
        Drop(stone);
        Assert.True(player.ContainsItem(stone));
        Assert.Equal("No room", Player.m_localPlayer.m_lastMessage);
    }

    [Fact]
    public void Whole_pile_dropped_on_the_ground_drops_every_member()
    {
        var (inv, gui, _) = Pile(3);
        Frame(gui, gui.m_containerGrid, 0, 0);
        Click(gui, gui.m_containerGrid, 0, 0);
        // After a whole-pile drag, DropItem with the drag's inventory, item and amount drops every
        // member and empties the chest.
        Assert.True(Player.m_localPlayer.DropItem(gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount));
        Assert.Empty(inv.m_inventory);
    }
}
