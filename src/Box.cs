/*
 * Per-container state: row height, a loading flag and last seen signature.
 */
namespace ToolStacks;

internal sealed class Box
{
    internal int Height;
    internal bool Loading;
    internal long Seen;
}
