// Stands in for the xstream library, which is not served here.
using System;

namespace xstream.Converters
{
    /// <summary>
    /// Writes values of the types it accepts as element text and reads them back.
    /// </summary>
    public interface IConverter
    {
        bool CanConvert(Type type);

        string ToText(object value);

        object FromText(string text, Type type);
    }
}
