namespace DeskSwarm;

/// <summary>16x16 pixel art of a flying desk, one string per row.</summary>
internal static class Icon
{
    /// <summary>
    /// Keep 16 rows of 16 characters each.
    /// </summary>
    public static readonly string[] Pixels =
    {
        "................",
        ".GGGGGG..GGGGGG.",
        "...KgK....KgK...",
        "....g......g....",
        "....g.KKKK.g....",
        "....g.KLUK.g....",
        "....g.KUUK.g....",
        "KKKKKKKKKKKKKKKK",
        "KbbbbbbbbbbbbbbK",
        "KKKKKKKKKKKKKKKK",
        ".KBK........KBK.",
        ".KBK........KBK.",
        ".KKK........KKK.",
        "................",
        "..L..L....L..L..",
        ".L..L....L..L...",
    };
}
