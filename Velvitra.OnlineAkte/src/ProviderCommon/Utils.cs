/*
 * Static helpers for reversible byte shifting of passwords, for postal address blocks and for
 * letter salutations. EncryptPassword and DecryptPassword undo each other when both are called
 * with the same bBase64 flag. MakeAnschrift assembles a multi-line address from its parts and
 * skips empty ones. MakeBriefAnrede derives the greeting line, using fixed rules for some inputs
 * and a lookup in the ANREDE table for the rest.
 */
using System;
using System.Text;
using Velvitra.Ext.Data;

namespace Velvitra.OnlineAkte.ProviderCommon
{
    public static class Utils
    {
        // passwort verschlüsseln, entschlüsseln
        public static string EncryptPassword(string strPassword, bool bBase64)
        {
            // Each Windows-1252 byte at index i is raised by 3*(i+1), wrapping past 255. For "AB",
            // 65+3=68 and 66+6=72, which gives "DH". Without bBase64, the shifted bytes are turned
            // back into characters one at a time. With it, the whole buffer is Base64-encoded
            // after the loop.
            string strEncrypted = string.Empty;
            int nVal;
            Encoding e = Encoding.GetEncoding(1252);

            // Byte-Array erzeugen
            byte[] bufPassword = e.GetBytes(strPassword);
            // verschlüsseln
            for (int i = bufPassword.GetLowerBound(0); i <= bufPassword.GetUpperBound(0); i++)
            {
                nVal = bufPassword[i] + 3 * (i + 1);
                if (nVal > 255) nVal -= 256;
                bufPassword[i] = (byte)nVal;

                if (!bBase64)
                    strEncrypted += e.GetString(bufPassword, i, 1);
            }
            if (bBase64)
            {
                // Flexi 2.20: auf Base64 umstellen, da sonst identische Zeichen im Passwort mit dem Separator ausgetauscht werden!
                strEncrypted = Convert.ToBase64String(bufPassword);
            }
            return strEncrypted;
        }

        public static string DecryptPassword(string strEncrypted, bool bBase64)
        {
            // Reverses EncryptPassword by subtracting 3*(i+1) and adding 256 when the result is
            // negative. For "DH", 68-3=65 and 72-6=66, which gives "AB". Base64 input must be
            // valid, or Convert.FromBase64String throws a FormatException.
            string strDecrypted = string.Empty;
            int nVal;
            Encoding e = Encoding.GetEncoding(1252);

            // Byte-Array erzeugen
            byte[] bufEncrypted;
            if (bBase64)
            {
                bufEncrypted = Convert.FromBase64String(strEncrypted);
            }
            else
            {
                bufEncrypted = e.GetBytes(strEncrypted);
            }
            for (int i = bufEncrypted.GetLowerBound(0); i <= bufEncrypted.GetUpperBound(0); i++)
            {
                nVal = bufEncrypted[i] - 3 * (i + 1);
                if (nVal < 0) nVal += 256;
                bufEncrypted[i] = (byte)nVal;

                strDecrypted += e.GetString(bufEncrypted, i, 1);
            }
            return strDecrypted;
        }

        // Kennung, die im Verschlüsselten Flag verwendet wird
        // darf nicht mit einem Select und einem Zeichen beginnen, wegen des Problems der 
        // automatischen Schreibweisen-Korrektur
        public static readonly string EncryptePasswordPrefix = "*#*";

        private static StringBuilder AppendWithSpace(StringBuilder sb, string str)
        {
            return AppendWithSep(sb, str, " ");
        }

        /// <summary>
        /// The separator is appended only together with a non-empty string, so an empty part adds
        /// neither text nor a blank line.
        /// </summary>
        private static StringBuilder AppendWithSep(StringBuilder sb, string str, string strSep)
        {
            if (!string.IsNullOrEmpty(str))
                sb.Append(str).Append(strSep);
            return sb;
        }

        /// <summary>
        /// The lines are Anrede, title with first and last name, Zusatz, Strasse, a blank line,
        /// then PLZ and Ort. For example, "Herr", "Max", "Muster", "Weg 1", "12345", "Ort" with no
        /// title or Zusatz gives "Herr\r\nMax Muster\r\nWeg 1\r\n\r\n12345 Ort".
        /// </summary>
        public static string MakeAnschrift(string strAnrede, string strVorname, string strName, string strTitel, string strZusatz, string strStrasse, string strPlz, string strOrt)
        {
            StringBuilder sb = new StringBuilder(250);
            StringBuilder sbTitel = new StringBuilder(250);
            StringBuilder sbOrt = new StringBuilder(250);
            
            AppendWithSpace(sbTitel, strTitel);
            // For Eheleute the first name is left out, so the name line holds only the title and
            // strName.
            if (string.IsNullOrEmpty(strVorname) || strAnrede == strEheleute)
                sbTitel.Append(strName);
            else
                AppendWithSpace(sbTitel, strVorname).Append(strName);
            AppendWithSpace(sbOrt, strPlz).Append(strOrt);

            // Drops the Anrede line when the name line already starts with that word. Otherwise
            // Anrede "Eheleute" with the name "Eheleute Muster" would print "Eheleute" twice.
            if ((strAnrede == strEheleute && sbTitel.ToString().StartsWith("Eheleute ")) ||
                ( strAnrede == strFamilie && sbTitel.ToString().StartsWith("Familie ")))
            {
                strAnrede = null;
            }
            AppendWithSep(sb, strAnrede, strLineBreak);
            AppendWithSep(sb, sbTitel.ToString(), strLineBreak);
            AppendWithSep(sb, strZusatz, strLineBreak);
            AppendWithSep(sb, strStrasse, "\r\n\r\n");
            sb.Append(sbOrt);
            // Trimming removes separators left at the end. For example, when PLZ and Ort are
            // empty, the "\r\n\r\n" after Strasse disappears.
            return sb.ToString().TrimEnd('\r', '\n');
        }

