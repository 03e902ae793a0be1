namespace BagOHeim
{
    // How packs are named.
    public enum NamingStyle
    {
        BagO,
        Plain,
    }

    // Which of our containers a pack behaves as. Numeric values follow declaration order, so an
    // insertion shifts every later member.
    public enum PackKind
    {
        Potions,
        Lunchbox,
        Quiver,
        Portals,
        Backpack,
    }

    // How a pack's icon is drawn.
    public enum PackIconStyle
    {
        Backpack,
        IconOnly,
    }

    // What "can I reach you?" means for a pack at the crafting station.
    public enum RangeMode
    {
        Workbench,
        Distance,
    }
}
