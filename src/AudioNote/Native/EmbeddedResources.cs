using System.IO;

namespace AudioNote.Native
{
    internal static class EmbeddedResources
    {
        /// <summary>
        /// The license agreement, embedded as a text file.
        /// </summary>
        internal static Stream EULAResource
        {
            get { return typeof(EmbeddedResources).Assembly.GetManifestResourceStream("EULA.txt"); }
        }
    }
}
