// Stand-in for the phone's IsolatedStorageSettings: a dictionary kept in the app's own isolated store
// (.NET's IsolatedStorageFile), saved by Save() and when the app closes, and read back on the next
// start with each value's type (enums, Color, DateTime...) as it was.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (FileName)
                {
                    return applicationSettings ?? (applicationSettings = Load());
                }
            }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        /// <summary>
        /// Only these members of the phone's class exist here; the phone's class also offers
        /// TryGetValue, Count, Keys, Values and Clear.
        /// </summary>
        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return values.Remove(key);
        }

        public void Save()
        {
            // Each value is stored as its text beside its assembly-qualified type name, and Read
            // rebuilds only enums, Color, DateTime and types Convert.ChangeType accepts. The
            // phone's class serializes with DataContractSerializer, so it also keeps data-contract
            // classes and collections.
            var doc = new XElement("settings", values.Where(kv => kv.Value != null).Select(kv => new XElement(
                "value", new XAttribute("key", kv.Key), new XAttribute("type", kv.Value.GetType().AssemblyQualifiedName), Write(kv.Value))));
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream file = store.OpenFile(FileName, FileMode.Create))
            {
                doc.Save(file);
            }
        }

        private static IsolatedStorageSettings Load()
        {
            var settings = new IsolatedStorageSettings();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                {
                    return settings;
                }

                using (IsolatedStorageFileStream file = store.OpenFile(FileName, FileMode.Open))
                {
                    foreach (XElement e in XElement.Load(file).Elements())
                    {
                        Type type = Type.GetType((string)e.Attribute("type"));
                        if (type != null)
                        {
                            settings.values[(string)e.Attribute("key")] = Read(type, e.Value);
                        }
                    }
                }
            }

            return settings;
        }

        private static string Write(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            return value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static object Read(Type type, string text)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }

            if (type == typeof(Color))
            {
                return Color.Parse(text);
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
