/*
 * A text box adds cached line and character lookups, positions measured from a shared glyph-width
 * table, yellow highlight strips under its text and selection of search matches. highlights holds
 * one flag per character; LoadHighlights turns it into one HighlightSlot per line, each carrying a
 * one-pixel-high image, and OnRender stretches each image over its line before the base rendering.
 * OnTextChanged discards both lookup caches; the UpdateHighlights overloads rebuild only the
 * affected slots. GetRectFromCharacterIndex uses LineHeight and the width table rather than
 * layout, so OnInitialized must have filled both first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;

namespace AudioNote.UI {
    public class BetterTextBox : TextBox {
        ElapsedTimer m_u = new ElapsedTimer();

        public bool IsLoading = false;
        /// <summary>
        /// One entry per character position; a value of 1 marks that character as highlighted.
        /// </summary>
        List<int> highlights = null;
        /// <summary>
        /// searchLength 0 means no search result is shown.
        /// </summary>
        int searchPos = -1;
        int searchLength = 0;
        /// <summary>
        /// Line index per character, -1 until computed; it holds Text.Length + 1 entries so the
        /// position after the last character has a slot.
        /// </summary>
        int[] CharToLine = null;
        /// <summary>
        /// Start character per line, -1 until computed, sized by LineCount at first use.
        /// </summary>
        int[] LineToChar = null;
        /// <summary>
        /// Slot i belongs to line i, in ascending order of Start; OnRender places slot i at line
        /// i's height.
        /// </summary>
        List<HighlightSlot> grid = null;
        /// <summary>
        /// Set once in OnInitialized; e.g. FontSize 16 with a family line spacing of 1.2 gives
        /// 19.2.
        /// </summary>
        public double LineHeight;

        public BetterTextBox() {
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// A null list keeps the current slots on screen, while both UpdateHighlights overloads
        /// then return early.
        /// </summary>
        public void SetHighlights(List<int> highlights) {
            this.highlights = highlights;
            if(this.highlights != null) {
                LoadHighlights();
            }
        }

        public void SetSearchResult(int pos, int len) {
            searchPos = pos;
            searchLength = len;
            if (searchLength > 0) {
                // A zero or negative length only clears the stored result and repaints, without
                // moving the caret. A match is selected (CaretIndex is then its start), the
                // selection stays visible while the search box has focus, and the match is
                // brought into NotePadScroller's view.
                IsInactiveSelectionHighlightEnabled = true;
                Select(searchPos, searchLength);
                BringIntoView(GetRectFromCharacterIndex(searchPos));
            }
            InvalidateVisual();
        }

        public bool IsShowingSearchResult() {
            return searchLength > 0;
        }

        protected override void OnInitialized(EventArgs e) {
            LineHeight = FontSize * FontFamily.LineSpacing;
            // The table is filled once for every instance, so the first box initialized decides
            // the widths.
            if (MatrixTables.SecondaryGlyphWidths == null) {
                // Advance widths in em from the pad's own typeface, one block of 256 per high byte;
                // a character without a glyph takes glyph 0's width.
                GlyphTypeface glyphs;
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch).TryGetGlyphTypeface(out glyphs);
                float[][] widths = new float[256][];
                for (int block = 0; block < widths.Length; block++) {
                    widths[block] = new float[256];
                    for (int c = 0; c < 256; c++) {
                        ushort glyph;
                        // The key is block << 8 | c; for example, block 1 with c 2 looks up code
                        // point 0x0102.
                        glyphs.CharacterToGlyphMap.TryGetValue(block << 8 | c, out glyph);
                        widths[block][c] = (float)glyphs.AdvanceWidths[glyph];
                    }
                }
                MatrixTables.SecondaryGlyphWidths = widths;
            }
            base.OnInitialized(e);
        }

        /// <summary>
        /// Hides the base method with a lazily filled cache. On a miss, the base result is checked,
        /// moved forward one character at a time if needed, and stored.
        /// </summary>
        public new int GetCharacterIndexFromLineIndex(int line_index) {
            // line_index must be below the LineCount at the time the cache was created.
            if (LineToChar != null && LineToChar[line_index] >= 0) {
                return LineToChar[line_index];
            }
            if (LineToChar == null) {
                LineToChar = new int[LineCount];
                for (int i = 0; i < LineToChar.Length; i++) {
                    LineToChar[i] = -1;
                }
            }
            int ret = base.GetCharacterIndexFromLineIndex(line_index);
            // when line_index represents a line containing a line feed
            // GetCharacterIndexFromLineIndex returns the position of the
            // character AFTER the specified line. When this
            // phenomenon occurs, this stupid method compensates for this.
            if (line_index != GetLineIndexFromCharacterIndex(ret)) {
                ret++;
                // If no later character maps to line_index, ret ends at Text.Length.
                for (; ret < Text.Length; ret++) {
                    if (line_index == GetLineIndexFromCharacterIndex(ret)) {
                        break;
                    }
                }
            }
            LineToChar[line_index] = ret;
            return ret;
        }

        public new int GetLineIndexFromCharacterIndex(int char_index) {
            if (CharToLine != null && CharToLine[char_index] >= 0) {
                return CharToLine[char_index];
            }
            if (CharToLine == null) {
                // Sized from the current text, and it stays valid because OnTextChanged discards
                // it on every edit.
                CharToLine = new int[Text.Length + 1];
                for (int i = 0; i < CharToLine.Length; i++) {
                    CharToLine[i] = -1;
                }
            }
            CharToLine[char_index] = base.GetLineIndexFromCharacterIndex(char_index);
            return CharToLine[char_index];
        }

        /// <summary>
        /// Y comes from the line number times LineHeight; X adds the em widths times FontSize of
        /// the characters before char_index on its line. For example, FontSize 16 and 0.5 em
        /// characters give X = Padding.Left + 2 + 16 at the third character of a line. Width stays
        /// 0 at the end of the text.
        /// </summary>
        public Rect GetRectFromCharacterIndex(int char_index) {
            Rect ret = new Rect();
            int line = GetLineIndexFromCharacterIndex(char_index);
            ret.Y = LineHeight * line + 3.04333;
            ret.Height = LineHeight;
            int first_char_index = GetCharacterIndexFromLineIndex(line);
            ret.X = Padding.Left + 2;
            for (int i = first_char_index; i < char_index; i++) {
                ret.X += MatrixTables.GetSecondaryGlyphWidth(Text[i]) * FontSize;
            }
            if (char_index < Text.Length) {
                ret.Width = MatrixTables.GetSecondaryGlyphWidth(Text[char_index]) * FontSize;
            }
            return ret;
        }

        protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e) {
            // Cleared before base.OnTextChanged raises TextChanged, so handlers that call the
            // lookups see the new text.
            CharToLine = null;
            LineToChar = null;
            base.OnTextChanged(e);
        }

        /// <summary>
        /// Builds one HighlightSlot per line. Each slot's span runs from that line's first
        /// character up to the next line's first character, or to the end of the text for the last
        /// line.
        /// </summary>
        public void LoadHighlights() {
            grid = new List<HighlightSlot>();
            // All line starts are computed first, so each span can end at the next line's start.
            int[] lineindex = new int[LineCount];
            for (int i = 0; i < lineindex.Length; i++) {
                lineindex[i] = GetCharacterIndexFromLineIndex(i);
            }
            for (int i = 0; i < lineindex.Length; i++) {
                int pos = lineindex[i];
                int len = (i == lineindex.Length - 1 ? Text.Length : lineindex[i + 1]) - pos;
                HighlightSlot h = new HighlightSlot(pos, GenerateHighlightImage(pos, len));
                grid.Add(h);
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Regenerates only the images for the lines covering offset to offset + length - 1. Slot
        /// starts are not moved, so the text must be unchanged since the slots were built.
        /// </summary>
        public void UpdateHighlights(int offset, int length) {
            if (grid == null || highlights == null) {
                return;
            }
            int line = GetLineIndexFromCharacterIndex(offset);
            // The range is inclusive of its last character; with length 0 endline is the line
            // before offset and nothing is regenerated.
            int endline = length > 0 ? GetLineIndexFromCharacterIndex(offset + length - 1) : line - 1;
            // Each span runs to the next slot's start, or to the end of the text for the last
            // slot.
            for (int i = endline; i >= line; i--) {
                grid[i].Image = GenerateHighlightImage(grid[i].Start, (i == grid.Count - 1 ? Text.Length : grid[i + 1].Start) - grid[i].Start);
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Rebuilds the slots after chars_removed characters at offset were replaced by
        /// chars_added. For example, inserting 3 characters at 5 in "hello world\nabc": endline is
        /// 0 (the newline is now at 14), endpos becomes 14 - 3 = 11, and slot 1 (Start 12 &gt; 11)
        /// shifts to 15. Slot 0 is removed and rebuilt with a span of 15.
        /// </summary>
        public void UpdateHighlights(int offset, int chars_added, int chars_removed) {
            if (grid == null || highlights == null) {
                return;
            }
            int line = GetLineIndexFromCharacterIndex(offset);
            int endpos = offset + chars_added;
            for (; endpos < Text.Length && Text[endpos] != '\n'; endpos++) {
            }
            int endline = GetLineIndexFromCharacterIndex(endpos);
            endpos = offset + chars_removed + chars_added;
            for (; endpos < Text.Length && Text[endpos] != '\n'; endpos++) {
            }
            endpos -= chars_added;

            // Walks from the last slot: slots past endpos shift by the net change, slots from line
            // to endpos are removed, and the walk stops at the first slot before line.
            for (int i = grid.Count - 1; i >= 0; i--) {
                if (grid[i].Start > endpos) {
                    grid[i].Start += chars_added - chars_removed;
                }
                else if (i < line) {
                    break;
                }
                else {
                    grid.RemoveAt(i);
                }
            }

            // Inserting backwards at index line means grid[line] is always the slot that follows
            // the one being built, so its Start bounds the new span and the slots end up
            // ascending.
            for (int i = endline; i >= line; i--) {
                int pos = GetCharacterIndexFromLineIndex(i);
                HighlightSlot h = new HighlightSlot(pos, GenerateHighlightImage(pos, (line < grid.Count ? grid[line].Start : Text.Length) - pos));
                if (line < grid.Count) {
                    grid.Insert(line, h);
                }
                else {
                    grid.Add(h);
                }
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Builds a one-pixel-high bitmap as wide as the control and paints one yellow rectangle
        /// per run of consecutive flagged characters. Each rectangle starts at the run's first X
        /// and widens by the following glyph widths, plus 1.5 truncated, e.g. 20.7 becomes 22. It
        /// returns null when the span has no flag, and OnRender then skips that line.
        /// </summary>
        System.Windows.Controls.Image GenerateHighlightImage(int offset, int length) {
            ElapsedTimer u = new ElapsedTimer();
            System.Windows.Controls.Image image = null;
            using (Bitmap m_bm = new Bitmap((int)ActualWidth, 1)) {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(m_bm)) {
                    // Pixels that are not painted stay transparent, so text and background show
                    // through.
                    m_bm.MakeTransparent();
                    u.Start("fadons begin");
                    bool has_highlight = false;
                    for (int i = offset; i < offset + length; i++) {
                        if (highlights[i] == 1) {
                            has_highlight = true;
                            Rect rect = GetRectFromCharacterIndex(i);
                            int pos = i + 1;
                            for (; pos < offset + length && highlights[pos] == 1; pos++) {
                                rect.Width += MatrixTables.GetSecondaryGlyphWidth(Text[pos]) * FontSize;
                            }
                            // The loop's i++ then passes pos, which is either unflagged or past
                            // the span.
                            i = pos;
                            rect.Width = (int)(rect.Width + 1.5);
                            rect.Y = 0;
                            rect.Height = 1;
                            g.FillRectangle(System.Drawing.Brushes.Yellow, new System.Drawing.Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height));
                        }
                    }
                    if (has_highlight) {
                        u.Start("fadons finish");
                        using (MemoryStream ms = new MemoryStream())
                        {
                            u.Start("fadons mid");
                            // The BitmapSource copies the GDI bitmap, which is then deleted.
                            IntPtr hbitmap = m_bm.GetHbitmap();
                            BitmapSource a = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                            DeleteObject(hbitmap);
                            image = new System.Windows.Controls.Image();
                            image.Source = a;
                            image.Height = m_bm.Height;
                            image.Width = m_bm.Width;
                        }
                    }
                }
            }
            return image;
        }

        ///<summary>
        /// Please don't call this method.
        ///</summary>
        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext) {
            // Each strip is stretched from its single pixel row to FontSize + 2 tall at 2 below
            // its line's top, and drawn before base.OnRender.
            if (grid != null) {
                for (int i = 0; i < grid.Count; i++) {
                    if (grid[i].Image != null) {
                        drawingContext.DrawImage(grid[i].Image.Source, new Rect(0, i * LineHeight + 2, grid[i].Image.Width, FontSize + 2));
                    }
                }
            }
            base.OnRender(drawingContext);
        }
        protected override void OnGotFocus(RoutedEventArgs e) {
            ScrollViewer vw = null;
            // Finds the nearest logical parent whose type is exactly ScrollViewer; derived types
            // such as BetterScrollViewer do not match.
            for (FrameworkElement p = this; p.Parent != null; p = (FrameworkElement)p.Parent) {
                if (p.Parent.GetType() == typeof(ScrollViewer)) {
                    vw = (ScrollViewer)p.Parent;
                    break;
                }
            }
            double offset = 0;
            if(vw != null) {
                offset = vw.VerticalOffset;
            }
            // Raises GotFocus; the scroll offset from before is then restored.
            base.OnGotFocus(e);
            if (vw != null) {
                vw.ScrollToVerticalOffset(offset);
            }
        }
    };
}