        private const string strEheleute = "Eheleute";
        private const string strFamilie = "Familie";
        private const string strLineBreak = "\r\n";

        /// <summary>
        /// Punkte am Ende außer bei den schon Vordefinierten!
        /// </summary>
        public static string MakeBriefAnrede(SqlBaseEnv v, string strAnrede, string strTitel, string strName, string strRechtsform)
        {
            // Every branch assigns the greeting, and the last step appends a comma unless the
            // greeting is empty or already ends with one.
            string strBriefAnrede = null;
            // A non-empty title gets a leading space, so it can be inserted straight after "Frau"
            // or "Herr".
            if (!string.IsNullOrEmpty(strTitel))
                strTitel = " " + strTitel;
            else
                strTitel = string.Empty;
            // Two bracketed pseudo-salutations skip the lookup. The first yields an empty
            // greeting, which also gets no comma.
            if (strAnrede == "[keine - ohne Briefanrede]")
            {
                strBriefAnrede = string.Empty;
            }
            else if (strAnrede == "[keine - Sehr geehrte Damen und Herren]")
            {
                strBriefAnrede = "Sehr geehrte Damen und Herren,";
            }
            else if (strAnrede != strEheleute && strAnrede != strFamilie)
            {
                // Every salutation other than Eheleute and Familie is looked up in ANREDE through
                // parameter :1. A result that is not a non-empty string gives an empty greeting.
                strBriefAnrede = v.InitCmd("select BANREDE from ANREDE where ANREDE=:1", v.CCmdArg(strAnrede)).ExecScalar() as string;
                if (string.IsNullOrEmpty(strBriefAnrede))
                {
                    strBriefAnrede = string.Empty;
                }
                else
                {
                    // A '*' marks where the title and name go. Without a title, BANREDE "Sehr
                    // geehrter Herr*" with the name "Muster" becomes "Sehr geehrter Herr Muster".
                    int n = strBriefAnrede.IndexOf('*');
                    if (n > -1)
                    {
                        // The couple pattern is built separately. A leading "Eheleute " (9
                        // characters) is cut from the name, and both lines then use the bare name.
                        if (strBriefAnrede == "Sehr geehrte Frau*, sehr geehrter Herr*")
                        {
                            if (strName.StartsWith("Eheleute "))
                                strName = strName.Substring(9);
                            strBriefAnrede = "Sehr geehrte Frau " + strName + ",\r\nsehr geehrter Herr " + strName;
                        }
                        else
                        {
                            strBriefAnrede = strBriefAnrede.Replace("*", strTitel + " " + strName);
                            if (n > -1 && !string.IsNullOrEmpty(strTitel))
                                strBriefAnrede = strBriefAnrede.Substring(0, n);
                        }
                    }
                }
            }
            else
            {
                // WORKAROUND: wenn anrede EHELEUTE oder FAMILIE
                if (strName.StartsWith("Eheleute "))
                {
                    // Substring(9) and Substring(8) drop "Eheleute " and "Familie " together with
                    // the space. strName must not be null here, or StartsWith throws.
                    strName = strName.Substring(9);
                }
                else if (strName.StartsWith("Familie "))
                {
                    strName = strName.Substring(8);
                }

                // The title goes to the wife when strRechtsform is "Frau" and to the husband
                // otherwise. For example, "Dr." with "Frau" gives "Sehr geehrte Frau Dr.
                // Muster,\r\nsehr geehrter Herr Muster", and the final step then appends a comma.
                if (!string.IsNullOrEmpty(strTitel))
                {
                    if (strRechtsform == "Frau")
                    {
                        strBriefAnrede = "Sehr geehrte Frau" + strTitel + " " + strName + ",\r\nsehr geehrter Herr " + strName;
                    }
                    else
                        strBriefAnrede = "Sehr geehrte Frau " + strName + ",\r\nsehr geehrter Herr" + strTitel + " " + strName;
                }
                else
                    strBriefAnrede = "Sehr geehrte Frau " + strName + ",\r\nsehr geehrter Herr " + strName;
            }
            // A non-empty greeting always ends with a comma. "Sehr geehrte Damen und Herren,"
            // already has one, so it is left unchanged.
            if (!string.IsNullOrEmpty(strBriefAnrede) && strBriefAnrede[strBriefAnrede.Length - 1] != ',')
                strBriefAnrede += ",";

            return strBriefAnrede;
        }

        /// <summary>
        /// Maps null to an empty string and returns any other value unchanged.
        /// </summary>
        internal static string NullToEmpty(string str)
        {
            if (str == null)
                return string.Empty;
            return str;
        }
    }
}
