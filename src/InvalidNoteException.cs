using System;

/// <summary>
/// Thrown when a loaded note's per-character lists do not match its text.
/// </summary>
internal sealed class InvalidNoteException : Exception
{
}
