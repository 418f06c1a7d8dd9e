/*
 * Groups WPF ink strokes into spatial clusters and converts them to and from a small XML format.
 * Each InkGroup owns a StrokeCollection and a Bounds rectangle that SetStrokes recomputes, so
 * strokes should reach a group through SetStrokes to keep the two in step. Serialize writes a
 * canvas-v1 name followed by each group's ToString output. ParseGroups reads such a node back
 * through ParseTextGroups, or through ParseXmlGroups for a layout with a separate name and value
 * element per setting. Strokes carry their time and id as property data under TimeGuid and IdGuid,
 * and the static MaxStrokeId is raised by both parsers and by GroupStrokes, which also merges
 * nearby groups through MergeStrokes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Linq;

/// <summary>
/// A new instance holds no collection, so GetStrokes returns null and Bounds is the zero-sized
/// rectangle at the origin until SetStrokes runs.
/// </summary>
public sealed class InkGroup
{
    /// <summary>
    /// Keys for per-stroke property data: TimeGuid holds a double and IdGuid an int, which is how
    /// both parsers store them and how StrokeIndexComparer casts them back.
    /// </summary>
    public static Guid TimeGuid = new Guid("1de4b1e7-09b2-455d-8e1e-d7238dc3a218");
    public static Guid IdGuid = new Guid("a5b6a086-a090-40f6-95bf-8a8c3a91d726");
    /// <summary>
    /// Highest stroke id seen so far, shared by every group; the methods here only raise it, and
    /// GroupStrokes uses it to number strokes that have no id.
    /// </summary>
    public static int MaxStrokeId = 0;
    private StrokeCollection strokes;
    /// <summary>
    /// A public field rather than a property, so recalculateBounds can call Union on it in place;
    /// on a property, the call would change only a returned copy. It stays current only when
    /// strokes are set through SetStrokes.
    /// </summary>
    public Rect Bounds;

    /// <summary>
    /// Returns the live collection, so adding to it directly leaves Bounds stale until SetStrokes
    /// is called again, as GroupStrokes does.
    /// </summary>
    public StrokeCollection GetStrokes()
    {
        return this.strokes;
    }

    public void SetStrokes(StrokeCollection newStrokes)
    {
        this.strokes = newStrokes;
        recalculateBounds();
    }

    /// <summary>
    /// Starts from Rect.Empty because its union with any rectangle is that rectangle; a group with
    /// no strokes keeps Rect.Empty, which intersects nothing in GroupStrokes.
    /// </summary>
    private void recalculateBounds()
    {
        Bounds = Rect.Empty;
        foreach (Stroke content in GetStrokes())
        {
            Bounds.Union(content.GetBounds());
        }
    }

    /// <summary>
    /// The output nests Stroke elements inside Canvas, each holding a name/Pen pair and a
    /// name/StylusPoints pair, which is the shape ParseTextGroups walks.
    /// </summary>
    public override string ToString()
    {
        // Each stroke is written as its rounded bounds, time, pen width, id and colour, followed
        // by its points as a comma list.
        StringBuilder sb = new StringBuilder("<Canvas>\n");
        for (int i = 0; i < GetStrokes().Count; i++)
        {
            sb.Append("<Stroke><name>pen-v1</name><Pen>");
            AppendStrokeHeader(sb, GetStrokes()[i]);
            sb.Append("</Pen>\n<name>points-v1</name><StylusPoints>");
            AppendStylusPoints(sb, GetStrokes()[i]);
            sb.Append("</StylusPoints></Stroke>\n");
        }
        sb.Append("</Canvas>\n");
        return sb.ToString();
    }

    /// <summary>
    /// This group ends up with a new collection holding both groups' strokes, ordered by id, and
    /// recomputed Bounds. The other group's collection is left as it was, and earlier references
    /// from GetStrokes no longer track this group.
    /// </summary>
    public void MergeWith(InkGroup other)
    {
        List<InkGroup> list = new List<InkGroup>(2);
        list.Add(this);
        list.Add(other);
        SetStrokes(MergeStrokes(list));
    }

    private static void AppendStrokeHeader(StringBuilder sb, Stroke stroke)
    {
        // write out bounds
        Rect bounds = stroke.GetBounds();
        // The casts truncate toward zero, so X 12.7 is written as 12 and -3.4 as -3; the parsers
        // skip these four fields, so the loss does not affect reading.
        sb.Append((int)bounds.X);
        sb.Append(',');
        sb.Append((int)bounds.Y);
        sb.Append(',');
        sb.Append((int)bounds.Width);
        sb.Append(',');
        sb.Append((int)bounds.Height);
        sb.Append(',');
        // A stroke without a time is written with -1, as the parsers mark a missing one.
        sb.Append(Convert.ToString(stroke.ContainsPropertyData(TimeGuid) ? stroke.GetPropertyData(TimeGuid) : -1.0, CultureInfo.InvariantCulture));
        // Field 5 stays empty, so the width is field 6, as ParseTextGroups reads it.
        sb.Append(",,");
        sb.Append(stroke.DrawingAttributes.Width.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        // Appended as an object; the stroke must already carry an id under IdGuid, which
        // GroupStrokes and both parsers give every stroke.
        sb.Append(stroke.GetPropertyData(IdGuid));
        sb.Append(',');
        // Channels go out as scRGB floats in R, G, B, A order, matching fields 8 to 11 as read
        // back; the final comma makes the header end with an empty thirteenth field.
        sb.Append(stroke.DrawingAttributes.Color.ScR.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(stroke.DrawingAttributes.Color.ScG.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(stroke.DrawingAttributes.Color.ScB.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(stroke.DrawingAttributes.Color.ScA.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
    }

    private static void AppendStylusPoints(StringBuilder sb, Stroke stroke)
    {
        // Two points (1.5,2.5) and (3,4) become "1.5,2.5,3,4,", which ParseTextGroups splits into
        // five parts and reads as two pairs, dropping the empty last part.
        for (int j = 0; j < stroke.StylusPoints.Count; j++)
        {
            // Every value, the last one included, is followed by a comma. Numbers are written in
            // the invariant culture, so a decimal comma cannot split them.
            sb.Append(stroke.StylusPoints[j].X.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(stroke.StylusPoints[j].Y.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
        }
    }

    public static List<InkGroup> ParseGroups(XmlNode node)
    {
        // Picks the parser from the first child alone: a leading name element whose text is
        // canvas-v1, as Serialize writes, selects the comma-text format, and anything else goes to
        // ParseXmlGroups. FirstChild must exist, as must its own first child when it is named
        // name.
        bool isCollection = node.FirstChild.Name == "name" && node.FirstChild.FirstChild.Value == "canvas-v1";
        if (isCollection)
        {
            return ParseTextGroups(node);
        }
        else
        {
            return ParseXmlGroups(node);
        }
    }

    public static List<InkGroup> ParseTextGroups(XmlNode node)
    {
        List<InkGroup> omDrawings = new List<InkGroup>();
        string curSectionName = null;
        // Children come as name/value pairs; a part is read only when the last name was canvas-v1,
        // and the section is cleared after each read part, so further parts are skipped until
        // another name.
        foreach (XmlNode part in node.ChildNodes)
        {
            if (part.Name == "name") 
            { 
                curSectionName = part.InnerText;
                continue;
            }
            if (curSectionName != "canvas-v1") continue;
            // do a canvas thing
            foreach (XmlNode curXmlStroke in part.ChildNodes)
            {
                InkGroup curOmDrawing = new InkGroup();
                StrokeCollection tmpStrokeCollection = new StrokeCollection();
                foreach (XmlNode strokeProperty in curXmlStroke.ChildNodes)
                {
                    // curName and curValue pair a name entry with the next non-name entry; both
                    // reset after each pair is handled, so an entry that comes before any name is
                    // skipped.
                    string curName = null;
                    string curValue = null;
                    StylusPointCollection points = new StylusPointCollection();
                    DrawingAttributes drawingAttributes = new DrawingAttributes();
                    drawingAttributes.FitToCurve = true;

                    // -1 marks a time or id that the XML did not supply. These values are still
                    // stored on the stroke.
                    double strokeTime = -1;
                    int strokeIndex = -1;
                    foreach (XmlNode entry in strokeProperty)
                    {
                        if (entry.Name == "name") { curName = entry.InnerText; }
                        else
                        {
                            if (curName != null) { curValue = entry.InnerText; }
                        }
                        if (curName != null && curValue != null)
                        {
                            if (curName == "pen-v1")
                            {
                                // For "1,2,3,4,-1,,2,7,0,0,0,1," this reads time -1, width 2 and
                                // id 7, then R, G and B 0 with alpha 1, giving opaque black.
                                string[] parts = curValue.Split(',');
                                // Fields 0-3 are skipped and field 5 is ignored. Field 4 is the
                                // time, 6 the pen width, 7 the stroke id, and 8-11 are R, G, B,
                                // A as scRGB floats.
                                int index = 4;
                                strokeTime = double.Parse(parts[index++], CultureInfo.InvariantCulture);
                                ++index;
                                drawingAttributes.Width = double.Parse(parts[index++], CultureInfo.InvariantCulture);
                                // Only one width is written, so the height copies it.
                                drawingAttributes.Height = drawingAttributes.Width;
                                strokeIndex = int.Parse(parts[index++]);

                                MaxStrokeId = Math.Max(MaxStrokeId, strokeIndex);

                                float r = float.Parse(parts[index++], CultureInfo.InvariantCulture);
                                float g = float.Parse(parts[index++], CultureInfo.InvariantCulture);
                                float b = float.Parse(parts[index++], CultureInfo.InvariantCulture);
                                float a = float.Parse(parts[index++], CultureInfo.InvariantCulture);
                                drawingAttributes.Color = Color.FromScRgb(a, r, g, b);
                            }
                            if (curName == "points-v1")
                            {
                                string[] parts = curValue.Split(',');
                                // The test index + 1 < Length stops before a lone trailing part,
                                // such as the empty one that the writer's final comma produces.
                                for (int index = 0; index + 1 < parts.Length; index += 2)
                                {
                                    points.Add(new StylusPoint(double.Parse(parts[index], CultureInfo.InvariantCulture), double.Parse(parts[index + 1], CultureInfo.InvariantCulture)));
                                }
                            }
                            curName = null;
                            curValue = null;
                        }
                    }
                    // Each Stroke element yields one stroke even when a pair is missing; its time
                    // and id then stay -1.
                    Stroke stroke = new Stroke(points);
                    stroke.DrawingAttributes = drawingAttributes;
                    stroke.AddPropertyData(TimeGuid, strokeTime);
                    stroke.AddPropertyData(IdGuid, strokeIndex);
                    tmpStrokeCollection.Add(stroke);
                }
                // SetStrokes derives the group's Bounds from the parsed points, not from the
                // written bounds fields.
                curOmDrawing.SetStrokes(tmpStrokeCollection);
                omDrawings.Add(curOmDrawing);
            }
            curSectionName = null;
        }
        return omDrawings;
    }

    public static List<InkGroup> ParseXmlGroups(XmlNode node)
    {
        List<InkGroup> omDrawings = new List<InkGroup>();
        string curSectionName = null;
        // This is the same walk as ParseTextGroups, but each stroke holds a name/value pair per
        // setting, and numbers are parsed in the current culture rather than the invariant one.
        foreach (XmlNode part in node.ChildNodes)
        {
            if (part.Name == "name") 
            { 
                curSectionName = part.InnerText;
                continue;
            } 
            if (curSectionName != "canvas-v1") continue;
            // do a canvas thing
            foreach (XmlNode curXmlStroke in part.ChildNodes)
            {
                InkGroup curOmDrawing = new InkGroup();
                StrokeCollection tmpStrokeCollection = new StrokeCollection();
                foreach (XmlNode strokeProperty in curXmlStroke.ChildNodes)
                {
                    string curName = null;
                    string curValue = null;
                    StylusPointCollection points = new StylusPointCollection();
                    DrawingAttributes drawingAttributes = new DrawingAttributes();
                    drawingAttributes.FitToCurve = true;

                    double strokeTime = -1;
                    int strokeIndex = -1;
                    // The channels start at 0, so a stroke with no A, R, G or B entry comes out as
                    // fully transparent black.
                    float r = 0, g = 0, b = 0, a = 0;
                    foreach (XmlNode entry in strokeProperty)
                    {
                        if (entry.Name == "name") { curName = entry.InnerText; }
                        else
                        {
                            if (curName != null) { curValue = entry.InnerText; }
                        }
                        if (curName != null && curValue != null)
                        {
                            if (curName == "A")
                            {
                                a = float.Parse(curValue);
                            }
                            if (curName == "R")
                            {
                                r = float.Parse(curValue);
                            }
                            if (curName == "G")
                            {
                                g = float.Parse(curValue);
                            }
                            if (curName == "B")
                            {
                                b = float.Parse(curValue);
                            }
                            if (curName == "penWidth")
                            {
                                drawingAttributes.Width = double.Parse(curValue);
                                drawingAttributes.Height = drawingAttributes.Width;
                            }
                            if (curName == "bounds")
                            {
                                // The "bounds" value is stored as the stroke's time.
                                strokeTime = double.Parse(curValue);
                            }
                            if (curName == "strokeIndex")
                            {
                                strokeIndex = int.Parse(curValue);
                                MaxStrokeId = Math.Max(MaxStrokeId, strokeIndex);
                            }
                            if (curName == "StylusPoints")
                            {
                                // The value element's children alternate X and Y and are read two
                                // at a time, in order.
                                XmlNodeList points_in = entry.ChildNodes;
                                for (int index = 0; index < points_in.Count; index += 2)
                                {
                                    points.Add(new StylusPoint(double.Parse(points_in[index].InnerText), double.Parse(points_in[index + 1].InnerText)));
                                }
                            }
                            curName = null;
                            curValue = null;
                        }
                    }

                    Stroke stroke = new Stroke(points);
                    stroke.DrawingAttributes = drawingAttributes;
                    // The colour is built only after the whole stroke is read, because its four
                    // channels arrive as separate entries in any order.
                    stroke.DrawingAttributes.Color = Color.FromScRgb(a, r, g, b);
                    stroke.AddPropertyData(TimeGuid, strokeTime);
                    stroke.AddPropertyData(IdGuid, strokeIndex);
                    tmpStrokeCollection.Add(stroke);
                }
                curOmDrawing.SetStrokes(tmpStrokeCollection);
                omDrawings.Add(curOmDrawing);
            }
            curSectionName = null;
        }
        return omDrawings;
    }

    public static string Serialize(List<InkGroup> omDrawings)
    {
        // An empty list gives an empty string, not an empty canvas-v1 wrapper, so there is no name
        // element for ParseGroups to test.
        if (omDrawings.Count == 0)
        {
            return string.Empty;
        }
        StringBuilder str = new StringBuilder(10000);
        str.Append("<name>canvas-v1</name><Groups>");
        for (int i = 0; i < omDrawings.Count; ++i)
        {
            str.Append(omDrawings[i].ToString());
        }
        str.Append("</Groups>");
        return str.ToString();
    }

    /// <summary>
    /// Orders strokes by the int stored under IdGuid; both strokes must carry one, or the lookup or
    /// the cast fails.
    /// </summary>
    private sealed class StrokeIndexComparer : IComparer<Stroke>
    {
        public int Compare(Stroke x, Stroke y)
        {
            int xn = (int)x.GetPropertyData(IdGuid);
            int yn = (int)y.GetPropertyData(IdGuid);
            return xn.CompareTo(yn);
        }
    }

    /// <summary>
    /// Concatenates every group's strokes in list order, then sorts them by id; List.Sort is not
    /// stable, so strokes with equal ids may come out in any order.
    /// </summary>
    public static StrokeCollection MergeStrokes(List<InkGroup> omDrawings)
    {
        StrokeCollection strokeCollection = new StrokeCollection();
        foreach (InkGroup drawing in omDrawings)
        {
            strokeCollection.Add(drawing.GetStrokes());
        }
        List<Stroke> strokes_as_list = strokeCollection.ToList();
        strokes_as_list.Sort(new StrokeIndexComparer());
        return new StrokeCollection(strokes_as_list);
    }

    /// <summary>
    /// Strokes without an id are numbered in place from MaxStrokeId, which is raised after each
    /// one: with MaxStrokeId at 5, two such strokes get 6 and 7. The strokes are then clustered in
    /// a first pass and merged in a second.
    /// </summary>
    public static List<InkGroup> GroupStrokes(StrokeCollection strokes)
    {
        List<InkGroup> newOmDrawings = new List<InkGroup>();

        foreach (Stroke stroke in strokes)
        {
            if (!stroke.ContainsPropertyData(IdGuid))
            {
                stroke.AddPropertyData(IdGuid, MaxStrokeId + 1);
            }
            MaxStrokeId = Math.Max(MaxStrokeId, (int)stroke.GetPropertyData(IdGuid));

            // if there are no components in the newOmDrawings list, put that single stroke
            // into its own group within the list
            // (this is separate from the testing below instead of being merged in there since
            // testing won't work while the list is empty)
            if (newOmDrawings.Count == 0)
            {
                InkGroup newOmDrawing = new InkGroup();
                StrokeCollection newStrokes = new StrokeCollection();
                newStrokes.Add(stroke);
                newOmDrawing.SetStrokes(newStrokes);
                newOmDrawings.Add(newOmDrawing);
                continue;
            }
            // Inflating by 10 on each side lets a stroke join a group it does not touch: a 5x5
            // stroke at (100,100) becomes a 25x25 rectangle at (90,90) that reaches x = 115, so a
            // group starting at x = 112 takes it.
            Rect currentStrokeBounds = stroke.GetBounds();
            currentStrokeBounds.X -= 10;
            currentStrokeBounds.Y -= 10;
            currentStrokeBounds.Width += 20;
            currentStrokeBounds.Height += 20;
            // try to add the stroke to one of the groups in the list.
            // if it works we are done
            bool added = false;
            // The stroke joins the first intersecting group in list order, even if it reaches
            // several; those groups are joined afterwards by the merge pass.
            foreach (InkGroup omDrawing in newOmDrawings)
            {
                if (currentStrokeBounds.IntersectsWith(omDrawing.Bounds))
                {
                    omDrawing.GetStrokes().Add(stroke);
                    omDrawing.SetStrokes(omDrawing.GetStrokes()); // in case existing drawing expands
                    added = true;
                    break;
                }
            }
            if (added) continue;

            // otherwise:
            // put that stroke into its own group within the list
            {
                InkGroup newOmDrawing = new InkGroup();
                StrokeCollection newStrokes = new StrokeCollection();
                newStrokes.Add(stroke);
                newOmDrawing.SetStrokes(newStrokes);
                newOmDrawings.Add(newOmDrawing);
            }
        }

        // Groups from the first pass can grow into each other after they were compared, so this
        // pass merges any pair within the same 10-unit margin.
        for (int i = 0; i < newOmDrawings.Count; ++i)
        {
            Rect curBounds = newOmDrawings[i].Bounds;
            curBounds.X -= 10;
            curBounds.Y -= 10;
            curBounds.Width += 20;
            curBounds.Height += 20;
            for (int j = i + 1; j < newOmDrawings.Count; ++j)
            {
                {
                    if (curBounds.IntersectsWith(newOmDrawings[j].Bounds))
                    {
                        newOmDrawings[i].MergeWith(newOmDrawings[j]);
                        newOmDrawings.RemoveAt(j);
                        // Setting i to -1 makes the loop's ++i restart at 0, because the merged
                        // group is larger and may now reach groups already passed; each merge
                        // removes one group, so the loop ends.
                        i = -1;
                        break;
                    }
                }
            }
        }

        return newOmDrawings;
    }
}
