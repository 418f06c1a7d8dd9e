using System;

/// <summary>
/// Value-equality entry; all four fields take part in Equals.
/// </summary>
internal sealed class PlaylistEntry : IEquatable<PlaylistEntry>
{
	private bool ActiveValue;
	private HighlightKind SourceValue;
	private int IndexValue;
	private string TitleValue;

	public PlaylistEntry(bool active, HighlightKind source, int index, string title)
	{
		ActiveValue = active;
		SourceValue = source;
		IndexValue = index;
		TitleValue = title;
	}

	public bool GetActive()
	{
		return ActiveValue;
	}

	public void SetActive(bool value)
	{
		ActiveValue = value;
	}

	public HighlightKind GetSource()
	{
		return SourceValue;
	}

	public void SetSource(HighlightKind value)
	{
		SourceValue = value;
	}

	public int GetIndex()
	{
		return IndexValue;
	}

	public void SetIndex(int value)
	{
		IndexValue = value;
	}

	public string GetTitle()
	{
		return TitleValue;
	}

	public void SetTitle(string value)
	{
		TitleValue = value;
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as PlaylistEntry);
	}

	/// <summary>
	/// Titles are compared with string equality, so two null titles count as equal.
	/// </summary>
	public bool Equals(PlaylistEntry other)
	{
		if (other == null)
		{
			return false;
		}
		return GetActive() == other.GetActive() && GetSource() == other.GetSource() && GetIndex() == other.GetIndex() && GetTitle() == other.GetTitle();
	}
}
