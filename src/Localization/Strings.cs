namespace Localization
{
    /// <summary>
    /// Messages of the recording reader.
    /// </summary>
    internal static class Strings
    {
        internal const string ErrFileIsNotCaf = "The file is not a Core Audio recording.";
        internal const string ErrNotIma4 = "The recording is not in the IMA4 format.";
    }
}
