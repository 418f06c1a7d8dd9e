using System;

/// <summary>
/// A line's list marker: whether the line has one, its kind, its indent and its bullet text. All
/// four take part in Equals.
/// </summary>
internal sealed class ListLineFormat : IEquatable<ListLineFormat>
{
	private bool ActiveValue;
	private ListKind KindValue;
	private int IndentValue;
	private string BulletValue;

	public ListLineFormat(bool active, ListKind kind, int indent, string bullet)
	{
		ActiveValue = active;
		KindValue = kind;
		IndentValue = indent;
		BulletValue = bullet;
	}

	public bool GetActive()
	{
		return ActiveValue;
	}

	public void SetActive(bool value)
	{
		ActiveValue = value;
	}

	public ListKind GetKind()
	{
		return KindValue;
	}

	public void SetKind(ListKind value)
	{
		KindValue = value;
	}

	public int GetIndent()
	{
		return IndentValue;
	}

	public void SetIndent(int value)
	{
		IndentValue = value;
	}

	public string GetBullet()
	{
		return BulletValue;
	}

	public void SetBullet(string value)
	{
		BulletValue = value;
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as ListLineFormat);
	}

	/// <summary>
	/// Bullets are compared with string equality, so two null bullets count as equal.
	/// </summary>
	public bool Equals(ListLineFormat other)
	{
		if (other == null)
		{
			return false;
		}
		return GetActive() == other.GetActive() && GetKind() == other.GetKind() && GetIndent() == other.GetIndent() && GetBullet() == other.GetBullet();
	}
}
