using System.Drawing;
using System.IO;

namespace AudioNote.Native
{
    /// <summary>
    /// A page image written by the PDF tool. The file is read into memory, so it is not locked
    /// and can be deleted at once.
    /// </summary>
    internal sealed class PixelMap
    {
        private readonly Bitmap bitmap;

        internal PixelMap(string path)
        {
            bitmap = new Bitmap(new MemoryStream(File.ReadAllBytes(path)));
        }

        internal Image anr()
        {
            return bitmap;
        }
    }
}
