// Stands in for the xstream library, which is not served here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using xstream.Converters;

namespace xstream
{
    /// <summary>
    /// Field-by-field XML serialization.
    /// <para>
    /// Writing: the root element is named after the object's type; each instance field of the
    /// class and its base classes (private ones too, static ones not) becomes one element named
    /// after the field (XmlConvert.EncodeLocalName, so auto-property backing fields work).
    /// Fields that are null, of a delegate type (events), IntPtr/UIntPtr, or marked [XmlIgnore]
    /// are left out. A field whose name is also used by another class of the hierarchy gets a
    /// "defined-in" attribute (the declaring type's full name). Values: a matching converter's
    /// text; primitives, string, decimal, DateTime, DateTimeOffset, TimeSpan, Guid as invariant
    /// text; enums as their number; byte[] as base64; other one-dimensional arrays as one child
    /// element per item (a null item as &lt;null/&gt;); any other object recursively the same way. A value whose type is not the declared one
    /// carries a "class" attribute ("Full.Type.Name, Assembly"). Object graphs must not have
    /// cycles (writing throws); an object referenced twice is written, and read back, twice.
    /// </para>
    /// <para>
    /// Reading: objects are created without running constructors or field initializers
    /// (<see cref="RuntimeHelpers.GetUninitializedObject"/>) and get the fields found in the
    /// XML; unknown elements are ignored, fields without an element keep their default value.
    /// Malformed XML or values throw.
    /// </para>
    /// Instances are thread-safe once all converters are added.
    /// </summary>
    public class XStream
    {
        private const string ClassAttribute = "class";
        private const string DefinedInAttribute = "defined-in";
        private const string NullElement = "null";

        private readonly List<IConverter> converters = new List<IConverter>();

        public void AddConverter(IConverter converter)
        {
            if (converter == null)
                throw new ArgumentNullException("converter");
            converters.Add(converter);
        }

        public string ToXml(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.OmitXmlDeclaration = true;
            settings.NewLineHandling = NewLineHandling.Entitize;

            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(new StringWriter(sb, CultureInfo.InvariantCulture), settings))
            {
                HashSet<object> path = new HashSet<object>(ReferenceEqualityComparer.Instance);
                WriteValue(writer, ElementName(obj.GetType()), null, obj, obj.GetType(), path);
            }
            return sb.ToString();
        }

        public object FromXml(string xml, Type type)
        {
            if (xml == null)
                throw new ArgumentNullException("xml");
            if (type == null)
                throw new ArgumentNullException("type");

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
            {
                doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }
            return ReadValue(doc.Root, type);
        }

        // ---- writing ----

        private void WriteValue(XmlWriter writer, string name, string definedIn, object value, Type declaredType, HashSet<object> path)
        {
            Type type = value.GetType();
            writer.WriteStartElement(name);
            if (definedIn != null)
                writer.WriteAttributeString(DefinedInAttribute, definedIn);
            if (type != declaredType && type != Nullable.GetUnderlyingType(declaredType))
                writer.WriteAttributeString(ClassAttribute, TypeName(type));

            IConverter converter = FindConverter(type);
            if (converter != null)
            {
                writer.WriteString(converter.ToText(value));
            }
            else if (IsSimple(type))
            {
                writer.WriteString(SimpleToText(value, type));
            }
            else
            {
                if (!type.IsValueType && !path.Add(value))
                    throw new InvalidOperationException("Cycle in the object graph at " + type.FullName + " (" + name + ")");

                if (type.IsArray)
                    WriteItems(writer, (IEnumerable)value, type.GetElementType(), path);
                else
                    WriteFields(writer, value, path);

                if (!type.IsValueType)
                    path.Remove(value);
            }
            writer.WriteEndElement();
        }

        private void WriteItems(XmlWriter writer, IEnumerable items, Type itemType, HashSet<object> path)
        {
            string itemName = ElementName(Nullable.GetUnderlyingType(itemType) ?? itemType);
            foreach (object item in items)
            {
                if (item == null)
                {
                    writer.WriteStartElement(NullElement);
                    writer.WriteEndElement();
                }
                else
                {
                    WriteValue(writer, itemName, null, item, itemType, path);
                }
            }
        }


        private void WriteFields(XmlWriter writer, object obj, HashSet<object> path)
        {
            List<FieldInfo> fields = GetFields(obj.GetType());
            foreach (FieldInfo field in fields)
            {
                object value = field.GetValue(obj);
                if (value == null)
                    continue;
                string definedIn = IsNameShared(fields, field) ? field.DeclaringType.FullName : null;
                WriteValue(writer, XmlConvert.EncodeLocalName(field.Name), definedIn, value, field.FieldType, path);
            }
        }

        // ---- reading ----

