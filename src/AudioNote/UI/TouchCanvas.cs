/*
 * Draws a playback overlay on top of the note's text and ink. Words and ink strokes whose recorded
 * times are near the current playback time are drawn again in blue. UpdateMatchesAt recomputes
 * which word ranges and cloned strokes are exposed, and it only invalidates the visual when either
 * set changes. OnRender then draws the exposed words as glyph runs, with a FormattedText fallback,
 * and can auto-scroll to the topmost highlight. _topMatchY is shared between the two:
 * UpdateMatchesAt resets it and folds in stroke tops, and rendering folds in word tops. The
 * sibling elements it uses are looked up by name in OnInitialized, so that must run before
 * anything else.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace AudioNote.UI {
  internal sealed class TouchCanvas : BetterInkCanvas {
    /// <summary>
    /// While true, OnRender draws nothing at all, not even the base canvas.
    /// </summary>
    internal bool IsRenderSuspended;
    private BetterTextBox textBox;
    private BetterScrollViewer scrollViewer;
    private BetterInkCanvas inkCanvas;
    private NotePadGrid notePadGrid;
    private Viewbox notePadViewbox;
    private bool isEnabled = false;
    internal bool AutoScrollEnabled = false;
    private double playbackTime = -1.0;
    private double paddingToStart;
    private double headerOffset;
    /// <summary>
    /// Topmost Y of any highlight since the last UpdateMatchesAt; double.MaxValue means nothing is
    /// highlighted yet.
    /// </summary>
    private double _topMatchY = double.MaxValue;
    private List<WordRange> exposedRegions = new List<WordRange>();
    private List<WordRange> _exposedRegionsPrev;
    private StrokeCollection _includedStrokes = new StrokeCollection();
    private StrokeCollection _previousStrokes;
    private ElapsedTimer timer = new ElapsedTimer();
    private string _includedText;
    private Rect[] _includedRects;
    private GlyphTypeface _typeface;
    private Typeface _text;

    internal bool GetSelectionMode() {
      return isEnabled;
    }
    internal void SetSelectionMode(bool value) {
      // Strokes only ever holds the blue clones, so replacing it removes the highlights without
      // touching the real ink.
      isEnabled = value;
      if(value == false)
        // when disabling, immediately clear the simulated ink.
        Strokes = new StrokeCollection();
      InvalidateVisual();
    }

    /// <summary>
    /// Editing modes are set to None so this canvas never collects or erases ink itself. The
    /// padding offsets are skipped in the designer, where they stay 0.
    /// </summary>
    protected override void OnInitialized(EventArgs e) {
      base.OnInitialized(e);

      // This class operates entirely on-top of a mostly unmodified version of a WPF InkCanvas.
      EditingMode = InkCanvasEditingMode.None;
      EditingModeInverted = InkCanvasEditingMode.None;
      // Get access to the UI elements.
      textBox = (BetterTextBox)FindName("TextPad");
      inkCanvas = (BetterInkCanvas)FindName("InkPad");
      scrollViewer = (BetterScrollViewer)FindName("NotePadScroller");
      notePadViewbox = (Viewbox)FindName("ZoomViewbox");
      notePadGrid = (NotePadGrid)FindName("NotePadContainer");
      if(!DesignerProperties.GetIsInDesignMode(this)) {
        paddingToStart = Properties.Settings.Default.Margin + textBox.Margin.Left;
        headerOffset = Properties.Settings.Default.Header + textBox.Margin.Top;
      }
    }

    /// <summary>
    /// Leaves out the base call, so the base class's focus handling never runs for this canvas.
    /// </summary>
    protected override void OnGotFocus(RoutedEventArgs e) {
    }

    /// <summary>
    /// Exposes items whose time lies strictly between 0.25 s before and 3 s after the playback
    /// time. A word timed at 10.0 is exposed for playback times from just over 9.75 up to just
    /// under 13.0. Word starts are characters that follow whitespace or begin the text, and they
    /// are read from CharacterTimes by character index.
    /// </summary>
    internal void UpdateMatchesAt(double time) {
      timer.Start("ExposeUpToLine");
      _topMatchY = double.MaxValue;
      playbackTime = time;

      _exposedRegionsPrev = exposedRegions;
      exposedRegions = new List<WordRange>();

      string text = textBox.Text;
      int index;
      for(index = 0; index < text.Length; ++index) {
        if(!((index == 0 || char.IsWhiteSpace(text[index - 1])) && !char.IsWhiteSpace(text[index])))
          continue;

        double wordTime = SessionBase.CurrentNote.CharacterTimes[index];
        if(playbackTime <= wordTime - 0.25 || playbackTime >= wordTime + 3) continue;
        int wordStart = index;
        int indexOfLine = textBox.GetLineIndexFromCharacterIndex(index);
        int wordEnd;
        // A range also ends where the text box wraps to a new line, because rendering positions a
        // whole range from its first character's rectangle. The wrapped remainder doesn't follow
        // whitespace, so it is never treated as a word start.
        for(wordEnd = wordStart; wordEnd < text.Length && !char.IsWhiteSpace(text[wordEnd]) && textBox.GetLineIndexFromCharacterIndex(wordEnd) == indexOfLine; ++wordEnd) ;
        exposedRegions.Add(new WordRange(wordStart, wordEnd - wordStart));
        // Skips the outer loop past the word it just took.
        index = wordEnd - 1;
      }

      this._previousStrokes = Strokes;
      _includedStrokes = new StrokeCollection();
      foreach(Stroke stroke in inkCanvas.Strokes) {
        // A stroke with no stored time is given -1.0.
        double strokeTime = stroke.ContainsPropertyData(InkGroup.TimeGuid) ? (double)stroke.GetPropertyData(InkGroup.TimeGuid) : -1.0;
        if(playbackTime <= strokeTime - 0.25 || playbackTime >= strokeTime + 3) continue;

        // Recoloring a clone leaves the stroke in the real ink canvas unchanged.
        Stroke simulatedStroke = stroke.Clone();
        simulatedStroke.DrawingAttributes.Color = Colors.Blue;
        _includedStrokes.Add(simulatedStroke);
        _topMatchY = Math.Min(_topMatchY, simulatedStroke.GetBounds().Y);
      }

      // Strokes are compared by stored id and position only. Strokes is replaced, and the visual
      // redrawn, only when the ids or the word ranges changed.
      bool strokesNotCompletelyEqual = !strokesAreEqual(_previousStrokes, _includedStrokes);
      if(strokesNotCompletelyEqual) Strokes = _includedStrokes;

      if(!exposedRegionsAreEqual(exposedRegions, _exposedRegionsPrev) || strokesNotCompletelyEqual)
        InvalidateVisual();
      timer.Stop();
    }

    /// <summary>
    /// Needs every stroke in both collections to carry an int under InkGroup.IdGuid. The same
    /// strokes in a different order count as different.
    /// </summary>
    private bool strokesAreEqual(StrokeCollection a, StrokeCollection b) {
      if(a.Count != b.Count) return false;
      for(int i = 0; i < a.Count; ++i) {
        if((int)a[i].GetPropertyData(InkGroup.IdGuid) != (int)b[i].GetPropertyData(InkGroup.IdGuid))
          return false;
      }
      return true;
    }
    private bool exposedRegionsAreEqual(List<WordRange> a, List<WordRange> b) {
      if(a.Count != b.Count) return false;
      for(int i = 0; i < a.Count; ++i) {
        if(!a[i].IsSameAs(b[i]))
          return false;
      }
      return true;
    }

    protected override void OnRender(DrawingContext drawingContext) {
      // A fresh timer is created on each render.
      if(IsRenderSuspended) return;
      timer = new ElapsedTimer();
      base.OnRender(drawingContext);
      if(isEnabled == true) {
        timer.Start("detectpass");
        foreach(WordRange wordBoundary in exposedRegions) {
          _topMatchY = Math.Min(_topMatchY, TryRenderRegion(drawingContext, wordBoundary));
        }

        // _topMatchY holds the topmost highlighted Y; auto-scroll runs only if something was
        // highlighted.
        if(AutoScrollEnabled && _topMatchY < double.MaxValue)
          scrollViewer.SmoothScrollTo(FullDumpScrollOffsetFromTextOffset(_topMatchY, true));
        timer.Stop();
      }
    }

    /// <summary>
    /// Draws one word as a blue glyph run and returns its top Y for auto-scrolling. The Typeface
    /// and GlyphTypeface are created once and cached; if the font has no glyph typeface, the whole
    /// word goes through the FormattedText fallback.
    /// </summary>
    private double TryRenderRegion(DrawingContext drawingContext, WordRange wordBoundary) {
      if(_text == null)
        _text = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);

      if(_typeface == null) _text.TryGetGlyphTypeface(out _typeface);
      if(_typeface == null) return RenderBackupOnRegionFailure(drawingContext, wordBoundary);

      timer.Start("renderoverlay");

      timer.Start("calctext");
      Rect boundOfWords = textBox.GetRectFromCharacterIndex(wordBoundary.Start);
      boundOfWords.X += paddingToStart + 0.25;
      boundOfWords.Y += textBox.Padding.Top + 0.75;

      timer.Start("drawtext");
      timer.Start("drawglyphs");
      char[] chars = textBox.Text.Substring(wordBoundary.Start, wordBoundary.Length).ToCharArray();
      List<double> renderingWidths = new List<double>();
      List<ushort> glyphs = new List<ushort>();
      double missingStartOffsetFitting = 0;
      double yOffsetCauseFirstFailed = double.MaxValue;
      for(int i = 0; i < chars.Length; ++i) {
        try {
          // A character missing from CharacterToGlyphMap makes the indexer throw. Its width is
          // then added to the preceding glyph's advance, or to the start offset if it comes first,
          // so later glyphs keep their places. The character itself is drawn through the fallback.
          // For example, if the first of two characters is missing, the glyph run starts one
          // character's width to the right.
          glyphs.Add(_typeface.CharacterToGlyphMap[chars[i]]);
          renderingWidths.Add(textBox.FontSize * MatrixTables.GetSecondaryGlyphWidth(chars[i]));
        } catch(Exception) {
          if(renderingWidths.Count == 0) missingStartOffsetFitting += textBox.FontSize * MatrixTables.GetSecondaryGlyphWidth(chars[i]);
          else renderingWidths[renderingWidths.Count - 1] += textBox.FontSize * MatrixTables.GetSecondaryGlyphWidth(chars[i]);
          yOffsetCauseFirstFailed = Math.Min(yOffsetCauseFirstFailed, RenderBackupOnRegionFailure(drawingContext, new WordRange(wordBoundary.Start + i, 1)));
        }
      }

      // A word whose characters all lack glyphs was drawn through the fallback, which gave its
      // top Y.
      if(glyphs.Count == 0)
        return yOffsetCauseFirstFailed;
      // The origin sits on the baseline, which is the line top plus the font's
      // baseline-minus-line-spacing scaled by font size, plus LineHeight.
      GlyphRun renderer = new GlyphRun(
          _typeface,
          0,
          false,
          textBox.FontSize,
          glyphs.ToArray(),
          new Point(boundOfWords.X + missingStartOffsetFitting, boundOfWords.Top + (textBox.FontFamily.Baseline - textBox.FontFamily.LineSpacing) * textBox.FontSize + textBox.LineHeight),
          renderingWidths.ToArray(),
          null, null, null, null, null, null);
      drawingContext.DrawGlyphRun(Brushes.Blue, renderer);
      timer.Start("drawn");
      return Math.Min(boundOfWords.Y, yOffsetCauseFirstFailed);
    }

    private double RenderBackupOnRegionFailure(DrawingContext drawingContext, WordRange wordBoundary) {
      if(_text == null)
        _text = new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch);

      timer.Start("renderoverlay");
      FormattedText text = new FormattedText(textBox.Text.Substring(wordBoundary.Start, wordBoundary.Length), System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, this._text, textBox.FontSize, Brushes.Blue);

      timer.Start("calctext");
      Rect boundOfWords = textBox.GetRectFromCharacterIndex(wordBoundary.Start);
      // This fallback offsets X by the settings margin alone, without the text box's left margin
      // and the 0.25 nudge used for glyph runs.
      boundOfWords.X += Properties.Settings.Default.Margin;
      boundOfWords.Y = boundOfWords.Y + textBox.Padding.Top + 1.5;

      timer.Start("drawtext");
      drawingContext.DrawText(text, boundOfWords.TopLeft);
      return boundOfWords.Y;
    }

    /// <summary>
    /// Scales a Y in the note grid's coordinates to the zoomed viewbox height, then subtracts 20%
    /// of the viewport so the match lands below the top. For example, a grid of 2000, a viewbox of
    /// 1000, Y 600 and a viewport of 500 give 300 - 100 = 200. Both branches of percent compute the
    /// same value.
    /// </summary>
    private double FullDumpScrollOffsetFromTextOffset(double text, bool percent) {
      double adjustedText = text;
      if(percent)
        adjustedText = adjustedText / notePadGrid.ActualHeight * notePadViewbox.ActualHeight;
      else adjustedText = adjustedText / (1) / notePadGrid.ActualHeight * notePadViewbox.ActualHeight;
      adjustedText -= 0.2 * scrollViewer.ViewportHeight;
      return adjustedText;
    }
  }
}
