/// <summary>
/// Kind of list marker on a line; the values follow the three bullet buttons.
/// </summary>
internal enum HighlightKind
{
    NONE,
    NUMBER,
    LETTER
}
