/// <summary>
/// A word in the text: its first character and its length.
/// </summary>
internal sealed class WordRange
{
    internal int Start;
    internal int Length;

    internal WordRange(int start, int length)
    {
        Start = start;
        Length = length;
    }

    internal bool IsSameAs(WordRange other)
    {
        return Start == other.Start && Length == other.Length;
    }
}
