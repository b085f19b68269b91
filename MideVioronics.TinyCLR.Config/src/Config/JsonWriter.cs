/*
 * Each method appends to one StringBuilder and returns the same writer, so calls chain:
 * BeginObject().KeyValue("a", 1).Comma().KeyValue("b", true).EndObject() gives {"a":1,"b":true}.
 * Nothing checks that brackets balance or that commas sit between members.
 */
using System;
using System.Globalization;
using System.Text;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Writes JSON text in the order it is called; the caller places the commas.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder builder = new StringBuilder();

        public JsonWriter BeginObject() => Append("{");

        public JsonWriter EndObject() => Append("}");

        public JsonWriter BeginArray() => Append("[");

        public JsonWriter EndArray() => Append("]");

        public JsonWriter Comma() => Append(",");

        /// <summary>
        /// The name goes through Value, so it is quoted and escaped like any string.
        /// </summary>
        public JsonWriter Property(string name) => Value(name).Append(":");

        public JsonWriter ValueNull() => Append("null");

        public JsonWriter Value(string value)
        {
            // Null is written as the bare literal null, not as an empty string.
            if (value == null) return ValueNull();

            builder.Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
            return this;
        }

        public JsonWriter KeyValue(string name, string value) => Property(name).Value(value);

        /// <summary>
        /// Invariant culture keeps the digits and the minus sign independent of the machine's
        /// locale, so -5 is always written "-5".
        /// </summary>
        public JsonWriter KeyValue(string name, long value) => Property(name).Append(value.ToString(CultureInfo.InvariantCulture));

        public JsonWriter KeyValue(string name, bool value) => Property(name).Append(value ? "true" : "false");

        public JsonWriter KeyValue(string name, Version value) => KeyValue(name, value?.ToString());

        public override string ToString() => builder.ToString();

        private JsonWriter Append(string text)
        {
            builder.Append(text);
            return this;
        }
    }
}
