/*
 * Checks the rules the job tests lean on: how much a chest with piles can take, how Fold moves
 * items from rows below a box's height, and that a failed load does not leave piles bypassed.
 */
using System;
using System.IO;
using ToolStacks;
using Xunit;
using static Host;

/// <summary>
/// The rules and error paths the jobs rest on.
/// </summary>
public class Rules
{
    [Fact]
    public void Stacks_fit_into_empty_cells_and_the_free_part_of_single_stacks_of_their_name()
    {
        // Wood at 40 of 50 takes one cell and the two axes pile in the other, so no cell is empty.
        var inv = Chest(width: 2, height: 1).m_inventory;
        inv.AddItem(Item("wood", 40, 50));
        inv.AddItem(Jobs.Axe());
        inv.AddItem(Jobs.Axe());
        // Ten more wood fit the 10 free in that stack, but eleven do not, since there is no empty
        // cell for the rest.
        Assert.True(inv.CanAddItem(Item("wood", 10, 50)));
        Assert.False(inv.CanAddItem(Item("wood", 1, 50), 11));
    }

    [Fact]
    public void Fold_moves_items_below_the_rows_onto_their_pile_or_a_free_cell()
    {
        var inv = new Inventory(2, 3);
        // With Height 2, row 2 of the 2×3 inventory lies below the box's rows.
        var box = new Box { Height = 2 };
        var (axe, stray, wood) = (Jobs.Axe(), Jobs.Axe(), Item("wood", 5, 50));
        (axe.m_gridPos, stray.m_gridPos, wood.m_gridPos) = (new Vector2i(1, 0), new Vector2i(0, 2), new Vector2i(1, 2));
        inv.m_inventory.AddRange(new[] { axe, stray, wood });
        // The stray joins the axe pile at (1,0), and the wood, which has no pile, takes the free
        // cell (0,1). Fold returns true when it moved something and false once nothing is left
        // below the rows.
        Assert.True(Piles.Fold(inv, box));
        Assert.Equal(new Vector2i(1, 0), stray.m_gridPos);
        Assert.Equal(new Vector2i(0, 1), wood.m_gridPos);
        Assert.False(Piles.Fold(inv, box));
    }

    [Fact]
    public void A_failed_load_stops_bypassing_the_piles()
    {
        var chest = Chest();
        // Saved data too short for the load makes Load throw. Afterwards Loading must be false, so
        // later adds go through the piles again.
        chest.m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(new byte[] { 1, 0, 0, 0 }));
        Assert.Throws<EndOfStreamException>(() => chest.Load());
        Assert.False(Piles.Of(chest.m_inventory).Loading);
    }
}
