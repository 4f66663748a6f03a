using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// The host's part: what the loader and the game do around the plug-in, and the mouse of a player.
/// </summary>
internal static class Host
{
    /// <summary>
    /// As the loader does: finds the [BepInPlugin] class, adds it to a GameObject and calls its Awake.
    /// </summary>
    internal static void Start()
    {
        var type = Assembly.Load("ToolStacks").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var plugin = new GameObject("BepInEx_Manager").AddComponent(type);
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    internal static Container Chest(string name = "piece_chest_wood(Clone)", int width = 4, int height = 2, ZDO zdo = null)
    {
        var chest = new GameObject(name, typeof(ZNetView), typeof(Container)).GetComponent<Container>();
        chest.GetComponent<ZNetView>().m_zdo = zdo ?? new ZDO();
        (chest.m_width, chest.m_height) = (width, height);
        chest.Awake();
        return chest;
    }

    /// <summary>
    /// Items that stack to 1 are tools that wear and have qualities.
    /// </summary>
    internal static ItemDrop.ItemData Item(string name, int stack = 1, int maxStack = 1, float durability = 100, int quality = 1) => new()
    {
        m_stack = stack,
        m_durability = durability,
        m_quality = quality,
        m_shared = new() { m_name = name, m_maxStackSize = maxStack, m_useDurability = maxStack == 1, m_maxQuality = maxStack == 1 ? 4 : 1, m_icon = new Sprite { name = name } },
    };

    /// <summary>
    /// A new player opens the chest in a new inventory window.
    /// </summary>
    internal static InventoryGui Open(Container chest)
    {
        Player.m_localPlayer = new GameObject("player", typeof(Player)).GetComponent<Player>();
        var gui = new GameObject("inventory window", typeof(InventoryGui)).GetComponent<InventoryGui>();
        gui.Awake();
        gui.m_currentContainer = chest;
        gui.Update();
        return gui;
    }

    /// <summary>
    /// One frame with the mouse over a cell of the grid, the wheel turned by wheel.
    /// </summary>
    internal static void Frame(InventoryGui gui, InventoryGrid grid, int x, int y, float wheel = 0)
    {
        gui.m_playerGrid.m_hovered = gui.m_containerGrid.m_hovered = new Vector2i(-1, -1);
        grid.m_hovered = new Vector2i(x, y);
        ZInput.m_scroll = wheel;
        gui.Update();
        ZInput.m_scroll = 0;
    }

    internal static void Click(InventoryGui gui, InventoryGrid grid, int x, int y, InventoryGrid.Modifier mod = InventoryGrid.Modifier.Select)
    {
        Time.time += 1;
        gui.OnSelectedItem(grid, grid.GetInventory().GetItemAt(x, y), new Vector2i(x, y), mod);
        gui.Update();
    }

    internal static string Tooltip(InventoryGrid grid) =>
        Localization.instance.Localize(grid.GetHoveredElement().GetComponent<UITooltip>().m_text);
}
