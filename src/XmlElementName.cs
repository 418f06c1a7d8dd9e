/// <summary>
/// Element names of a saved note. Under the root element the note is a list of pairs: an element
/// named Name holds a key, and the element after it holds that key's value. A value with child
/// items is held in an element named Note, PartLocation, Extra or Images; Icon elements are passed
/// over.
/// </summary>
internal static class XmlElementName
{
    internal const string Note = "Note";
    internal const string Name = "Key";
    internal const string Icon = "Icon";
    internal const string Extra = "Extra";
    internal const string Images = "Images";
    internal const string PartLocation = "PartLocation";
    internal const string Paper = "Paper";
    internal const string ExtraScriptLocation = "ExtraScriptLocation";
    internal const string Text = "Text";
    internal const string Date = "Date";
    internal const string LastChange = "LastChange";
    internal const string Done = "Done";
    internal const string Title = "Title";
    internal const string Memo = "Memo";
    internal const string Time = "Time";
    internal const string Sample = "Sample";
    internal const string Markers = "Markers";
    internal const string Version = "Version";
}
