using System.Windows.Controls;

/// <summary>
/// Pairs a line's highlight image with the index of the line's first character.
/// </summary>
sealed class HighlightSlot
{
    public int Start;
    public Image Image;

    public HighlightSlot(int start, Image image)
    {
        Start = start;
        Image = image;
    }
}
