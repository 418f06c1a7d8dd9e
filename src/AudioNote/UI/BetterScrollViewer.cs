/*
 * A scroll viewer animates vertical scrolling and draws fading shadow lines inside its edges.
 * SmoothScrollTo records the current offset and a target and starts a 40 ms dispatcher timer; each
 * Callback tick moves one equal step until it is close to the target or near the bottom of the
 * content. StopSmoothScroll halts a running animation. Calling SmoothScrollTo again while running
 * restarts the steps from the current offset toward the new target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;

namespace AudioNote.UI {
	sealed class BetterScrollViewer : ScrollViewer {
        DispatcherTimer timer = null;
        double start;
        double dest;
        /// <summary>
        /// Divisor for the step size; every tick adds (dest - start) / STEPS, so the step is fixed
        /// per SmoothScrollTo call.
        /// </summary>
        int STEPS = 10;

        public BetterScrollViewer() {
        }

        public void SmoothScrollTo(double newoffset) {
            start = VerticalOffset;
            dest = newoffset;
            if(timer == null) {
                // Created on first use and reused, so repeated calls share one timer and one
                // Callback.
                timer = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Normal, new EventHandler(Callback), Dispatcher.CurrentDispatcher);
            }
            if(!timer.IsEnabled) {
                timer.Start();
            }
        }

        public void StopSmoothScroll() {
            if(timer != null && timer.IsEnabled) {
                timer.Stop();
            }
        }

        void Callback(object sender, EventArgs e) {
            // Each tick moves one tenth (STEPS) of the start-to-target distance. For example,
            // from 0 to 500 every tick adds 50, ten ticks at 40 ms, about 0.4 s.
            double next = (dest - start) / STEPS + VerticalOffset;
            // Also stops near the bottom: with ViewportHeight 300 and ExtentHeight 1000, any next
            // above 698 ends the animation. The final jump goes straight to dest.
            if(Math.Abs(next - dest) < 1.0 || next + ViewportHeight + 2 > ExtentHeight) {
                timer.Stop();
                next = dest;
            }
            ScrollToVerticalOffset(next);
        }

        protected override void OnRender(DrawingContext dc) {
            base.OnRender(dc);
            if (Content == null) {
                return;
            }
            // Shadows are drawn only when the content sits to the right of the viewer's left edge
            // and the viewer has a width.
            Point pos = (Content as UIElement).TranslatePoint(new Point(0, 0), this);
            if (ActualWidth > 0 && pos.X > 0) {
                // The first argument of FromScRgb is alpha. The top line has alpha 1.75^-1.5 ≈
                // 0.43, and each deeper line is 1.75 times fainter.
                for (int i = 0; i < 6; i++) {
                    Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(1.75, -(i + 1.5)), 0, 0, 0));
                    Pen pen = new Pen(brush, 1);
                    dc.DrawLine(pen, new Point(0, i), new Point(ActualWidth, i));
                }
                for (int i = 0; i < 6; i++) {
                    // The bottom shadow starts fainter, 1.75^-3 ≈ 0.19 on the edge line.
                    Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(1.75, -(i + 3)), 0, 0, 0));
                    Pen pen = new Pen(brush, 1);
                    dc.DrawLine(pen, new Point(0, ActualHeight - i), new Point(ActualWidth, ActualHeight - i));
                }
                for (int i = 0; i < 6; i++) {
                    Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(1.75, -(i + 1)), 0, 0, 0));
                    Pen pen = new Pen(brush, 1);
                    dc.DrawLine(pen, new Point(i, 0), new Point(i, ActualHeight));
                }
                for (int i = 0; i < 6; i++) {
                    Brush brush = new SolidColorBrush(Color.FromScRgb((float)Math.Pow(1.75, -(i + 1)), 0, 0, 0));
                    Pen pen = new Pen(brush, 1);
                    // The right shadow is moved left by the scroll bar's width, so it falls on the
                    // content side of the vertical scroll bar.
                    dc.DrawLine(pen, new Point(ActualWidth - i - SystemParameters.VerticalScrollBarWidth + 1, 0), new Point(ActualWidth - i - SystemParameters.VerticalScrollBarWidth + 1, ActualHeight));
                }
            }
        }
	}
}
