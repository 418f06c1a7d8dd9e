/*
 * InkCanvas subclass that handles Paste, Cut and Delete through its own command bindings. Each
 * command raises a preview event before it changes the strokes and a completion event after, so
 * owners can act on both sides of the change. Delete raises the same cut events as Cut. Pasted
 * strokes are reported through OnStrokeCollected as if they had been drawn. When the canvas sits
 * inside a ScrollViewer, they are then moved to the middle of the visible area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AudioNote.UI {
    
    /// <summary>
    /// A version of the InkCanvas that works
    /// </summary>
  
    internal class BetterInkCanvas : InkCanvas {
        /// <summary>
        /// Backing delegates for the four events below; each is null while it has no subscriber,
        /// which is why every call site checks it first.
        /// </summary>
        private EventHandler<EventArgs> _Cut;
        private EventHandler<EventArgs> _Paste;
        private EventHandler<EventArgs> _previewCut;
        private EventHandler<EventArgs> _previewPaste;        

        public BetterInkCanvas() {
            // These bindings route the three commands on this canvas to the handlers below.
            var pasteBinding = new CommandBinding(ApplicationCommands.Paste, OnPasteExecuted);
            var cutBinding = new CommandBinding(ApplicationCommands.Cut, OnCutExecuted);
            var deleteBinding = new CommandBinding(ApplicationCommands.Delete, OnDeleteExecuted);
            CommandBindings.Add(pasteBinding);
            CommandBindings.Add(cutBinding);
            CommandBindings.Add(deleteBinding);
        }
        
        /// Handler events for custom CommandBindings
        internal event EventHandler<EventArgs> CutHandler {
            add { _Cut += value; }
            remove { _Cut -= value; }
        }
        
        internal event EventHandler<EventArgs> PasteHandler {
            add { _Paste += value; }
            remove { _Paste -= value; }
        }
        
        internal event EventHandler<EventArgs> PreviewCutHandler {
            add { _previewCut += value; }
            remove { _previewCut -= value; }
        }
        
        internal event EventHandler<EventArgs> PreviewPasteHandler {
            add { _previewPaste += value; }
            remove { _previewPaste -= value; }
        }
        
        private void OnDeleteExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (_previewCut != null) {
                _previewCut(this, EventArgs.Empty);
            }
            // Delete removes the selected strokes without putting them on the clipboard, unlike
            // CutSelection in the cut handler.
            var selectedStrokes = GetSelectedStrokes();
            for (int i = selectedStrokes.Count-1; i >= 0; i--) {
                Strokes.Remove(selectedStrokes[i]);
            }
            if (_Cut != null){
                _Cut(this, EventArgs.Empty);
            }     
        }
        
        private void OnCutExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            if (_previewCut != null){
                _previewCut(this, EventArgs.Empty);
            }
            this.CutSelection();
            if (_Cut != null){
                _Cut(this, EventArgs.Empty);
            }
        }
        
        private void OnPasteExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (_previewPaste != null){
                _previewPaste(this, EventArgs.Empty);
            }
            // Paste places the clipboard content at the canvas's top-left corner and leaves it
            // selected, which GetSelectedStrokes relies on below.
            this.Paste();
            ScrollViewer sv = null;
            System.Windows.Media.Matrix deltam = System.Windows.Media.Matrix.Identity;
            FrameworkElement parent = (FrameworkElement)this.Parent;
            // Walks the logical parent chain up to the nearest ScrollViewer, if there is one.
            while (parent != null) {
                if (parent is ScrollViewer) {
                    sv = (ScrollViewer)parent;
                    break;
                }
                parent = (FrameworkElement)parent.Parent;
            }
            if (sv != null) {
                System.Windows.Point TL = sv.TranslatePoint(new System.Windows.Point(0, 0), this);
                System.Windows.Point BR = sv.TranslatePoint(new System.Windows.Point(sv.ViewportWidth, sv.ViewportHeight), this);
                // TL and BR are the viewport corners in canvas coordinates, so the Y target is the
                // middle of the visible area. For example, a canvas 800 wide with Margin 50 and a
                // view spanning y 1000 to 1600 gives a target of (425, 1300).
                deltam = new System.Windows.Media.Matrix(1, 0, 0, 1, ((this.ActualWidth + AudioNote.Properties.Settings.Default.Margin) / 2), (BR.Y + TL.Y) / 2);
            }
            var newStrokes = this.GetSelectedStrokes();
            for (int i = 0; i < newStrokes.Count; i++) {
                // Each pasted stroke is raised as a collected stroke before it is moved.
                InkCanvasStrokeCollectedEventArgs ice = new InkCanvasStrokeCollectedEventArgs(newStrokes[i]);
                OnStrokeCollected(ice);
            }
            if (deltam != System.Windows.Media.Matrix.Identity && sv != null) {
                var scroll = sv.VerticalOffset;
                var bounds = newStrokes.GetBounds();
                // Subtracting half the bounds centres the strokes on the target, since they start
                // at the top-left. For example, bounds 200 by 100 with target (425, 1300) give an
                // offset of (325, 1250).
                deltam.OffsetX -= bounds.Width / 2;
                deltam.OffsetY -= bounds.Height / 2;
                newStrokes.Transform(deltam, false);
                // Re-applies the scroll offset read before the move, so the view stays where the
                // user was.
                sv.ScrollToVerticalOffset(scroll);
            }
            if (_Paste != null){
                _Paste(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// The empty body means the base InkCanvas focus handling does not run when the canvas gets
        /// focus.
        /// </summary>
        protected override void OnGotFocus(System.Windows.RoutedEventArgs e)
        { 
        }
    }    
}
