namespace AudioNote.Resources
{
    /// <summary>
    /// Messages of the audio players and the recorder.
    /// </summary>
    internal static class Strings
    {
        internal const string EXCEPTION_LOADED_INCORRECT_AUDIO_FILE = "The audio file could not be loaded.";
        internal const string RECORDING_LOST = "The audio recording device delivered no sound.";
    }
}
