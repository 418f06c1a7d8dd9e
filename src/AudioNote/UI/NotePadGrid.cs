/*
 * Draws notebook paper behind the note editor. The paper style comes from the current note, or
 * from the default setting when there is none, and picks the background, the horizontal ruling
 * spaced by TextPad's line height, and either graph columns or a double margin line. OnRender
 * reads layout values on every pass, and SetOverlayVisible forces a pass to add or remove a
 * translucent dark overlay.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AudioNote.UI
{
	public sealed class NotePadGrid : Grid
	{
		private TextBox Text_;
		private BetterTextBox textPad;
		private Pen _smallLinePen, _smallLinePenYellow;
		private Pen _largeLinePen, _largeLinePenYellow;

		private bool OverlayVisible_;
		public bool IsOverlayVisible() { return OverlayVisible_; }
		public void SetOverlayVisible(bool visible)
		{
			OverlayVisible_ = visible;
			InvalidateVisual();
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			// FindName resolves the named children in the XAML name scope; OnRender takes its line
			// spacing from textPad.
			textPad = (BetterTextBox)FindName("TextPad");
			Text_ = (TextBox)FindName("Text");
			_smallLinePen = new Pen(new SolidColorBrush(Color.FromArgb(102, 0, 0, 255)), 1);
			_smallLinePenYellow = new Pen(new SolidColorBrush(Color.FromArgb(153, 0, 0, 255)), 1);
			_largeLinePen = new Pen(new SolidColorBrush(Color.FromArgb(102, 255, 0, 0)), 1);
			_largeLinePenYellow = new Pen(new SolidColorBrush(Color.FromArgb(255, 225, 179, 132)), 1);
		}

		protected override void OnRender(DrawingContext dc)
		{
			var paper = SessionBase.CurrentNote != null ? SessionBase.CurrentNote.Paper : Properties.Settings.Default.DefaultPaper;

			Background = (
				paper == NoteDocument.PaperStyle.YellowLined ? new SolidColorBrush(Color.FromArgb(255, 243, 243, 146)) :
				System.Windows.Media.Brushes.White);

			base.OnRender(dc);
			// Shifting by half the pen thickness (0.5 for these 1-wide pens) centres each line on
			// a pixel rather than straddling two.
			var penOffset = _smallLinePen.Thickness / 2;
			var pen0 = paper == NoteDocument.PaperStyle.YellowLined ? _smallLinePenYellow : _smallLinePen;
			var pen1 = paper == NoteDocument.PaperStyle.YellowLined ? _largeLinePenYellow : _largeLinePen;

			var inDesignMode = System.ComponentModel.DesignerProperties.GetIsInDesignMode(this);
			// In the designer, a fixed spacing of 20 and a height of 600 replace the live layout
			// values.
			if (paper != NoteDocument.PaperStyle.Blank)
				for (double i = Properties.Settings.Default.Header; i < (inDesignMode ? 600 : this.ActualHeight); i += (inDesignMode ? 20 : textPad.LineHeight))
					dc.DrawLine(pen0, new Point(0, i + penOffset), new Point(this.ActualWidth, i + penOffset));

			if (paper == NoteDocument.PaperStyle.Graph)
			{
				// Aligns the columns so that one falls at Margin − 5: LineHeight is subtracted
				// until the value is no longer positive, then added back once, giving a first
				// column in (0, LineHeight]. E.g. Margin 50, LineHeight 20: 45 → 25 → 5 → −15,
				// then +20 = 5, so columns fall at 5, 25, 45.
				var offset = Properties.Settings.Default.Margin - 5.0;
				while (offset > 0) offset -= textPad.LineHeight;
				offset += textPad.LineHeight;

				for (double i = offset; i < this.ActualWidth; i += textPad.LineHeight)
					dc.DrawLine(pen0, new Point(i + penOffset, 0), new Point(i + penOffset, this.ActualHeight));
			}
			else if (paper != NoteDocument.PaperStyle.Blank)
			{
				var margin = Properties.Settings.Default.Margin;
				// Draws two lines, at margin − 2 and margin + 2.
				for (var i = margin - 2; i <= margin + 2; i += 4)
					dc.DrawLine(pen1, new Point(i + penOffset, 0), new Point(i + penOffset, this.ActualHeight));
			}

			if (IsOverlayVisible())
			{
				dc.DrawRectangle(
					brush: new SolidColorBrush(Color.FromArgb(88, 0, 0, 0)),
					pen: null,
					rectangle: new Rect(new Size(this.ActualWidth, this.ActualHeight)));
			}
		}
	}
}
