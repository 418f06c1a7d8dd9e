/*
 * Takes a snapshot of the main window's text box when built: the start offset of each line, and a
 * lazily filled cache of each line's list marker (bullet, number or letter, with the width of its
 * leading whitespace). ReapplyRange sets, changes or toggles off a list kind on a range of lines.
 * It removes old markers and inserts new ones through MainWindow.InsertText, then renumbers the
 * list lines that follow until it reaches a non-list line. Line offsets are moved only by this
 * class's own edits. The tracker therefore reflects the text as it was at construction plus those
 * edits.
 */
using System;
using System.Windows.Controls;

sealed class ListLineTracker
{
    /// <summary>
    /// lineIndex[i] is the character offset where line i starts; the extra last slot holds the text
    /// length. For "ab\ncd" it is [0, 3, 5].
    /// </summary>
    int[] lineIndex;
    int numLines;
    ListLineFormat[] listFormat;
    TextBox textBox;

    public ListLineTracker()
    {
        textBox = AudioNote.MainWindow.Instance.TextPad;
        lineIndex = new int[textBox.LineCount + 1];
        lineIndex[0] = 0;
        
        int i = 1;
        int k = 1;

        // Checks the character before i, so a '\n' at offset p records p + 1 as the next line's
        // start.
        for (;i < (textBox.Text.Length + 1); i++)
        {
            if (textBox.Text[i - 1] == '\n')
            {
                lineIndex[k++] = i;
            }
        }
        // Number of '\n' characters plus one.
        numLines = k;
        lineIndex[numLines] = textBox.Text.Length;

        // One spare slot so PopulateFormat(numLines) has a place to store its always-inactive
        // default.
        listFormat = new ListLineFormat[numLines + 1];
    }


    public void ApplyListKind(ListKind type, int startLine)
    {
        ReapplyRange(type, startLine, startLine);
    }

    public void ReapplyRange(ListKind type, int startLine, int endLine)
    {
        ElapsedTimer log = new ElapsedTimer();
        log.Start("start updatelist");

        // Set when some line in the range does not already carry this kind of list
        bool needsFormat = false;

        // First pass only decides whether every line already carries this kind; if so, the second
        // pass toggles the list off.
        for (int i = startLine; i <= endLine; ++i)
        {
            PopulateFormat(i);

            if (!listFormat[i].GetActive() || listFormat[i].GetKind() != type)
                needsFormat = true;
        }

        log.Start("end updatelist");

        // Net characters added so far; each edit shifts the start of every later line by this
        // much.
        int extraCharsToInsert = 0;

        for (int j = startLine; j <= endLine; ++j)
        {
            lineIndex[j] += extraCharsToInsert;

            log.Start("get format");

            // The marker span removed is the indent width plus the bullet length, as
            // PopulateFormat measured them.
            if (listFormat[j].GetActive())
            {
                // Wipe out existing list decoration
                AudioNote.MainWindow.Instance.InsertText(
                    null,
                    lineIndex[j],
                    listFormat[j].GetIndent() + listFormat[j].GetBullet().Length);
                listFormat[j].SetActive(false);
                extraCharsToInsert -= listFormat[j].GetIndent() + listFormat[j].GetBullet().Length;

                // Applying the kind that every line already has only removes the markers. For
                // example, applying NUMBER to lines that are all numbered un-numbers them.
                if (listFormat[j].GetKind() == type && !needsFormat)
                    continue;
            }

            log.Start("set format");
            FormatLine(type, j);

            log.Start("insert bullet");
            // Whatever whitespace was there before, the indent is re-inserted as spaces.
            string inserted = new String(' ', listFormat[j].GetIndent()) + listFormat[j].GetBullet();
            AudioNote.MainWindow.Instance.InsertText(inserted, lineIndex[j], 0);
            extraCharsToInsert += inserted.Length;
        }

        log.Start("end updatelist end");

        // Lines below the range may need renumbering, for example after a numbered line is
        // inserted or removed above them; the walk stops at the first line without a marker.
        for (int j = endLine + 1; j < numLines; ++j)
        {
            lineIndex[j] += extraCharsToInsert;

            PopulateFormat(j);

            if (!listFormat[j].GetActive())
                break;

            // FormatLine stores a new object in this slot, so this reference keeps the old format
            // for comparison.
            ListLineFormat oldFormat = listFormat[j];

            FormatLine(listFormat[j].GetKind(), j);

            if (!oldFormat.Equals(listFormat[j]))
            {
                string inserted = new String(' ', listFormat[j].GetIndent()) + listFormat[j].GetBullet();

                AudioNote.MainWindow.Instance.InsertText(
                    inserted,
                    lineIndex[j],
                    oldFormat.GetIndent() + oldFormat.GetBullet().Length);

                // Old marker replaced by the new one, so only the length difference moves later
                // lines.
                extraCharsToInsert += inserted.Length - (oldFormat.GetIndent() + oldFormat.GetBullet().Length);
            }
        }
        log.Stop();
    }

