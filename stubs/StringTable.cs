using System.Globalization;

/// <summary>
/// Stand-in for the program's table of hidden strings. It holds no strings and decodes nothing:
/// every id comes back as its own decimal text, so each call site keeps its id visible.
/// </summary>
public static class StringTable
{
    public static string mq(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
