using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;

namespace AudioNote.UI {
	/// <summary>
	/// A Viewbox that draws fading shadow lines just outside its left and right edges and inside
	/// its top and bottom edges.
	/// </summary>
	sealed class BetterViewbox : Viewbox {
        protected override void OnRender(DrawingContext dc) {
            base.OnRender(dc);
            for (int i = 0; i < 10; i++) {
                // Ten one-pixel lines whose alpha halves by a factor of 1.5 each step. The left
                // side starts at 1/1.5 and the right side starts at full opacity.
                Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(1.5, -(i + 1)), 0, 0, 0));
                Pen pen = new Pen(brush, 1);
                dc.DrawLine(pen, new Point(-i, 0), new Point(-i, ActualHeight));
            }
            for (int i = 0; i < 10; i++) {
                Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(1.5, -i), 0, 0, 0));
                Pen pen = new Pen(brush, 1);
                dc.DrawLine(pen, new Point(ActualWidth + i, 0), new Point(ActualWidth + i, ActualHeight));
            }
            for (int i = 0; i < 6; i++) {
                // The top and bottom use six lines halving by a factor of 2, starting at 2^-1.5 on
                // top and 2^-3 at the bottom.
                Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(2, -(i + 1.5)), 0, 0, 0));
                Pen pen = new Pen(brush, 1);
                dc.DrawLine(pen, new Point(0, i), new Point(ActualWidth, i));
            }
            for (int i = 0; i < 6; i++) {
                Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(2, -(i + 3)), 0, 0, 0));
                Pen pen = new Pen(brush, 1);
                dc.DrawLine(pen, new Point(0, ActualHeight - i), new Point(ActualWidth, ActualHeight - i));
            }
        }
    };
}
