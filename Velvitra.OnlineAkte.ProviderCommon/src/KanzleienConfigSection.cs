/*
 * The "Kanzleien" section of the exe configuration: each Kanzlei with its settings as attributes
 * (named as the properties) and its databases with their connection strings and path replacements.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    /// <summary>
    /// The Kanzlei elements sit directly in the section as its default collection, with no
    /// enclosing element, each under the tag "Kanzlei".
    /// </summary>
    public class KanzleienConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        [ConfigurationCollection(typeof(KanzleiElement), AddItemName = "Kanzlei")]
        public KanzleiDictionary Kanzleien { get { return (KanzleiDictionary)base[""]; } }
    }

    public abstract class NamedElement : ConfigurationElement
    {
        [ConfigurationProperty("Name", IsKey = true, IsRequired = true)]
        public string Name { get { return Attr(); } set { SetAttr(value); } }

        /// <summary>
        /// Wert des Attributs mit dem Namen der Eigenschaft.
        /// </summary>
        protected string Attr([CallerMemberName] string strName = null) { return (string)this[strName]; }
        /// <summary>
        /// CallerMemberName passes the calling property's name, so each property reads and writes
        /// the attribute named like itself; a renamed property must still match the name in its
        /// ConfigurationProperty attribute.
        /// </summary>
        protected void SetAttr(string strValue, [CallerMemberName] string strName = null) { this[strName] = strValue; }
    }

    /// <summary>
    /// Elemente nach Namen; die Aufzählung liefert die Elemente, LINQ die Paare aus Name und Element.
    /// </summary>
    public class ElementDictionary<T> : ConfigurationElementCollection, IEnumerable<KeyValuePair<string, T>>
        where T : NamedElement, new()
    {
        /// <summary>
        /// Called by the base collection for each element it reads, which is why T needs a
        /// parameterless constructor.
        /// </summary>
        protected override ConfigurationElement CreateNewElement() { return new T(); }
        /// <summary>
        /// Name is the key, so BaseGet and BaseRemove work by name.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element) { return ((T)element).Name; }

        /// <summary>
        /// null für einen unbekannten Namen.
        /// </summary>
        public new T this[string strName] { get { return (T)BaseGet(strName); } }
        /// <summary>
        /// Cast uses the base collection's non-generic enumerator, so it yields the elements, not
        /// the name/element pairs.
        /// </summary>
        public IEnumerable<T> Values { get { return this.Cast<T>(); } }
        public bool ContainsKey(string strName) { return BaseGet(strName) != null; }
        /// <summary>
        /// Name is set on the passed element before adding, because the collection takes its key
        /// from Name; the caller's element is changed.
        /// </summary>
        public void Add(string strName, T element) { element.Name = strName; BaseAdd(element); }
        public void Remove(string strName) { BaseRemove(strName); }

        IEnumerator<KeyValuePair<string, T>> IEnumerable<KeyValuePair<string, T>>.GetEnumerator()
        {
            // Pairs are built from each element's current Name on every enumeration, not stored.
            return Values.Select(e => new KeyValuePair<string, T>(e.Name, e)).GetEnumerator();
        }
    }

    public class KanzleiDictionary : ElementDictionary<KanzleiElement> { }

    public class DatabaseCollection : ElementDictionary<DatabaseElement> { }

    public class DatabaseElement : NamedElement
    {
        public DatabaseElement() { }
        public DatabaseElement(string strName, string strConnectionString)
        {
            Name = strName;
            // A null or empty connection string still reads back as the name: new
            // DatabaseElement("Akten", null).ConnectionString returns "Akten".
            ConnectionString = strConnectionString;
        }

        /// <summary>
        /// Ohne eigene Verbindungszeichenfolge wird die Datenbank über ihren Namen erreicht.
        /// </summary>
        [ConfigurationProperty("ConnectionString")]
        public string ConnectionString { get { return string.IsNullOrEmpty(Attr()) ? Name : Attr(); } set { SetAttr(value); } }

        /// <summary>
        /// A nested collection under the tag "PathReplacement"; DataProvider hands each element's
        /// Name, Replace and Standort to every provider it creates for this database.
        /// </summary>
        [ConfigurationProperty("PathReplacements")]
        [ConfigurationCollection(typeof(PathReplacementElement), AddItemName = "PathReplacement")]
        public ElementDictionary<PathReplacementElement> PathReplacements { get { return (ElementDictionary<PathReplacementElement>)this["PathReplacements"]; } }
    }

    /// <summary>
    /// Pfade, die mit Name beginnen, werden mit Replace statt Name gelesen und geschrieben.
    /// </summary>
    public class PathReplacementElement : NamedElement
    {
        [ConfigurationProperty("Replace")]
        public string Replace { get { return Attr(); } set { SetAttr(value); } }
        /// <summary>
        /// Passed unchanged as the third argument of AddPathReplacement.
        /// </summary>
        [ConfigurationProperty("Standort")]
        public string Standort { get { return Attr(); } set { SetAttr(value); } }
    }

    /// <summary>
    /// Every setting, flags such as LogMailsInHistory included, is kept as a string; turning values
    /// into booleans or lists is left to the code that reads them.
    /// </summary>
    public class KanzleiElement : NamedElement, IKanzleiData
    {
        public KanzleiElement() { }
        public KanzleiElement(string strName, string strPassword)
        {
            Name = strName;
            Password = strPassword;
        }

        [ConfigurationProperty("Databases")]
        [ConfigurationCollection(typeof(DatabaseElement), AddItemName = "Database")]
        public DatabaseCollection Databases { get { return (DatabaseCollection)this["Databases"]; } }

        /// <summary>
        /// Reads or writes an attribute by a name given at run time, so GetProperty("EMailText")
        /// gives the same value as the EMailText property.
        /// </summary>
        public string GetProperty(string strName) { return (string)this[strName]; }
        public void SetProperty(string strName, string strValue) { this[strName] = strValue; }

        [ConfigurationProperty("Password")]
        public string Password { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("EMailAddress")]
        public string EMailAddress { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("EMailBcc")]
        public string EMailBcc { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("EMailName")]
        public string EMailName { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("EMailText")]
        public string EMailText { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("EMailSubject")]
        public string EMailSubject { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("EMailForUpload")]
        public string EMailForUpload { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("LogMailsInHistory")]
        public string LogMailsInHistory { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("LogMailErrorsInHistory")]
        public string LogMailErrorsInHistory { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("LogDownloadsInHistory")]
        public string LogDownloadsInHistory { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("UploadFileTypes")]
        public string UploadFileTypes { get { return Attr(); } set { SetAttr(value); } }
        /// <summary>
        /// Configuration attribute names are case-sensitive, so these four settings must be written
        /// in the file with the lower-case first letter exactly as declared.
        /// </summary>
        [ConfigurationProperty("showDoneEventsOnSmartphone")]
        public string showDoneEventsOnSmartphone { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("showDoneTasksOnSmartphone")]
        public string showDoneTasksOnSmartphone { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("showPoolTasksOnSmartphone")]
        public string showPoolTasksOnSmartphone { get { return Attr(); } set { SetAttr(value); } }
        [ConfigurationProperty("showExtraDataInTasksOnSmartphone")]
        public string showExtraDataInTasksOnSmartphone { get { return Attr(); } set { SetAttr(value); } }
    }
}
