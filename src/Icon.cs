/*
 * Supplies a fixed pixel grid as plain text, with no logic of its own; each of the sixteen rows is
 * sixteen characters long, so the grid is square.
 */
namespace DeskSwarm;

/// <summary>
/// The icon's 16x16 pixel art, one string per row.
/// </summary>
internal static class Icon
{
    /// <summary>
    /// Each character is one pixel, so changing a row's length or the number of rows breaks the
    /// 16x16 shape.
    /// </summary>
    public static readonly string[] Pixels = new[]
    {
        "................", // 0
        ".GGGGGG..GGGGGG.", // 1
        "...KgK....KgK...", // 2
        "....g......g....", // 3
        "....g.KKKK.g....", // 4
        "....g.KLUK.g....", // 5
        "....g.KUUK.g....", // 6
        "KKKKKKKKKKKKKKKK", // 7
        "KbbbbbbbbbbbbbbK", // 8
        "KKKKKKKKKKKKKKKK", // 9
        ".KBK........KBK.", // 10
        ".KBK........KBK.", // 11
        ".KKK........KKK.", // 12
        "................", // 13
        "..L..L....L..L..", // 14
        ".L..L....L..L...", // 15
    };
}
