// Stands in for Navisworks: a typed property value.
using System;
using System.Globalization;

namespace Autodesk.Navisworks.Api
{
    public class VariantData
    {
        private enum Kind { None, Int32, Nat32, Int64, Nat64, DisplayString, IdentifierString }

        private readonly Kind _kind;
        private readonly object _value;

        private VariantData(Kind kind, object value)
        {
            _kind = kind;
            _value = value;
        }

        public VariantData() : this(Kind.None, null) { }

        public static VariantData FromInt32(int value) => new VariantData(Kind.Int32, value);
        public static VariantData FromNat32(uint value) => new VariantData(Kind.Nat32, value);
        public static VariantData FromInt64(long value) => new VariantData(Kind.Int64, value);
        public static VariantData FromNat64(ulong value) => new VariantData(Kind.Nat64, value);
        public static VariantData FromDisplayString(string value) => new VariantData(Kind.DisplayString, value);
        public static VariantData FromIdentifierString(string value) => new VariantData(Kind.IdentifierString, value);

        public bool IsNone => _kind == Kind.None;
        public bool IsInt32 => _kind == Kind.Int32;
        public bool IsNat32 => _kind == Kind.Nat32;
        public bool IsInt64 => _kind == Kind.Int64;
        public bool IsNat64 => _kind == Kind.Nat64;
        public bool IsDisplayString => _kind == Kind.DisplayString;
        public bool IsIdentifierString => _kind == Kind.IdentifierString;

        public int ToInt32() => (int)As(Kind.Int32);
        public uint ToNat32() => (uint)As(Kind.Nat32);
        public long ToInt64() => (long)As(Kind.Int64);
        public ulong ToNat64() => (ulong)As(Kind.Nat64);
        public string ToIdentifierString() => (string)As(Kind.IdentifierString);

        /// <summary>Any value as text; none gives an empty string.</summary>
        public string ToDisplayString() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";

        private object As(Kind kind)
        {
            if (_kind != kind) throw new InvalidOperationException("The value is " + _kind + ", not " + kind + ".");
            return _value;
        }
    }
}
