/*
 * Holds one note's text, per-character times and flags, tags, ink strokes and page settings, and
 * converts it to and from XML made of alternating name and value elements. Load reads the XML from
 * an http link, a file-scheme cache key, a literal XML string or a path. It pairs each name
 * element with the element after it, then requires Text, CharacterTimes and CharacterFlags to have
 * equal lengths. ToXml writes the same pairs through AppendKey and AppendPair, storing dates as
 * whole seconds from a fixed offset that Load adds back. Duplicate copies the tag, time and flag
 * lists so they can change independently.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Security;
using System.Net;
using System.IO;
using AudioNote.Properties;

/// <summary>
/// Contains information about a note during the functioning of the program, but
/// ALSO contains information that needs to be saved with the note whenever the note
/// is saved.
/// </summary>
internal sealed class NoteDocument
{
    /// <summary>
    /// Saved by integer value, so reordering the members changes what stored numbers mean:
    /// YellowLined is 0 and Blank is 3.
    /// </summary>
    internal enum PaperStyle { YellowLined, WhiteLined, Graph, Blank }

    /// <summary>
    /// Start empty rather than null, so the constructor and length comparisons can read Text.Length
    /// at once.
    /// </summary>
    internal string
        Title = string.Empty,
        Text = string.Empty,
        Author = string.Empty;
    /// <summary>
    /// The date the note was created, truncated to whole seconds, matching the whole-second values
    /// that ToXml writes, so a saved note compares equal after reloading.
    /// </summary>
    internal DateTime CreatedTime = new DateTime(DateTime.Now.Ticks / 10000000 * 10000000);
    internal DateTime ModifiedTime;
    internal List<string> Tags = new List<string>();
    internal PaperStyle Paper = Settings.Default.DefaultPaper;
    internal string Caption;
    internal bool IsMarked;
    /// <summary>
    /// Saved and loaded under the Time key.
    /// </summary>
    internal double Scale;
    /// <summary>
    /// Holds one entry per character of Text, as does CharacterFlags; IsConsistent requires all
    /// three lengths to match.
    /// </summary>
    internal List<double> CharacterTimes;
    internal List<int> CharacterFlags;
    internal List<InkGroup> Strokes = new List<InkGroup>();
    /// <summary>
    /// 768 is the default, and Load restores it when the note has no strokes.
    /// </summary>
    internal int PageWidth = 768;
    internal int PageNumber = 1;
    internal string Header = string.Empty;
    internal string Generator = AudioNote.App.GetVersionString();
    internal long Version;

    internal NoteDocument()
    {
        // Text is still empty here, so both lists start empty; the loop gives any character a time
        // of -1 and a flag of 0.
        CharacterTimes = new List<double>(Text.Length);
        CharacterFlags = new List<int>(Text.Length);
        for (var i = 0; i < Text.Length; i++)
        {
            CharacterTimes.Add(-1);
            CharacterFlags.Add(0);
        }
        // Set equal to CreatedTime, so a new note starts with no later change.
        ModifiedTime = CreatedTime;
    }


    /// <summary>
    /// Ticks at the Unix epoch, combined with the fixed tick offset when converting stored seconds
    /// to and from DateTime.
    /// </summary>
    private static readonly long UnixEpoch = new DateTime(1970, 1, 1).Ticks;

    internal NoteDocument Duplicate()
    {
        // MemberwiseClone shares reference fields, so three lists are replaced with copies;
        // Strokes stays the same list object in both notes.
        var note = (NoteDocument)MemberwiseClone();
        note.Tags = new List<string>(Tags);
        note.CharacterTimes = new List<double>(CharacterTimes);
        note.CharacterFlags = new List<int>(CharacterFlags);
        return note;
    }

    public override string ToString()
    {
        return string.Format("Title:{0}, Date:{1}, TimePaused:{2}, Written time:{3}, Parts:{4}, Time:{5}, Samples: {6}, Text: {7}, Images: {8}, DefaultPaper: {9}, Markers: {10}",
                             Title, Author, CreatedTime, ModifiedTime, Tags.Count, Scale, CharacterTimes.Count, Text.Length, Strokes.Count, Paper, CharacterFlags.Count);
    }

    /// <summary>
    /// Title, Author, Text, Scale, Paper and both times are compared by value, but Tags, Strokes,
    /// CharacterTimes and CharacterFlags are compared only by their counts.
    /// </summary>
    internal bool HasSameContent(NoteDocument other)
    {
        return !(Title != other.Title || Author != other.Author || Tags.Count != other.Tags.Count || Scale != other.Scale ||
                 CharacterTimes.Count != other.CharacterTimes.Count || Text != other.Text || Strokes.Count != other.Strokes.Count ||
                 Paper != other.Paper || CharacterFlags.Count != other.CharacterFlags.Count ||
                 !CreatedTime.Equals(other.CreatedTime) || !ModifiedTime.Equals(other.ModifiedTime));
    }

    internal bool IsConsistent()
    {
        // True for a new note, where all three lengths are zero.
        return CharacterTimes.Count == Text.Length && Text.Length == CharacterFlags.Count;
    }

    internal static NoteDocument Load(string location)
    {
        var timer = new ElapsedTimer();
        timer.Start("Deserializing note…");

        var note = new NoteDocument();
        // With a null XmlResolver the parser does not fetch external resources that the document
        // refers to.
        var reader = new XmlDocument { XmlResolver = null };

        timer.Start("Loading note contents…");

        // Load file from WWW if link
        if (location.StartsWith("http://"))
        {
            // The downloaded bytes are decoded as UTF-8 whatever encoding the XML declares.
            using (var client = new WebClient())
                reader.LoadXml(Encoding.UTF8.GetString(client.DownloadData(location)));
        }
        else if (location.StartsWith(AudioNote.Usefuls.FileScheme))
        {
            using (FileStream stream = SegmentStream.OpenDescriptor(CacheKey.Parse(location)))
            {
                // The buffer is sized to the whole stream so the file is decoded as one UTF-8
                // string.
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                reader.LoadXml(Encoding.UTF8.GetString(data));
            }
        }
        else if (location.StartsWith("<?xml"))
            reader.LoadXml(location);
        else
            reader.Load(location);

        // Only the first note element is read. Its children alternate between a name element and
        // the value element that follows it.
        XmlNodeList elemList = reader.GetElementsByTagName(XmlElementName.Note).Item(0).ChildNodes;

        String curElement = null;
        String curContent = null;
        for (int i = 0; i < elemList.Count; i++)
        {
            string name = elemList[i].Name;

            if (name == XmlElementName.Name)
            {
                // The name element's text selects which field the next value fills; for example, a
                // name holding XmlElementName.Title followed by a Value element sets note.Title.
                curElement = elemList[i].FirstChild.Value;
                timer.Start(curElement);
            }
            else if (name == XmlElementName.PartLocation)
                curContent = XmlElementName.PartLocation;
            else if (name == XmlElementName.Extra || name == XmlElementName.Images)
                curContent = name;
            else if (name != XmlElementName.Icon)
                curContent = (elemList[i].ChildNodes.Count > 0 && name != XmlElementName.Note)
                                 ? elemList[i].FirstChild.Value
                                 : string.Empty;

            // Container elements (PartLocation, Extra, Images) set curContent to their element
            // name, so a pair still forms, and their values come from curElemNode's children
            // instead. An Icon element never sets curContent.
            if (curElement != null && curContent != null)
            {
                XmlNode curElemNode = elemList[i];

                switch (curElement)
                {
                    case XmlElementName.Paper:
                        // int.Parse throws on non-numbers, and a number outside the enum is kept
                        // as it is.
                        note.Paper = (PaperStyle)int.Parse(curContent);
                        break;
                    case XmlElementName.ExtraScriptLocation:
                        note.Caption = curContent;
                        break;
                    case XmlElementName.Text:
                        note.Text = curContent;
                        break;
                    case XmlElementName.Date:
                        // Seconds are scaled to ticks at 10,000,000 per second, shifted by the
                        // fixed offset and UnixEpoch, read as UTC and shown in local time,
                        // reversing ToXml; for example, 1.5 adds 15,000,000 ticks, so a fraction
                        // survives to the tick.
                        note.CreatedTime =
                            new DateTime(
                                (long) (Double.Parse(curContent)*10000000) +
                                9783072000000000 + UnixEpoch, DateTimeKind.Utc).ToLocalTime();
                        break;
                    case XmlElementName.LastChange:
                        note.ModifiedTime =
                            new DateTime(
                                (long) (Double.Parse(curContent)*10000000) +
                                9783072000000000 + UnixEpoch, DateTimeKind.Utc).ToLocalTime();
                        break;
                    case XmlElementName.Done:
                        note.IsMarked = Boolean.Parse(curContent);
                        break;
                    case XmlElementName.Title:
                        note.Title = curContent;
                        break;
                    case XmlElementName.Memo:
                        note.Author = curContent;
                        break;
                    case XmlElementName.Time:
                        note.Scale = Double.Parse(curContent);
                        break;
                    case XmlElementName.Sample:
                        // Reads one value from each child of the Extra container.
                        note.CharacterTimes = ParseDoubleArr(curElemNode);
                        break;
                    case XmlElementName.Markers:
                        note.CharacterFlags = ParseIntArr(curElemNode);
                        break;
                    case XmlElementName.Images:
                        // Reads from the Images element itself.
                        note.Strokes = InkGroup.ParseGroups(elemList[i]);
                        break;
                    case XmlElementName.Version:
                        // The Version key holds the page width; ToXml writes PageWidth under it.
                        note.PageWidth = Int32.Parse(curContent);
                        break;
                    case XmlElementName.PartLocation:
                        note.Tags = ParseStringArr(curElemNode);
                        break;
                }
                // Cleared so the next name element starts a new pair; a name with no value is
                // replaced by the next name.
                curElement = null;
                curContent = null;
            }
        }

        timer.Stop();
        timer.StopAndTrace();

        // When times and flags agree but outnumber the characters, Text is padded with newlines;
        // for example, 5 characters with 8 times and 8 flags gain 3 '\n'.
        if (note.CharacterTimes.Count == note.CharacterFlags.Count && note.CharacterFlags.Count > note.Text.Length)
            note.Text += new string('\n', note.CharacterFlags.Count - note.Text.Length);

        // Any other mismatch, such as more characters than times, rejects the note.
        if (!note.IsConsistent())
            throw new InvalidNoteException();

        // Without ink strokes the page width goes back to the default of 768.
        if (note.PageWidth != 768 && note.Strokes.Count == 0)
            note.PageWidth = 768;

        return note;
    }


    /// <summary>
    /// Serialize a note for saving to file, as the key/value pairs that Load reads.
    /// </summary>
    internal string ToXml()
    {
        // Converted to UTC before subtracting, so the stored seconds do not depend on the
        // machine's time zone.
        DateTime dateUtc = CreatedTime.ToUniversalTime(), lastChangeUtc = ModifiedTime.ToUniversalTime();

        var sb = new StringBuilder(10000);

        sb.Append("<Note>");
        AppendPair(sb, XmlElementName.Paper, (int)Paper);
        AppendPair(sb, "StartIndex", PageNumber);
        AppendPair(sb, "Header", Header);
        AppendPair(sb, "Generator", Generator);
        if (Caption != null)
        {
            AppendPair(sb, XmlElementName.ExtraScriptLocation, Caption);
        }
        AppendPair(sb, XmlElementName.Text, Text);
        // Integer division drops any fraction of a second, so a ModifiedTime with sub-second ticks
        // comes back without them after a save and reload.
        AppendPair(sb, XmlElementName.Date, (dateUtc.Ticks - 9783072000000000 - UnixEpoch) / 10000000);
        AppendPair(sb, XmlElementName.LastChange, (lastChangeUtc.Ticks - 9783072000000000 - UnixEpoch) / 10000000);
        AppendPair(sb, XmlElementName.Version, PageWidth);
        AppendPair(sb, XmlElementName.Time, Scale);
        AppendPair(sb, XmlElementName.Title, Title);

        // Each time becomes an S child of an Extra container; ParseDoubleArr reads every child's
        // text whatever its tag.
        AppendKey(sb, XmlElementName.Sample);
        sb.Append("<Extra>");
        int endCount = CharacterTimes.Count;
        for (int i = 0; i < endCount; i++)
        {
            sb.Append("<S>");
            sb.Append(CharacterTimes[i]);
            sb.Append("</S>");
        }
        sb.Append("</Extra>");

        AppendKey(sb, XmlElementName.Markers);
        sb.Append("<Extra>");
        endCount = CharacterFlags.Count;
        for (int i = 0; i < endCount; i++)
        {
            sb.Append("<Marker>");
            sb.Append(CharacterFlags[i]);
            sb.Append("</Marker>");
        }
        sb.Append("</Extra>");

        // The container is named PartLocation, which Load treats as a container, so the tags are
        // read from its Part children.
        AppendKey(sb, XmlElementName.PartLocation);
        sb.Append("<PartLocation>");
        foreach (string s in Tags)
        {
            sb.Append("<Part>");
            // Escaping keeps characters such as < and & in a tag from breaking the XML; the parser
            // unescapes them on Load.
            sb.Append(SecurityElement.Escape(s));
            sb.Append("</Part>");
        }
        sb.Append("</PartLocation>");

        // Omitted when empty, in which case Load keeps an empty Strokes list and resets PageWidth
        // to 768.
        if (Strokes.Count > 0)
        {
            AppendKey(sb, XmlElementName.Images);
            sb.Append("<Images>");
            sb.Append(InkGroup.Serialize(Strokes));
            sb.Append("</Images>");
        }

        sb.Append("</Note>");

        return sb.ToString();
    }

    private static void AppendKey(StringBuilder sb, string key)
    {
        // Writes the name element that Load pairs with the following element; with key Title, it
        // writes an element named by XmlElementName.Name that contains Title.
        sb.AppendFormat("<{0}>{1}</{0}>", XmlElementName.Name, key);
    }

    /// <summary>
    /// A plain value is held in an element that Load reads as text.
    /// </summary>
    private static void AppendPair(StringBuilder sb, string key, object value)
    {
        AppendKey(sb, key);
        // value.ToString() throws on null, which is why ToXml checks Caption before passing it.
        sb.AppendFormat("<Value>{0}</Value>", SecurityElement.Escape(value.ToString()));
    }


    /// <summary>
    /// Each child's FirstChild is its text node, so an empty child element makes this throw.
    /// </summary>
    static List<int> ParseIntArr(XmlNode curElementNode)
    {
        XmlNodeList nodeList = curElementNode.ChildNodes;
        var values = new List<int>(nodeList.Count);
        for (int i = 0; i < nodeList.Count; i++)
            values.Add(int.Parse(nodeList.Item(i).FirstChild.Value));
        return values;
    }

    /// <summary>
    /// Same layout as ParseIntArr, with each text parsed by Double.Parse in the current culture.
    /// </summary>
    static List<double> ParseDoubleArr(XmlNode curElementNode)
    {
        XmlNodeList nodeList = curElementNode.ChildNodes;
        var values = new List<double>(nodeList.Count);
        for (int i = 0; i < nodeList.Count; i++)
            values.Add(Double.Parse(nodeList.Item(i).FirstChild.Value));
        return values;
    }

    /// <summary>
    /// Text is taken as it is, since the parser has already undone the escaping that ToXml applied.
    /// </summary>
    static List<string> ParseStringArr(XmlNode curElementNode)
    {
        XmlNodeList nodeList = curElementNode.ChildNodes;
        var values = new List<string>(nodeList.Count);
        for (int i = 0; i < nodeList.Count; i++)
            values.Add(nodeList.Item(i).FirstChild.Value);
        return values;
    }
}
