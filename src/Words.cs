using System.Collections.Generic;

namespace ToolStacks;

/// <summary>
/// The plug-in's texts. Only English ones exist, so every language gets them.
/// </summary>
internal static class Words
{
    private static readonly Dictionary<string, string> english = new()
    {
        ["toolstacks_noroom"] = "No room",
        ["toolstacks_in_stack"] = "In this stack",
        ["toolstacks_pick"] = "Scroll to pick one, or drag to take the whole stack",
        ["toolstacks_take"] = "Click or drag to take this one",
    };

    internal static void Add(Localization localization, string language)
    {
        foreach (var word in english)
            localization.AddWord(word.Key, word.Value);
    }

    /// <summary>
    /// The language may have been set up before the plug-in started, so the words may be missing.
    /// </summary>
    internal static void Ensure()
    {
        var localization = Localization.instance;
        if (localization.Localize("$toolstacks_noroom") == "$toolstacks_noroom")
            Add(localization, null);
    }
}
