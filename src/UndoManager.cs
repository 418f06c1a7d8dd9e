using AudioNote;
using System;
using System.Windows.Ink;

static class UndoManager
{
    static System.Collections.Generic.List<UndoState> mBackgroundModifiers = new System.Collections.Generic.List<UndoState>();
    static System.Collections.Generic.List<UndoState> mBackgroundModifiersRedo = new System.Collections.Generic.List<UndoState>();
    static UndoState mBackgroundModifiersCurrent = null;

    internal static void Reset()
    {
        mBackgroundModifiers.Clear();
        mBackgroundModifiersRedo.Clear();
        mBackgroundModifiersCurrent = null;
    }

    internal static void Record()
    {
        mBackgroundModifiers.Add(new UndoState(SessionBase.CurrentNote, MainWindow.Instance.InkPad.Strokes, MainWindow.Instance.InkPad.GetSelectedStrokes()));
        // Only the ten latest states are kept; a new edit clears the redo list.
        if (mBackgroundModifiers.Count > 10)
            mBackgroundModifiers.RemoveAt(0);
        mBackgroundModifiersRedo.Clear();
        mBackgroundModifiersCurrent = null;
    }

    static void ApplyState(UndoState item)
    {
        // Tags are kept from the live note across undo and redo, because they track audio files on
        // disk that undo must not drop.
        var tmp = SessionBase.CurrentNote.Tags;
        SessionBase.CurrentNote = item.session;
        SessionBase.CurrentNote.Tags = tmp;
        MainWindow.Instance.InkPad.Strokes = item.strokes;
        MainWindow.Instance.InkPad.Select(item.selectedStrokes);
        SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(item.strokes);
        mBackgroundModifiersCurrent = item;
    }


    internal static void Undo()
    {
        var item = mBackgroundModifiers[mBackgroundModifiers.Count - 1];
        mBackgroundModifiers.RemoveAt(mBackgroundModifiers.Count - 1);
        if (mBackgroundModifiersCurrent != null)
        {
            mBackgroundModifiersRedo.Add(mBackgroundModifiersCurrent);
            if (mBackgroundModifiersRedo.Count > 10)
                mBackgroundModifiersRedo.RemoveAt(0);

            ApplyState(item);
        }
        else
        {
            // On the first undo after an edit the live state is captured so Redo can return to it.
            mBackgroundModifiersCurrent = new UndoState(SessionBase.CurrentNote, MainWindow.Instance.InkPad.Strokes, MainWindow.Instance.InkPad.GetSelectedStrokes());
            mBackgroundModifiersRedo.Add(mBackgroundModifiersCurrent);
            if (mBackgroundModifiersRedo.Count > 10)
                mBackgroundModifiersRedo.RemoveAt(0);

            ApplyState(item);
        }
    }

    internal static void Redo()
    {
        var item = mBackgroundModifiersRedo[mBackgroundModifiersRedo.Count - 1];
        mBackgroundModifiersRedo.RemoveAt(mBackgroundModifiersRedo.Count - 1);
        // Pushes the state being left back onto the undo list; both lists are capped at ten.
        mBackgroundModifiers.Add(mBackgroundModifiersCurrent);
        if (mBackgroundModifiers.Count > 10)
            mBackgroundModifiers.RemoveAt(0);
        ApplyState(item);
    }

    /// <summary>
    /// should be used to check whether user can do 'undo'
    /// </summary>
    internal static bool CanUndo()
    {
        return mBackgroundModifiers.Count > 0;
    }
    /// <summary>
    /// should be used to check whether user can do 'redo'
    /// </summary>
    internal static bool CanRedo()
    {
        return mBackgroundModifiersRedo.Count > 0;
    }
}


sealed class UndoState
{
    internal NoteDocument session;
    internal StrokeCollection strokes;
    internal StrokeCollection selectedStrokes;

    internal UndoState(NoteDocument info, StrokeCollection strokes, StrokeCollection selected)
    {
        // Note and strokes are copied so later edits do not change the saved state; the selection
        // is rebuilt by index to point at the copied strokes.
        session = info.Duplicate();
        this.strokes = strokes.Clone();
        selectedStrokes = new StrokeCollection();
        for (int i = 0; i < strokes.Count; i++)
        {
            if (selected.Contains(strokes[i]))
                selectedStrokes.Add(this.strokes[i]);
        }
    }
}
