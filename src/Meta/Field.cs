using System;
using System.Globalization;
using RALSANIX.ASTS.Client.Native;

namespace RALSANIX.ASTS.Client.Meta
{
    /// <summary>
    /// One field of a table: its text is Size bytes wide in a reply row and in request parameters.
    /// </summary>
    public sealed class Field
    {
        public string Name { get; }

        /// <summary>
        /// The field's position in its Fields, set when the Fields is made.
        /// </summary>
        public int Index { get; internal set; }

        public FieldType Type { get; }

        public int Size { get; }

        /// <summary>
        /// Implied decimal places of a Fixed field.
        /// </summary>
        public int Decimals { get; }

        public bool IsKey { get; }

        public Field(string name, FieldType type, int size, int decimals = 0, bool isKey = false)
        {
            Name = name;
            Type = type;
            Size = size;
            Decimals = decimals;
            IsKey = isKey;
        }

        #region Value to text

        internal void FormatEmpty(MteStringBuilder target)
        {
            target.Append(' ', Size);
        }

        /// <summary>
        /// Digits right-aligned and zero-padded to Size, with '-' first for a negative value.
        /// </summary>
        internal void FormatPlain(MteStringBuilder target, long value)
        {
            var digits = value.ToString(CultureInfo.InvariantCulture);
            if (value < 0)
            {
                target.Append('-');
                target.Append('0', Size - digits.Length);
                target.Append(digits.AsSpan(1));
                return;
            }

            target.Append('0', Size - digits.Length);
            target.Append(digits);
        }

        /// <summary>
        /// Fixed takes Decimals implied places, Float the given scale and Integer none; FloatPoint
        /// is written with a '.' and right-aligned.
        /// </summary>
        internal void Format(MteStringBuilder target, decimal value, sbyte scale)
        {
            switch (Type)
            {
                case FieldType.FloatPoint:
                    var text = value.ToString(CultureInfo.InvariantCulture);
                    target.Append(' ', Size - text.Length);
                    target.Append(text);
                    return;
                case FieldType.Fixed:
                    value *= Utils.Factors[Decimals];
                    break;
                case FieldType.Float:
                    value *= Utils.Factors[scale];
                    break;
            }

            FormatPlain(target, (long) Math.Round(value, MidpointRounding.AwayFromZero));
        }

        internal void Format(MteStringBuilder target, DateTime value)
        {
            target.Append(value.ToString(Type == FieldType.Time ? "HHmmss" : "yyyyMMdd", CultureInfo.InvariantCulture));
        }

        internal void Format(MteStringBuilder target, TimeSpan value)
        {
            target.Append(value.ToString("hhmmss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Left-aligned, blank-padded on the right and cut at Size.
        /// </summary>
        internal void Format(MteStringBuilder target, in ReadOnlySpan<char> text)
        {
            var length = Math.Min(text.Length, Size);
            // the builder cannot pin an empty span
            if (length > 0)
            {
                target.Append(text.Slice(0, length));
            }

            target.Append(' ', Size - length);
        }

        internal void FormatMemo(MteStringBuilder target, in ReadOnlySpan<char> text)
        {
            if (text.Length > 0)
            {
                target.Append(text);
            }
        }

        #endregion
    }
}
