/*
 * Bit flags that select rectangle corners; All combines the four and None selects none.
 */
namespace Plasmoid.Extensions
{
    public enum RectangleEdgeFilter
    {
        None        = 0,
        TopLeft     = 1 << 0,
        TopRight    = 1 << 1,
        BottomLeft  = 1 << 2,
        BottomRight = 1 << 3,
        All         = TopLeft | TopRight | BottomLeft | BottomRight,
    }
}
