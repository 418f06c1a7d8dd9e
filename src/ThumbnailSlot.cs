using System.Windows.Controls;

/// <summary>
/// Pairs a thumbnail image with its index.
/// </summary>
sealed class ThumbnailSlot
{
    public int Index;
    public Image Thumbnail;

    public ThumbnailSlot(int index, Image thumbnail)
    {
        Index = index;
        Thumbnail = thumbnail;
    }
}
