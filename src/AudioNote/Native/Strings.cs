namespace AudioNote.Native
{
    /// <summary>
    /// Messages of the PDF viewer.
    /// </summary>
    internal static class Strings
    {
        internal const string PDFViewerForbiddenFolders = "PDF files in system folders cannot be opened.";
        internal const string PDFViewerUnexpectedPdfInfoOutput = "The PDF tool did not report a page size.";
    }
}
