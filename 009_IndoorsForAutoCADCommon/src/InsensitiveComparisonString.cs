using System;

namespace IndoorsForAutoCAD.Common;

/// <summary>
/// Wrapper for strings that allows them to be used as keys in a case insensitive way.
/// </summary>
public class InsensitiveComparisonString
{
  public InsensitiveComparisonString(string data)
  {
    _data = data ?? string.Empty;
  }

  readonly string _data;

  public static implicit operator InsensitiveComparisonString(string s)
  {
    return new InsensitiveComparisonString(s);
  }

  public static implicit operator string(InsensitiveComparisonString s)
  {
    if (s == null) return null;

    return s._data;
  }

  /// <summary>
  /// A plain string is accepted too, by converting it to this wrapper first.
  /// </summary>
  public override bool Equals(object obj)
  {
    InsensitiveComparisonString other =
      (InsensitiveComparisonString)(obj as InsensitiveComparisonString ?? (InsensitiveComparisonString)(obj as string));
    return other != null &&
           _data.Equals(other._data, StringComparison.OrdinalIgnoreCase);
  }

  public override int GetHashCode()
  {
    // The hash ignores case the same way Equals does, so values that are equal ignoring case hash alike.
    return StringComparer.OrdinalIgnoreCase.GetHashCode(_data);
  }

  public override string ToString()
  {
    return _data;
  }

  public int Length => _data.Length;
}
