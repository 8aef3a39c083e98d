/*
 * Turns an object into one flat JSON object made of its public instance properties marked [Entry],
 * found through reflection with inherited marks included. WriteValue writes each value as null, a
 * JSON boolean or number, or else a quoted string escaped by WriteString. Nested objects are not
 * recursed into but written through ToString. ISimpleJsonSerializable is not checked, so any
 * object is accepted.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Pancake.Utility.SimpleJsonSerializer
{
    /// <summary>
    /// Marks an object whose [Entry] properties SimpleSerializer writes.
    /// </summary>
    public interface ISimpleJsonSerializable
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntryAttribute : Attribute
    {
    }

    /// <summary>
    /// Writes the [Entry] properties of an object as one JSON object, in declaration order.
    /// </summary>
    public static class SimpleSerializer
    {
        public static string Serialize(object obj)
        {
            if (obj == null) return "null";
            var builder = new StringBuilder("{");
            var first = true;
            foreach (var prop in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.IsDefined(typeof(EntryAttribute), true)))
            {
                if (!first) builder.Append(',');
                first = false;
                WriteString(builder, prop.Name);
                builder.Append(':');
                WriteValue(builder, prop.GetValue(obj, null));
            }
            return builder.Append('}').ToString();
        }

        private static void WriteValue(StringBuilder builder, object value)
        {
            switch (value)
            {
                case null:
                    builder.Append("null");
                    break;
                case bool b:
                    builder.Append(b ? "true" : "false");
                    break;
                // Enums are written by name as a string, not by their numeric value.
                case Enum e:
                    WriteString(builder, e.ToString());
                    break;
                case double d:
                    // "R" with the invariant culture writes text that reads back to the same
                    // value, always with '.' as the decimal point.
                    builder.Append(d.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case float f:
                    builder.Append(f.ToString("R", CultureInfo.InvariantCulture));
                    break;
                // Integer types and other primitives are written bare. char is excluded, so it
                // falls to the quoted default, and decimal, not being primitive, is also written
                // as a string.
                case IConvertible c when value.GetType().IsPrimitive && !(value is char):
                    builder.Append(c.ToString(CultureInfo.InvariantCulture));
                    break;
                default:
                    WriteString(builder, value.ToString());
                    break;
            }
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (var ch in text)
            {
                switch (ch)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (ch < ' ') builder.Append("\\u").Append(((int)ch).ToString("x4"));
                        else builder.Append(ch);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
