using System.IO;

namespace AudioNote.Native
{
    internal static class Tempest
    {
        /// <summary>
        /// The license agreement, embedded as a text file.
        /// </summary>
        internal static Stream EULAResource
        {
            get { return typeof(Tempest).Assembly.GetManifestResourceStream("EULA.txt"); }
        }
    }
}
