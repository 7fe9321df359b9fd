using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using xstream;
using xstream.Converters;

namespace DentalShareUtils
{
    /// <summary>
    /// Loads and saves objects of type <typeparamref name="T"/> as field-by-field XML files
    /// (the data file format of version 1.0). Thread-safe once all converters are added.
    /// </summary>
    public class XStreamUtil<T>
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly XStream xstream = new XStream();

        public void AddConverter(IConverter converter)
        {
            xstream.AddConverter(converter);
        }

        /// <summary>
        /// Reads the object from <paramref name="filename"/>. Throws when the file is missing,
        /// empty, not well-formed or holds values that do not fit the fields.
        /// </summary>
        public T Load(string filename)
        {
            string xml = File.ReadAllText(filename, Encoding.UTF8);
            object data = xstream.FromXml(xml, typeof(T));
            if (!(data is T))
                throw new InvalidDataException("No " + typeof(T).Name + " in " + filename);
            return (T)data;
        }

        /// <summary>
        /// Writes <paramref name="data"/> to <paramref name="filename"/>: first to a temporary
        /// file beside it, which then replaces the file, so a crash never leaves half a file.
        /// </summary>
        public void Save(T data, string filename)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            string xml = xstream.ToXml(data);
            string tmpFile = filename + ".tmp";
            File.WriteAllText(tmpFile, xml, new UTF8Encoding(false));
            File.Move(tmpFile, filename, true);
            log.Debug("Saved " + typeof(T).Name + " to " + filename);
        }
    }
}