        private object ReadValue(XElement element, Type declaredType)
        {
            Type type = declaredType;
            XAttribute classAttr = element.Attribute(ClassAttribute);
            if (classAttr != null)
            {
                type = Type.GetType(classAttr.Value, true);
                Type target = Nullable.GetUnderlyingType(declaredType) ?? declaredType;
                if (!target.IsAssignableFrom(type))
                    throw new InvalidDataException("Type " + type.FullName + " in element <" + element.Name + "> does not fit " + declaredType.FullName);
            }
            type = Nullable.GetUnderlyingType(type) ?? type;

            IConverter converter = FindConverter(type);
            if (converter != null)
                return converter.FromText(element.Value, type);
            if (IsSimple(type))
                return SimpleFromText(element.Value, type);
            if (type.IsArray)
                return ReadArray(element, type);
            if (type.IsAbstract || type.IsInterface)
                throw new InvalidDataException("Element <" + element.Name + "> needs a class attribute for " + type.FullName);
            return ReadFields(element, type);
        }

        private object ReadArray(XElement element, Type type)
        {
            if (type.GetArrayRank() != 1)
                throw new NotSupportedException("Only one-dimensional arrays are supported: " + type.FullName);
            Type itemType = type.GetElementType();
            List<XElement> children = element.Elements().ToList();
            Array array = Array.CreateInstance(itemType, children.Count);
            for (int i = 0; i < children.Count; i++)
                array.SetValue(ReadItem(children[i], itemType), i);
            return array;
        }

        private object ReadItem(XElement element, Type itemType)
        {
            if (element.Name.LocalName == NullElement && !element.HasAttributes && !element.HasElements)
                return null;
            return ReadValue(element, itemType);
        }

        private object ReadFields(XElement element, Type type)
        {
            object obj = RuntimeHelpers.GetUninitializedObject(type);
            List<FieldInfo> fields = GetFields(type);
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = FindField(fields, XmlConvert.DecodeName(child.Name.LocalName), (string)child.Attribute(DefinedInAttribute));
                if (field == null)
                    continue;
                field.SetValue(obj, ReadValue(child, field.FieldType));
            }
            return obj;
        }

        private static FieldInfo FindField(List<FieldInfo> fields, string name, string definedIn)
        {
            FieldInfo found = null;
            foreach (FieldInfo field in fields)
            {
                if (field.Name != name)
                    continue;
                if (definedIn != null)
                {
                    if (field.DeclaringType.FullName == definedIn)
                        return field;
                }
                else
                {
                    // fields are listed base class first: the last match is the most derived
                    found = field;
                }
            }
            return found;
        }

        // ---- types ----

        private IConverter FindConverter(Type type)
        {
            foreach (IConverter converter in converters)
            {
                if (converter.CanConvert(type))
                    return converter;
            }
            return null;
        }

        /// <summary>Serialized instance fields, base class fields first.</summary>
        private static List<FieldInfo> GetFields(Type type)
        {
            List<Type> hierarchy = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                hierarchy.Insert(0, t);

            List<FieldInfo> fields = new List<FieldInfo>();
            foreach (Type t in hierarchy)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(XmlIgnoreAttribute), false))
                        continue;
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) || field.FieldType.IsPointer
                        || field.FieldType == typeof(IntPtr) || field.FieldType == typeof(UIntPtr))
                        continue;
                    fields.Add(field);
                }
            }
            return fields;
        }

        private static bool IsNameShared(List<FieldInfo> fields, FieldInfo field)
        {
            foreach (FieldInfo other in fields)
            {
                if (other != field && other.Name == field.Name)
                    return true;
            }
            return false;
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                || type == typeof(Guid) || type == typeof(byte[]);
        }


        private static string ElementName(Type type)
        {
            return XmlConvert.EncodeLocalName(type.Name);
        }

        private static string TypeName(Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }

        private static string SimpleToText(object value, Type type)
        {
            if (type == typeof(string))
                return (string)value;
            if (type == typeof(bool))
                return (bool)value ? "true" : "false";
            if (type == typeof(char))
                return ((char)value).ToString();
            if (type == typeof(byte[]))
                return Convert.ToBase64String((byte[])value);
            if (type == typeof(DateTime))
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            if (type == typeof(DateTimeOffset))
                return ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan))
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return ((Guid)value).ToString("D");
            if (type.IsEnum)
                return Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture).ToString();
            return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        }

        private static object SimpleFromText(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(char))
                return Char.Parse(text);
            if (type == typeof(byte[]))
                return Convert.FromBase64String(text.Trim());
            text = text.Trim();
            if (type == typeof(bool))
                return XmlConvert.ToBoolean(text);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan))
                return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return Guid.Parse(text);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
