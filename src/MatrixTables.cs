internal static partial class MatrixTables
{
    /// <summary>
    /// Readonly fixes only this array reference; its rows and values stay writable.
    /// </summary>
    public static readonly float[][] PrimaryGlyphWidths;
    public static float[][] SecondaryMatrix;
    public static float[][] SecondaryGlyphWidths;
}
