/*
 * Loader entry point: Awake keeps the instance, binds four settings under General, then applies
 * every Harmony patch in this assembly; other code reads the settings through the static members.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ToolStacks;

/// <summary>
/// The class the loader starts: binds the settings and applies the patches of Hooks.
/// </summary>
[BepInPlugin(Guid, "ToolStacks", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    private const string Guid = "toolstacks";
    private static Plugin instance;
    private static ConfigEntry<string> chests;
    private static ConfigEntry<bool> icons;
    internal static ConfigEntry<int> IconColumns;
    internal static ConfigEntry<int> MaxItems;

    internal static bool Icons => icons.Value;

    private void Awake()
    {
        instance = this;
        chests = Config.Bind("General", "Chests", "piece_chest_wood,piece_chest", "Comma-separated prefab names of the chests that hold stacks.");
        icons = Config.Bind("General", "Icons", true, "Show the stack's icons beside its tooltip.");
        IconColumns = Config.Bind("General", "IconColumns", 5, "Columns of the icon panel.");
        MaxItems = Config.Bind("General", "MaxItems", 200, "The most items one chest holds.");
        // Binding first means a patched method never finds a setting unset.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    /// <summary>
    /// The chest's object name, less a trailing "(Clone)", is listed in Chests.
    /// </summary>
    internal static bool Wanted(Container container)
    {
        var name = container.name;
        if (name.EndsWith("(Clone)"))
            name = name.Substring(0, name.Length - "(Clone)".Length);
        // For example "piece_chest(Clone)" becomes "piece_chest" and matches the list's second
        // entry; spaces around entries are trimmed, and the match is case-sensitive.
        return chests.Value.Split(',').Any(listed => listed.Trim() == name);
    }

    /// <summary>
    /// Both need Awake to have run first, since they log through the instance it stores.
    /// </summary>
    internal static void Warn(string text) => instance.Logger.LogWarning(text);

    internal static void Debug(string text) => instance.Logger.LogDebug(text);
}
