/// <summary>
/// A word in the text: X is its first character and Y its length.
/// </summary>
internal sealed class GridPoint
{
    internal int X;
    internal int Y;

    internal GridPoint(int x, int y)
    {
        X = x;
        Y = y;
    }

    internal bool IsSameAs(GridPoint other)
    {
        return X == other.X && Y == other.Y;
    }
}
