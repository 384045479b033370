/*
 * The tables the provider hands to the portal, one DataTable per table, with the columns that
 * RalmevoDBHelper fills. DataTables cross remoting by their serialization constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

namespace AdvoNetCommon.RalmevoDB
{
    /// <summary>
    /// Base for the provider tables: a subclass passes its name and its column list once, and the
    /// base builds the DataColumns from that text.
    /// </summary>
    [Serializable]
    public abstract class RalmevoTable : DataTable
    {
        /// <param name="strColumns">Spalten als NAME:Typ, durch Leerzeichen getrennt</param>
        protected RalmevoTable(string strName, string strColumns) : base(strName)
        {
            // Entries must be separated by exactly one space. An empty entry from a doubled or
            // trailing space has no ':', and the ar[1] access throws.
            foreach (string strCol in strColumns.Split(' '))
            {
                string[] ar = strCol.Split(':');
                // Only type names from the System namespace resolve: 'NR:Int32' adds column NR of
                // type System.Int32, and 'ANGELEGT:DateTime' adds a System.DateTime column.
                Columns.Add(ar[0], Type.GetType("System." + ar[1]));
            }
        }

        /// <summary>
        /// On deserialization, DataTable rebuilds the columns and rows from the stream, so the
        /// column text is not parsed again.
        /// </summary>
        protected RalmevoTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AKTENDataTable : RalmevoTable
    {
        public AKTENDataTable() : base("AKTEN", "NR:Int32 AZ:String RUBRUM:String WEGEN:String REFERAT:String ANGELEGT:DateTime SB:String") { }
        /// <summary>
        /// Constructors are not inherited, so each table needs its own protected serialization
        /// constructor for the runtime to deserialize that exact type.
        /// </summary>
        protected AKTENDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class HISTORYDataTable : RalmevoTable
    {
        public HISTORYDataTable() : base("HISTORY", "HNR:Int32 AKTE:Int32 DATUM:DateTime BENUTZER:String ART:String TEXT:String DATEI:String") { }
        protected HISTORYDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class BETEILIGTEDataTable : RalmevoTable
    {
        public BETEILIGTEDataTable() : base("BETEILIGTE", "BETNR:Int32 ROLLE:String ANREDE:String TITEL:String VORNAME:String NAME:String STRASSE:String PLZ:String ORT:String TELEFON:String EMAIL:String STELLUNG:String BETREFF:String") { }
        protected BETEILIGTEDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FAUFSTATUSDataTable : RalmevoTable
    {
        public FAUFSTATUSDataTable() : base("FAUFSTATUS", "FORDERUNGEN:Decimal ZAHLUNGEN:Decimal OFFEN:Decimal") { }
        protected FAUFSTATUSDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FAUFDataTable : RalmevoTable
    {
        public FAUFDataTable() : base("FAUF", "DATUM:DateTime TEXT:String BETRAG:Decimal") { }
        protected FAUFDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FORDERUNGENDataTable : RalmevoTable
    {
        public FORDERUNGENDataTable() : base("FORDERUNGEN", "NR:Int32 TEXT:String RECHNUNGSNR:String BETRAG:Decimal DATUM:DateTime ART:Int32 ZINS:Decimal ZINSBEGINN:DateTime") { }
        protected FORDERUNGENDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class BUCHUNGENDataTable : RalmevoTable
    {
        public BUCHUNGENDataTable() : base("BUCHUNGEN", "NR:Int32 BUCHUNGSDATUM:DateTime TEXT:String BETRAG:Decimal UMSATZSTEUERBETRAG:Decimal") { }
        protected BUCHUNGENDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Implementing IEnumerable&lt;TERMINERow&gt; lets callers foreach over typed rows without
    /// casting each DataRow.
    /// </summary>
    [Serializable]
    public class TERMINEDataTable : RalmevoTable, IEnumerable<TERMINERow>
    {
        public TERMINEDataTable() : base("TERMINE", "FRNR:Int32 AKTE:Int32 DATUM:DateTime DATUMBIS:DateTime TEXT:String ORT:String ANWALT:String") { }
        protected TERMINEDataTable(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// These two overrides make NewRow and row loading create TERMINERow instances; without
        /// them, the casts in NewTERMINERow and GetEnumerator throw InvalidCastException.
        /// </summary>
        protected override Type GetRowType() { return typeof(TERMINERow); }
        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TERMINERow(builder); }
        public TERMINERow NewTERMINERow() { return (TERMINERow)NewRow(); }
        /// <summary>
        /// Cast checks each row during enumeration, and it succeeds only because every row this
        /// table creates is a TERMINERow.
        /// </summary>
        public IEnumerator<TERMINERow> GetEnumerator() { return Rows.Cast<TERMINERow>().GetEnumerator(); }
        /// <summary>
        /// The non-generic enumerator forwards to the typed one, so both see the same rows.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// Typed accessors over the TERMINE columns; the internal constructor leaves row creation to
    /// TERMINEDataTable.
    /// </summary>
    public class TERMINERow : DataRow
    {
        internal TERMINERow(DataRowBuilder builder) : base(builder) { }

        /// <summary>
        /// FRNR, DATUM and DATUMBIS are cast directly, so reading one of them from a DBNull cell
        /// throws InvalidCastException.
        /// </summary>
        public int FRNR { get { return (int)this["FRNR"]; } set { this["FRNR"] = value; } }
        /// <summary>
        /// Only AKTE maps a null cell to 0 instead of throwing.
        /// </summary>
        public int AKTE { get { return IsNull("AKTE") ? 0 : (int)this["AKTE"]; } set { this["AKTE"] = value; } }
        public DateTime DATUM { get { return (DateTime)this["DATUM"]; } set { this["DATUM"] = value; } }
        public DateTime DATUMBIS { get { return (DateTime)this["DATUMBIS"]; } set { this["DATUMBIS"] = value; } }
        /// <summary>
        /// The as-casts turn DBNull into null for the text columns.
        /// </summary>
        public string TEXT { get { return this["TEXT"] as string; } set { this["TEXT"] = value; } }
        public string ORT { get { return this["ORT"] as string; } set { this["ORT"] = value; } }
        public string ANWALT { get { return this["ANWALT"] as string; } set { this["ANWALT"] = value; } }
    }
}
