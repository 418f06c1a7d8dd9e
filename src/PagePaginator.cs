/*
 * Cuts the note pad into printed pages by reusing the main window's note pad container as the
 * visual of every page. Setting PageSize, which the constructor does, computes a scale from page
 * width to container width and builds a list of vertical break offsets. With a PDF path and a
 * caption set, there is one page per PDF page; otherwise each page is filled with whole text lines
 * below a header. GetPage then scales and shifts the container so only the slice between two
 * consecutive breaks lands in the print area, and returns that container as the page.
 */
using AudioNote;
using AudioNote.Properties;
using AudioNote.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

/// <summary>
/// Splits the note pad into printable pages.
/// </summary>
internal sealed class PagePaginator : DocumentPaginator
{
    private Size pageSize;
    private int pageCount;
    private int linesPerPage;
    private Rect printArea;
    /// <summary>
    /// Offsets where pages start, beginning with 0; entries n and n+1 bound page n, so the list
    /// holds PageCount + 1 values.
    /// </summary>
    private List<double> pageBreaks;
    private double scale = 1d;

    /// <summary>
    /// Assigning the area's size to PageSize runs the whole break computation, so the container
    /// must already have a nonzero ActualWidth.
    /// </summary>
    public PagePaginator(Rect area)
    {
        printArea = area;
        PageSize = printArea.Size;
    }

    public override DocumentPage GetPage(int pageNumber)
    {
        NotePadGrid container = MainWindow.Instance.NotePadContainer;
        container.LayoutTransform = new ScaleTransform(scale, scale);
        // Break offsets are multiplied by scale here; the translate moves the container up by the
        // slice's top so the slice starts at printArea.Top, and MaxHeight with the arranged height
        // cut it off at the next break.
        double top = pageBreaks[pageNumber] * scale;
        double height = pageBreaks[pageNumber + 1] * scale - top;
        Size size = new Size(pageSize.Width, height);
        container.MaxHeight = height;
        container.RenderTransform = new TranslateTransform(printArea.Left, printArea.Top - top);
        container.Measure(size);
        container.Arrange(new Rect(printArea.Left, printArea.Top, printArea.Width, height));
        // The enclosing viewbox is laid out again so the visual handed back reflects this page's
        // transforms before the next call changes them.
        MainWindow.Instance.ZoomViewbox.UpdateLayout();
        return new DocumentPage(MainWindow.Instance.NotePadContainer, size, Rect.Empty, Rect.Empty);
    }

    /// <summary>
    /// Always true, since the PageSize setter computes every break up front.
    /// </summary>
    public override bool IsPageCountValid
    {
        get
        {
            return true;
        }
    }

    public override int PageCount
    {
        get
        {
            return pageCount;
        }
    }

    public override Size PageSize
    {
        get
        {
            return pageSize;
        }
        set
        {
            pageSize = value;
            // Example: a 600-wide page over an 800-wide container gives a scale of 0.75.
            scale = pageSize.Width / MainWindow.Instance.NotePadContainer.ActualWidth;
            if (SessionBase.PdfPath != null && SessionBase.CurrentNote.Caption != null)
            {
                pageCount = MainWindow.Instance.PdfViewer.PageCount();
                pageBreaks = new List<double>();
                pageBreaks.Add(0d);
                double offset = 0d;
                for (int i = 0; i < pageCount; i++)
                {
                    // Each break is the previous one plus the scaled height of PDF page i, so
                    // printed pages follow the PDF's own page boundaries.
                    pageBreaks.Add(MainWindow.Instance.PdfViewer.PageHeight(i) * scale + offset);
                    offset = pageBreaks[i + 1];
                }
            }
            else
            {
                double zoom = MainWindow.Instance.ZoomViewbox.ActualWidth / MainWindow.Instance.NotePadContainer.ActualWidth;
                linesPerPage = (int)Math.Floor((pageSize.Height - scale * Settings.Default.Header) / (MainWindow.Instance.TextPad.LineHeight * scale));
                // Page height and content height are both in unscaled container units; content
                // height also undoes the viewbox zoom.
                double pageHeight = pageSize.Height / scale;
                double contentHeight = MainWindow.Instance.ZoomViewbox.ActualHeight / zoom;
                pageBreaks = new List<double>();
                pageBreaks.Add(0d);
                double position = Settings.Default.Header;
                int page = 1;
                // Each page holds as many whole lines as fit between its start and its bottom, and
                // the first page starts below the header. Example with page height 1000, header
                // 100 and line height 30: page 1 fits 30 lines, so its break is at 1000; page 2
                // fits 33 lines, so its break is at 1990.
                while (position < contentHeight)
                {
                    double available = pageHeight - (position - pageBreaks[page - 1]);
                    int lines = (int)Math.Floor(available / MainWindow.Instance.TextPad.LineHeight);
                    pageBreaks.Add(position + lines * MainWindow.Instance.TextPad.LineHeight);
                    position = pageBreaks[page];
                    page++;
                }
                pageCount = pageBreaks.Count - 1;
            }
            // Makes the container at least as tall as the last break, so the final page's slice
            // exists even when the content is shorter.
            MainWindow.Instance.NotePadContainer.MinHeight = pageBreaks[pageCount];
        }
    }

    /// <summary>
    /// Returns null; the paginator is used without a backing source document.
    /// </summary>
    public override IDocumentPaginatorSource Source
    {
        get
        {
            return null;
        }
    }
}
