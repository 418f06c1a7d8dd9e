namespace Localization
{
    /// <summary>
    /// Messages of the recording reader.
    /// </summary>
    internal static class Strings
    {
        internal const string ErrFileIsNotWAV = "The file is not a Core Audio recording.";
        internal const string ErrInvalidsWAV = "The recording is not in the IMA4 format.";
    }
}
