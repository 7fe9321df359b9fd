// Stands in for the xstream library, which is not served here.
using System;

namespace xstream.Converters
{
    /// <summary>
    /// Writes an enum of type <typeparamref name="T"/> by its name and reads it back by name
    /// (without this converter an enum is written as its number).
    /// </summary>
    public class XStreamEnumConverter<T> : IConverter where T : struct, Enum
    {
        public bool CanConvert(Type type)
        {
            return type == typeof(T);
        }

        public string ToText(object value)
        {
            return ((T)value).ToString();
        }

        public object FromText(string text, Type type)
        {
            return Enum.Parse<T>(text.Trim());
        }
    }
}
