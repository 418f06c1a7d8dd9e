namespace AudioNote.UI
{
    /// <summary>
    /// Texts of the search bar, the symbol picker and the trim window.
    /// </summary>
    internal static class NoteStrings
    {
        internal const string FindNext_Text = "Find Next";
        internal const string FindNext_Name = "FindNext";
        internal const string SymbolCategoryBrackets = "Brackets";
        internal const string SymbolCategoryArrows = "Arrows";
        internal const string SymbolCategoryMath = "Math";
        internal const string SymbolCategoryGreek = "Greek";
        internal const string SymbolCategorySigns = "Signs";
        internal const string SymbolCategoryCurrency = "Currency";
        internal const string SymbolCategoryPuzzle = "Puzzle";
        /// <summary>
        /// {0} is minutes, {1} two-digit seconds.
        /// </summary>
        internal const string Trim_TimeFormat = "Keep the first {0}:{1}";
    }
}
