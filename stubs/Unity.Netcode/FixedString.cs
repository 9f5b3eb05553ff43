// Stand-in for Unity.Collections' FixedString512Bytes: text that fits in 512 bytes, 509 of them
// for UTF-8 characters, counted in bytes.
using System;
using System.Text;

namespace Unity.Collections;

/// <summary>
/// Append past 509 UTF-8 bytes returns Overflow and keeps the text; equality compares the text.
/// </summary>
public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
{
    private string text;

    public int Capacity => 509;

    public int Length => Encoding.UTF8.GetByteCount(text ?? "");

    public FormatError Append(string value)
    {
        if (Length + Encoding.UTF8.GetByteCount(value) > Capacity)
        {
            return FormatError.Overflow;
        }
        text = (text ?? "") + value;
        return FormatError.None;
    }

    public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();

    public override bool Equals(object obj) => obj is FixedString512Bytes other && Equals(other);

    public override int GetHashCode() => ToString().GetHashCode();

    public override string ToString() => text ?? "";
}

public enum FormatError
{
    None,
    Overflow,
}
