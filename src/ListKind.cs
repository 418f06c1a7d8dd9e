/// <summary>
/// Kind of list marker on a line; the values follow the three bullet buttons.
/// </summary>
internal enum ListKind
{
    NONE,
    NUMBER,
    LETTER
}
