/*
 * Keeps up to ten snapshots each for undoing and redoing changes to the note and to the ink pad's
 * strokes and selection. Record is called before a change: it snapshots the live state, drops the
 * oldest entry beyond ten and clears redo. Undo and Redo move snapshots between the two lists and
 * apply them to the session and the ink pad, while currentState remembers the snapshot now shown
 * so it can be pushed onto the opposite list. Callers must check CanUndo or CanRedo first, since
 * both methods index the last element of a list that may be empty.
 */
using AudioNote;
using System;
using System.Windows.Ink;

static class UndoManager
{
    static System.Collections.Generic.List<UndoState> undoStates = new System.Collections.Generic.List<UndoState>();
    static System.Collections.Generic.List<UndoState> redoStates = new System.Collections.Generic.List<UndoState>();
    /// <summary>
    /// The snapshot last applied by Undo or Redo; null after Record or Reset, when the live state
    /// has no snapshot yet.
    /// </summary>
    static UndoState currentState = null;

    internal static void Reset()
    {
        undoStates.Clear();
        redoStates.Clear();
        currentState = null;
    }

    internal static void Record()
    {
        undoStates.Add(new UndoState(SessionBase.CurrentNote, MainWindow.Instance.InkPad.Strokes, MainWindow.Instance.InkPad.GetSelectedStrokes()));
        if (undoStates.Count > 10)
            undoStates.RemoveAt(0);
        redoStates.Clear();
        currentState = null;
    }

    static void ApplyState(UndoState item)
    {
        // The live note's Tags survive the switch, so audio file registrations are never rolled
        // back.
        var tags = SessionBase.CurrentNote.Tags;
        SessionBase.CurrentNote = item.note;
        SessionBase.CurrentNote.Tags = tags;
        MainWindow.Instance.InkPad.Strokes = item.strokes;
        MainWindow.Instance.InkPad.Select(item.selectedStrokes);
        // The note's stroke groups are rebuilt from the restored strokes.
        SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(item.strokes);
        currentState = item;
    }


    internal static void Undo()
    {
        var item = undoStates[undoStates.Count - 1];
        undoStates.RemoveAt(undoStates.Count - 1);
        // The state now shown goes onto the redo list: the applied snapshot if there is one,
        // otherwise a new snapshot of the live state.
        if (currentState != null)
        {
            redoStates.Add(currentState);
            if (redoStates.Count > 10)
                redoStates.RemoveAt(0);

            ApplyState(item);
        }
        else
        {
            currentState = new UndoState(SessionBase.CurrentNote, MainWindow.Instance.InkPad.Strokes, MainWindow.Instance.InkPad.GetSelectedStrokes());
            redoStates.Add(currentState);
            if (redoStates.Count > 10)
                redoStates.RemoveAt(0);

            ApplyState(item);
        }
    }

    internal static void Redo()
    {
        var item = redoStates[redoStates.Count - 1];
        redoStates.RemoveAt(redoStates.Count - 1);
        // currentState is non-null here, because redo entries exist only after an Undo, which sets
        // it through ApplyState.
        undoStates.Add(currentState);
        if (undoStates.Count > 10)
            undoStates.RemoveAt(0);
        ApplyState(item);
    }

    /// <summary>
    /// should be used to check whether user can do 'undo'
    /// </summary>
    internal static bool CanUndo()
    {
        return undoStates.Count > 0;
    }
    /// <summary>
    /// should be used to check whether user can do 'redo'
    /// </summary>
    internal static bool CanRedo()
    {
        return redoStates.Count > 0;
    }
}


sealed class UndoState
{
    internal NoteDocument note;
    internal StrokeCollection strokes;
    internal StrokeCollection selectedStrokes;

    internal UndoState(NoteDocument info, StrokeCollection strokes, StrokeCollection selected)
    {
        // The note and strokes are duplicated so later edits leave the snapshot as it was taken.
        note = info.Duplicate();
        this.strokes = strokes.Clone();
        selectedStrokes = new StrokeCollection();
        // The selection is mapped by index onto the cloned strokes, so the snapshot's selection
        // refers to strokes in its own collection.
        for (int i = 0; i < strokes.Count; i++)
        {
            if (selected.Contains(strokes[i]))
                selectedStrokes.Add(this.strokes[i]);
        }
    }
}