    /// <summary>
    /// Walks up through contiguous list lines to the nearest line of the same kind and takes its
    /// indent, continuing its sequence. Without one, the indent is 5 past the deepest indent seen
    /// above, or 5 when no list line is directly above. Example: a NUMBER line above with indent 5
    /// and bullet "3.\t" gives this line indent 5 and "4.\t".
    /// </summary>
    private void FormatLine(ListKind type, int line)
    {
        const int INDENT = 5;

        int indent = INDENT;
        int maxIndent = 0;
        int previousLine = -1;

        for (int i = line - 1; i >= 0; --i)
        {
            PopulateFormat(i);

            if (!listFormat[i].GetActive())
                break;

            maxIndent = Math.Max(maxIndent, listFormat[i].GetIndent());
            indent = maxIndent + INDENT;

            if (listFormat[i].GetKind() == type)
            {
                indent = listFormat[i].GetIndent();
                previousLine = i;
                break;
            }
        }

        string bullet = null;

        if (type != ListKind.NONE && previousLine >= 0)
        {
            int k = line - 1;
            // Skips lines between that are indented deeper than this one. Only when all of them
            // are deeper does the sequence continue; a shallower or equal line between restarts
            // it.
            for (; k > previousLine && listFormat[k].GetIndent() > indent; --k)
            {
            }

            if (k == previousLine)
            {
                string previousBullet = listFormat[k].GetBullet();

                if (type == ListKind.NUMBER)
                    bullet = (int.Parse(previousBullet.Substring(0, previousBullet.Length - 2)) + 1).ToString() + ".\t";

                // "C.\t" becomes "D.\t"; after 'Z' the bullet stays null and falls back to "A.\t"
                // below.
                if (type == ListKind.LETTER && previousBullet[0] != 'Z')
                    bullet = new string((char)(previousBullet[0] + 1), 1) + ".\t";
            }
        }

        // A list starts at the first marker of its kind, which PopulateFormat reads back.
        if (bullet == null)
        {
            if (type == ListKind.NONE)
                bullet = "\u2022\t";
            if (type == ListKind.NUMBER)
                bullet = "1.\t";
            if (type == ListKind.LETTER)
                bullet = "A.\t";
        }

        listFormat[line] = new ListLineFormat(true, type, indent, bullet);
    }

    /// <summary>
    /// Fills the cache slot once by reading the line's current text; later calls reuse it.
    /// </summary>
    private void PopulateFormat(int lineIndex)
    {
        if (listFormat[lineIndex] == null)
        {
            // Default = no bullet, no indent
            listFormat[lineIndex] = new ListLineFormat(false, ListKind.NONE, 0, null);

            // The spare slot past the last line always stays inactive.
            if (lineIndex == numLines) return;

            int textPos = this.lineIndex[lineIndex];
            int q = textPos;
            // Leading spaces and tabs are skipped and counted as the indent.
            for (; q < textBox.Text.Length &&
                (textBox.Text[q] == '\t' || textBox.Text[q] == ' '); ++q) ;

            if (q < 0 || q >= textBox.Text.Length)
                return;

            char c = textBox.Text[q];
            int indentAmount = q - textPos;

            // An empty line has no marker.
            if (c == '\n')
            {
                return;
            }
            else if (c == '\u2022')
            {
                listFormat[lineIndex] = new ListLineFormat(true, ListKind.NONE, indentAmount, "\u2022\t");
            }
            else if (Char.IsNumber(c))
            {
                int digitsEnd = q;
                for (; digitsEnd < textBox.Text.Length && char.IsNumber(textBox.Text[digitsEnd]); ++digitsEnd) ;
                
                // Could be a bullet
                if (digitsEnd >= textBox.Text.Length - 1 || textBox.Text[digitsEnd] != '.' || textBox.Text[digitsEnd + 1] != '\t')
                    return;

                listFormat[lineIndex] = new ListLineFormat(true, ListKind.NUMBER, indentAmount, textBox.Text.Substring(q, digitsEnd - q + 2));
            }
            else if (Char.IsLetter(c) && q < textBox.Text.Length - 2 && textBox.Text[q + 1] == '.' &&
                textBox.Text[q + 2] == '\t')
            {
                // Could be a bullet?
                listFormat[lineIndex] = new ListLineFormat(true, ListKind.LETTER, indentAmount, textBox.Text.Substring(q, 3));
            }
        }
    }

    public int GetLineIndex(int textPos)
    {
        for (int i = 0; i < numLines; ++i)
        {
            if (textPos < lineIndex[i])
                return i - 1;
        }
        return numLines - 1;
    }

    public bool HasListMarker(int lineIndex)
    {
        PopulateFormat(lineIndex);
        return listFormat[lineIndex].GetActive();
    }

    // What kind of bullet? Only valid if HasListMarker = true
    public ListKind GetListKind(int lineIndex)
    {
        // A line without a marker also reports NONE, the same kind used for bulleted lines, which
        // is why HasListMarker must be checked first.
        PopulateFormat(lineIndex);
        return listFormat[lineIndex].GetKind();
    }
}
