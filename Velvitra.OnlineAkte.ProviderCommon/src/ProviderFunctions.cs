/*
 * Routes named calls to handler methods that create and read case files, participants,
 * appointments, tasks, history entries, bookings and dictations through DBHelper2 and
 * RalmevoDBHelper, and that move files in and out through UploadFileManager and
 * DownloadFileManager. The single instance's constructor fills two name-to-delegate tables, one
 * for object[] calls and one for string[] calls, and then loads plugins from a Plugins folder
 * beside the assembly. CallFunction looks a name up in the object table and otherwise passes it to
 * PluginLoader; CallFunctionStr asks ProviderFunctionsJson first, then the string table, then
 * PluginLoader. Every handler receives the caller's GenericCallData and positional parameters
 * whose count, order and types are fixed per function. File transfers span several calls: a create
 * or open call returns a handle that later write, read and close calls hand back.
 */
using AdvoNetCommon;
using AdvoNetCommon.RalmevoDB;
using Velvitra.OnlineAkte.ClientServer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;


namespace Velvitra.OnlineAkte.ProviderCommon
{
	/// <summary>
	/// Single shared instance reached through Instance; the constructor is private, so the tables
	/// below are built exactly once per process.
	/// </summary>
	internal class ProviderFunctions
	{
		private static ProviderFunctions _instance;
		/// <summary>
		/// The static constructor runs once before the type is first used, so the first read of
		/// Instance also triggers plugin loading; an exception there surfaces as a
		/// TypeInitializationException and leaves the type unusable.
		/// </summary>
		static ProviderFunctions()
		{
			_instance = new ProviderFunctions();
		}
		public static ProviderFunctions Instance { get { return _instance; } }

		/// <summary>
		/// Signature of every object[] handler: call context, positional arguments, and a logger
		/// that may be null.
		/// </summary>
		public delegate object[] GenericCallFunc(GenericCallData gcd, object[] arParams, ILogger logger);
		/// <summary>
		/// Signature of every string[] handler; these are registered under names that can differ
		/// from the method names, for example "NewDictation" maps to NewDictationStr.
		/// </summary>
		public delegate string[] GenericCallFuncStr(GenericCallData gcd, string[] arParams, ILogger logger);

		/// <summary>
		/// Keys use the default string comparer, so lookups are case-sensitive: "getakten" does not
		/// find "GetAkten".
		/// </summary>
		private Dictionary<string, GenericCallFunc> _dictFuncs = new Dictionary<string, GenericCallFunc>();
		private Dictionary<string, GenericCallFuncStr> _dictFuncsStr = new Dictionary<string, GenericCallFuncStr>();

		private ProviderFunctions()
		{
			// Dictionary.Add throws on a duplicate key, so each name may be registered only once;
			// a repeated name would make the constructor fail and the whole type unusable.
			_dictFuncs.Add("AddTermin", AddTermin);
			_dictFuncs.Add("ModifyTermin", ModifyTermin);

			_dictFuncs.Add("GetAkten", GetAkten);
			_dictFuncs.Add("GetRechte", GetRechte);
			_dictFuncs.Add("GetBet", GetBet);
			_dictFuncs.Add("GetBet2", GetBet2);
			_dictFuncs.Add("FillTermin", FillTermin);
			_dictFuncs.Add("GetMitarbeiter", GetMitarbeiter);
			_dictFuncs.Add("GetTerminDauer", GetTerminDauer);
			_dictFuncs.Add("GetKuerzel", GetKuerzel);
			_dictFuncs.Add("GetMaForTermine", GetMaForTermine);
			_dictFuncs.Add("GetHistory", GetHistory);
			_dictFuncs.Add("GetEingangspost", GetEingangspost);
			_dictFuncs.Add("GetUnreadHistory", GetUnreadHistory);
			_dictFuncs.Add("HistoryEntryRead", HistoryEntryRead);
			_dictFuncs.Add("WriteToFile", WriteToFile);
			_dictFuncs.Add("ReadDownloadFilePart", ReadDownloadFilePart);
			_dictFuncs.Add("GetLogo", GetLogo);

			// The functions registered from here on mostly take and return XML strings produced by
			// CsUtils instead of typed data tables.
			_dictFuncs.Add("GetTermine2", GetTermine2);
			_dictFuncs.Add("GetToDos", GetToDos);
			_dictFuncs.Add("AddTermin2", AddTermin2);
			_dictFuncs.Add("ModifyTermin2", ModifyTermin2);
			_dictFuncs.Add("FillTermin2", FillTermin2);
			_dictFuncs.Add("DeleteToDo", DeleteToDo);
			_dictFuncs.Add("FillToDo", FillToDo);
			_dictFuncs.Add("AddToDo", AddToDo);
			_dictFuncs.Add("ModifyToDo", ModifyToDo);
			_dictFuncs.Add("CreateMandant", CreateMandant);
			_dictFuncs.Add("CreateAkte", CreateAkte);
			_dictFuncs.Add("CreateAkte2", CreateAkte2);
			_dictFuncs.Add("CreateAkteMandantGegner", CreateAkteMandantGegner);

			// SQL für Plugins
			_dictFuncs.Add("SqlBrowse", SqlBrowse);
			// These SQL functions are guarded by CheckSqlRights, unlike most other entries.
			_dictFuncs.Add("SqlTable", SqlTable);
			_dictFuncs.Add("SqlDelete", SqlDelete);
			_dictFuncs.Add("SqlAdd", SqlAdd);
			_dictFuncs.Add("SqlEdit", SqlEdit);

			_dictFuncs.Add("AssignAddressToAkte", AssignAddressToAkte);

			// string[] Funktionen
			_dictFuncsStr.Add("NewDictation", NewDictationStr);
			// String-array functions cover file handles, dictations, the stylesheet, the
			// maintenance message and bookings.
			_dictFuncsStr.Add("CreateFile", CreateFileStr);
			_dictFuncsStr.Add("CreateFileWithGuid", CreateFileWithGuidStr);
			_dictFuncsStr.Add("CloseFile", CloseFileStr);
			_dictFuncsStr.Add("DeleteFile", DeleteFileStr);
			_dictFuncsStr.Add("OpenDownloadFile", OpenDownloadFileStr);
			_dictFuncsStr.Add("CloseDownloadFile", CloseDownloadFileStr);
			_dictFuncsStr.Add("CreateDictation", CreateDictationStr);
			_dictFuncsStr.Add("GetCss", GetCssStr);
			_dictFuncsStr.Add("GetMaintenanceMessage", GetMaintenanceMessage);
			_dictFuncsStr.Add("AddBuchung", AddBuchungStr);

			// Plugins laden
			string strDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Plugins");
			// Plugins are loaded after both tables are filled; because the tables are consulted
			// first, a plugin function sharing a name with a built-in entry is never reached
			// through CallFunction or CallFunctionStr.
			PluginLoader.Instance.Load(strDir);
		}

		/// <summary>
		/// With Conditional("DEBUG"), calls to this method and the evaluation of their arguments
		/// are removed from non-DEBUG builds.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private void LogCall(string strFunc, object[] oParams)
		{
			// Builds text like "Call GetBet( 5,)" for arguments {5, null}: each non-null argument
			// gets a leading space and trailing comma, null ones are skipped.
			StringBuilder sb = new StringBuilder(512);
			sb.Append("Call ").Append(strFunc).Append('(');
			if ((oParams != null) && (oParams.Length > 0))
			{
				foreach (object o in oParams)
				{
					if (null != o)
					{
						sb.Append(' ').Append(o.ToString()).Append(',');
					}
				}
			}
			sb.Append(')');
		}

		/// <summary>
		/// Resolves a name against the built-in object table first and falls back to PluginLoader
		/// for any other name, so what an unknown name yields depends on PluginLoader; virtual lets
		/// a derived class replace the dispatch.
		/// </summary>
		public virtual object[] CallFunction(string strFunc, GenericCallData gcd, object[] oParams, ILogger logger)
		{
			// ContainsKey followed by the indexer performs two lookups; the table is only written
			// in the constructor, so the entry cannot vanish in between.
			if (_dictFuncs.ContainsKey(strFunc))
			{
				return _dictFuncs[strFunc](gcd, oParams, logger);
			}
			else
			{
				return PluginLoader.Instance.CallFunction(strFunc, gcd, oParams, logger);
			}
		}

		/// <summary>
		/// Precedence is JSON functions, then the string table, then plugins; a JSON function with
		/// the same name as a table entry therefore shadows that entry.
		/// </summary>
		public virtual string[] CallFunctionStr(string strFunc, GenericCallData gcd, string[] oParams, ILogger logger)
		{
			if (ProviderFunctionsJson.HasFunction(strFunc))
			{
				return ProviderFunctionsJson.Call(strFunc, gcd, oParams, logger);
			}

			else if (_dictFuncsStr.ContainsKey(strFunc))
			{
				return _dictFuncsStr[strFunc](gcd, oParams, logger);
			}
			else
			{
				return PluginLoader.Instance.CallFunctionStr(strFunc, gcd, oParams, logger);
			}
		}


		/// <summary>
		/// Writes at information level with the login's database name in front, as
		/// "&lt;Database&gt; / &lt;message&gt;"; with a null logger nothing is written.
		/// </summary>
		private void Log(ILogger logger, LoginData loginData, string strMsg)
		{
			if (null != logger)
			{
				logger.Log(loginData.Database + " / " + strMsg, eLogLevel.information);
			}
		}

		/// <summary>
		/// Mitarbeiter und das Portal selbst sehen alle Akten, Beteiligte nur ihre eigenen.
		/// </summary>
		private static bool SeesAll(GenericCallData gcd)
		{
			// Any login type other than these three, such as Mandant, returns false and is treated
			// as a participant restricted to its own records.
			LoginDataProv.eLoginType t = gcd.loginData.LoginType;
			return t == LoginDataProv.eLoginType.Mitarbeiter || t == LoginDataProv.eLoginType.OnlineAkte || t == LoginDataProv.eLoginType.OnlineAkteVollzug;
		}

		/// <summary>
		/// Legt einen neuen Mandanten an.
		/// 
		/// Argumente
		/// 	- Mandant
		/// 	- Anrede
		/// 	- Telefon
		/// 	- TelefonGesch
		/// 	- Telefax
		/// 	- TelefaxPriv
		/// 	- Ansprech_p
		/// 	- Mobil
		/// 	- Email
		/// 	- Homepage
		/// 	- Fremdsch_nr
		/// 	- Abteilung
		/// 	- Name2
		/// 	- Titel
		/// 	- Postfach
		/// 	- Plz_Postfach
		/// 	- VorlagenID
		/// 	- TabBuchKreis
		/// 	- notiz
		/// 	- Str_Hnr_ZusatzOrg	
		/// 	- PLZ_Ort_ZusatzOrg
		/// 	- Str_Hnr_ZusatzLand
		/// 	- PLZ_Ort_ZusatzLand
		/// 	- Zusatzfeld1org
		/// 	- Zusatzfeld2org
		/// 	- Zusatzfeld1land
		/// 	- Zusatzfeld2land
		/// </summary>
		private object[] CreateMandant(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			// The cast list reads 33 positions: indices 0 to 30 as strings, 31 as DateTime? and 32
			// as short?. A shorter array throws IndexOutOfRangeException, and a boxed value of
			// another type throws InvalidCastException; null is accepted at every position, since
			// both strings and nullable types take it.
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nBetNr = DBHelper2.AddBeteiligter(gcd.loginData, (string)oParams[0], (string)oParams[1], (string)oParams[2]
				, (string)oParams[3], (string)oParams[4], (string)oParams[5], (string)oParams[6], (string)oParams[7], (string)oParams[8], (string)oParams[9], (string)oParams[10]
				, (string)oParams[11], (string)oParams[12], (string)oParams[13], (string)oParams[14], (string)oParams[15], (string)oParams[16], (string)oParams[17]
				, (string)oParams[18], (string)oParams[19], (string)oParams[20], (string)oParams[21], (string)oParams[22]
				, (string)oParams[23], (string)oParams[24], (string)oParams[25], (string)oParams[26], (string)oParams[27], (string)oParams[28]
				, (string)oParams[29], (string)oParams[30], (DateTime?)oParams[31], (short?)oParams[32]);
			// The result is a one-element array holding the participant number returned by
			// AddBeteiligter.
			return new object[] { nBetNr };
		}

		/// <summary>
		/// Layout: [0] and [1] int, [2] int? (null allowed), [3] short, [4] to [7] strings; a null
		/// at [0], [1] or [3] fails the unboxing cast.
		/// </summary>
		private object[] AssignAddressToAkte(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			DBHelper2.AssignAddressToAkte(gcd.loginData, (int)oParams[0], (int)oParams[1], (int?)oParams[2], (short)oParams[3]
				, (string)oParams[4], (string)oParams[5], (string)oParams[6], (string)oParams[7]);
			// Returns null rather than an empty array, so callers get no result payload for this
			// function.
			return null;
		}

		/// <summary>
		/// Legt eine Akte an
		/// 
		/// Argumente
		/// 	int nGegnerBetNr	-	Die Beteiligten-Nummer des Gegners oder -1
		/// 	string strMandantenRef	-	Geschäftszeichen des Mandanten
		/// 	string strGegnerRef	-	Geschäftszeichen Gegner
		/// 	string strGegenSV	-	Gegenseitige SV
		/// 	string strBemerkung	-	Bemerkung
		/// 	short? wStatus	-	Status oder null
		/// 	string strAblage	-	Ablage
		/// 	string strDiktatKuerzel	-	Diktatkürzel
		/// 	string strAnlKuerzel	-	Kürzel Anlageperson
		/// 	string strBearbUser	-	User-Name des Bearbeiter oder null
		/// 	string strSachbearbVoll	-	Name des Sachbearbeiters oder null
		/// 	string strHAnKuerz	-	Kürzel des Hauptanwalts oder null
		/// 	string strHAnVoll	-	Name des Hauptanwalts oder null
		/// 	string strBeteiligt	-	Sonstige Beteiligte
		/// 	DateTime? dtVerkuendung	-	Verkündungstermin
		/// 	string strTypKZahlung	-	Zahlungstyp
		/// 	string strTypKForderung	-	Forderungstyp
		/// 	string strVerfahren	-	Familie, Straf-, Arbeits- oder Zivilrecht
		/// 	string strDetailErg	-	Detailrechtsgebiet
		/// 	string strVollmachtWg	-	Bereiche der Vollmacht für weitere Beteiligte z.B. Mandant2
		/// </summary>
		private object[] CreateAkte(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			// Reads 22 positions, 0 to 21; the case number and the legal-area key are passed as
			// null here, and index 15 is forwarded in its slot without a label.
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nOut;
			// Wrapping the arguments with the index comments keeps the positional mapping
			// checkable against the argument list in the summary above.
			int nRet = DBHelper2.AddAkteWithMandantAndGegner(gcd.loginData
				, (int)oParams[0] // nGegnerBetNr
				, null // strAkte
				, (string)oParams[1] // strMandantenRef
				, (string)oParams[2] // strGegnerRef
				, (string)oParams[3] // strGegenSV
				, (string)oParams[4] // strBemerkung
				, (short?)oParams[5] // wStatus
				, (string)oParams[6] // strAblage
				, (string)oParams[7] // strDiktatKuerzel
				, (string)oParams[8] // strAnlKuerzel
				, (string)oParams[9] // strBearbUser
				, (string)oParams[10] // strSachbearbVoll
				, (string)oParams[11] // strHAnKuerz
				, (string)oParams[12] // strHAnVoll
				, (string)oParams[13] // strBeteiligt
				, (string)oParams[14] // strBereich
				, (string)oParams[15]
				, (DateTime?)oParams[16] // dtVerkuendung
				, (string)oParams[17] // strTypKZahlung
				, (string)oParams[18] // strTypKForderung
				, (string)oParams[19] // strVerfahren
				, (string)oParams[20] // strDetailErg
				, (string)oParams[21] // strVollmachtWg
				, null // RechtsgebietSchluessel (provoderabhängig)
				, out nOut
				);
			// Returns two values: the return of AddAkteWithMandantAndGegner followed by its out
			// value, e.g. { nRet, nOut }.
			return new object[] { nRet, nOut };
		}

		/// <summary>
		/// Same call as CreateAkte but with a caller-supplied case number at [1] and a decimal?
		/// legal-area key at [23]; every other argument sits one index higher, so 24 positions are
		/// read.
		/// </summary>
		private object[] CreateAkte2(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nOut;
			int nRet = DBHelper2.AddAkteWithMandantAndGegner(gcd.loginData
				, (int)oParams[0] // nGegnerBetNr
				, (string)oParams[1] // strAkte
				, (string)oParams[2] // strMandantenRef
				, (string)oParams[3] // strGegnerRef
				, (string)oParams[4] // strGegenSV
				, (string)oParams[5] // strBemerkung
				, (short?)oParams[6] // wStatus
				, (string)oParams[7] // strAblage
				, (string)oParams[8] // strDiktatKuerzel
				, (string)oParams[9] // strAnlKuerzel
				, (string)oParams[10] // strBearbUser
				, (string)oParams[11] // strSachbearbVoll
				, (string)oParams[12] // strHAnKuerz
				, (string)oParams[13] // strHAnVoll
				, (string)oParams[14] // strBeteiligt
				, (string)oParams[15] // strBereich
				, (string)oParams[16]
				, (DateTime?)oParams[17] // dtVerkuendung
				, (string)oParams[18] // strTypKZahlung
				, (string)oParams[19] // strTypKForderung
				, (string)oParams[20] // strVerfahren
				, (string)oParams[21] // strDetailErg
				, (string)oParams[22] // strVollmachtWg
				, (decimal?)oParams[23] // RechtsgebietSchluessel (provoderabhängig)
				, out nOut
				);
			return new object[] { nRet, nOut };
		}

		/// <summary>
		/// Reads 10 positions: case number, participant number, two references, remark, area,
		/// power-of-attorney text, short? role, decimal? share and short caption.
		/// </summary>
		private object[] CreateAkteMandantGegner(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}

			int nBetNr = DBHelper2.AddAkteMandantGegner(gcd.loginData
				, (int)oParams[0] // nAkteNr
				, (int)oParams[1] // nMandantBetNr
				, (string)oParams[2] // strMandantenRef
				, (string)oParams[3] // strGegnerRef
				, (string)oParams[4] // strBemerkung
				, (string)oParams[5] // strBereich
				, (string)oParams[6] // Vollmacht
				, (short?)oParams[7] // Mandantrolle
				, (decimal?)oParams[8] // Anteil
				, (string)oParams[9] // Kurzrubrum
				);

			// Returns the participant number produced by AddAkteMandantGegner in a one-element
			// array.
			return new object[] { nBetNr };
		}

		private object[] GetTermine2(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			// Defaults to the logged-in user; a third argument can replace it below, and the
			// replaced value also appears in both log lines.
			string strUser = gcd.loginData.User;
			try
			{
				// Only employee logins pass; the InvalidOperationException is caught below, logged
				// and rethrown.
				if (gcd.loginData.LoginType != LoginDataProv.eLoginType.Mitarbeiter)
				{
					throw new InvalidOperationException("Diese Funktion ist nur für Mitarbeiter ausführbar.");
				}
				if (null == oParams)
				{
					throw new ArgumentNullException("oParams");
				}
				DateTime dtVon = (DateTime)oParams[0];
				DateTime dtBis = (DateTime)oParams[1];
				// Optional third argument selects whose appointments are listed; the as-cast turns
				// a non-string value into null instead of throwing.
				if (oParams.Length > 2)
				{
					strUser = oParams[2] as string;
				}


				// The Kanzleien indexer may return null; the null-conditional below then compares
				// null with "y", so the flag stays false.
				KanzleiElement kanzleiConfig = ProviderConfiguration.Instance.Kanzleien[gcd.loginData.Kanzlei];

				bool showDone = false;
				// Only the exact string "y" enables the flag; "Y" or "yes" leave it false.
				if (kanzleiConfig?.showDoneEventsOnSmartphone == "y")
				{
					showDone = true;
				}


				List<ParamTermin> lTermine = DBHelper2.GetTermine2(gcd.ConnectionString, strUser, dtVon, dtBis, logger, showDone);

				// The appointment list is returned as one XML string in a one-element array.
				string strTermine = CsUtils.ToXml(lTermine);
				Log(logger, gcd.loginData, string.Format("{0}: GetTermine2: {1} Termine", strUser, lTermine.Count));
				return new object[] { strTermine };
			}
			catch (Exception ex)
			{
				Log(logger, gcd.loginData, string.Format("{0}: Fehler GetTermine2: {1}", strUser, ex.Message));
				// throw; rethrows the original exception with its stack trace after the failure
				// has been logged.
				throw;
			}
		}

		/// <summary>
		/// Lists tasks of the logged-in user between two dates; unlike GetTermine2 there is no
		/// argument to choose another user.
		/// </summary>
		private object[] GetToDos(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			try
			{
				if (gcd.loginData.LoginType != LoginDataProv.eLoginType.Mitarbeiter)
				{
					throw new InvalidOperationException("Diese Funktion ist nur für Mitarbeiter ausführbar.");
				}
				if (null == oParams)
				{
					throw new ArgumentNullException("oParams");
				}
				DateTime dtVon = (DateTime)oParams[0];
				DateTime dtBis = (DateTime)oParams[1];

				// Three independent configuration flags, each enabled only by the exact value "y",
				// control whether done tasks, pool tasks and extra task data are included.
				KanzleiElement kanzleiConfig = ProviderConfiguration.Instance.Kanzleien[gcd.loginData.Kanzlei];


				bool showDone = false;
				if (kanzleiConfig?.showDoneTasksOnSmartphone == "y")
				{
					showDone = true;
				}

				bool showPool = false;
				if (kanzleiConfig?.showPoolTasksOnSmartphone == "y")
				{
					showPool = true;
				}

				bool showExtraDataInTasks = false;
				if (kanzleiConfig?.showExtraDataInTasksOnSmartphone == "y")
				{
					showExtraDataInTasks = true;
				}

				List<ParamFrist> lTasks = DBHelper2.GetToDos(gcd.ConnectionString, gcd.loginData.User, dtVon, dtBis, showDone, showPool
					, showExtraDataInTasks);
				string strTodos = CsUtils.ToXml(lTasks);
				Log(logger, gcd.loginData, string.Format("{0}: GetToDos: {1} Aufgaben", gcd.loginData.User, lTasks.Count));
				return new object[] { strTodos };
			}
			catch (Exception ex)
			{
				Log(logger, gcd.loginData, string.Format("{0}: Fehler GetToDos: {1}", gcd.loginData.User, ex.Message));
				throw;
			}
		}


		/// <summary>
		/// Expects a TERMINEDataTable at [0]; the as-cast yields null for any other type, which is
		/// reported as an ArgumentException.
		/// </summary>
		private object[] AddTermin(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			TERMINEDataTable tab = oParams[0] as TERMINEDataTable;
			if (null == tab)
			{
				throw new ArgumentException("Argument vom Typ TERMINEDataTable erwartet.", "oParams");
			}
			List<object> l = new List<object>();
			// Each row is logged and added in turn and its result appended, so the returned array
			// lists one result per row in row order; an empty table gives an empty array, and an
			// exception on a later row propagates after earlier rows were already passed to
			// AddTermin.
			foreach (TERMINERow rowTermin in tab)
			{
				Log(logger, gcd.loginData, string.Format("{0}: AddTermin: {1} am {2} mit FRNR {3}",
					gcd.loginData.User, rowTermin.TEXT, rowTermin.DATUM, rowTermin.FRNR));
				l.Add(RalmevoDBHelper.AddTermin(gcd.ConnectionString, gcd.BetNr, gcd.loginData, rowTermin));
			}
			return l.ToArray();
		}

		private object[] AddTermin2(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// [0] must be XML for a ParamTermin; a null result from FromXml is reported as an
			// ArgumentException.
			ParamTermin pt = (ParamTermin)CsUtils.FromXml((string)oParams[0], typeof(ParamTermin));
			if (null == pt)
			{
				throw new ArgumentException("Argument vom Typ ParamTermin erwartet.", "oParams");
			}

			List<object> l = new List<object>();
			l.Add(DBHelper2.AddTermin2(gcd.ConnectionString, gcd.BetNr, gcd.loginData, pt));
			// Logged after the insert, so the FRNR shown is the value returned by AddTermin2
			// rather than one taken from the input.
			Log(logger, gcd.loginData, string.Format("{0}: AddTermin2: {1} am {2} mit FRNR {3}",
				gcd.loginData.User, pt.Text, pt.Datum, l[0].ToString()));
			return l.ToArray();
		}

		private object[] AddToDo(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// Mirrors AddTermin2 for tasks, but logs before the insert, so the FRNR shown comes
			// from the incoming ParamFrist.
			ParamFrist pf = (ParamFrist)CsUtils.FromXml((string)oParams[0], typeof(ParamFrist));
			if (null == pf)
			{
				throw new ArgumentException("Argument vom Typ ParamFrist erwartet.", "oParams");
			}

			List<object> l = new List<object>();
			Log(logger, gcd.loginData, string.Format("{0}: AddToDo: {1} am {2} mit FRNR {3}",
				gcd.loginData.User, pf.Text, pf.Datum, pf.FrNr));
			l.Add(DBHelper2.AddToDo(gcd.ConnectionString, gcd.BetNr, gcd.loginData, pf));
			return l.ToArray();
		}

		private object[] ModifyTermin(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// Same input check as AddTermin; each row is updated in turn and nothing is collected,
			// so the call returns null.
			TERMINEDataTable tab = oParams[0] as TERMINEDataTable;
			if (null == tab)
			{
				throw new ArgumentException("Argument vom Typ TERMINEDataTable erwartet.", "oParams");
			}
			foreach (TERMINERow rowTermin in tab)
			{
				Log(logger, gcd.loginData, string.Format("{0}: ModifyTermin: {1} am {2} mit FRNR {3}",
				gcd.loginData.User, rowTermin.TEXT, rowTermin.DATUM, rowTermin.FRNR));
				RalmevoDBHelper.ModifyTermin(gcd.ConnectionString, gcd.BetNr, gcd.loginData, rowTermin);
			}

			return null;
		}

		private object[] ModifyTermin2(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// Parses the XML ParamTermin, logs its number, and updates it; the call returns null
			// rather than an empty array.
			ParamTermin pt = (ParamTermin)CsUtils.FromXml((string)oParams[0], typeof(ParamTermin));
			if (null == pt)
			{
				throw new ArgumentException("Argument vom Typ ParamTermin erwartet.", "oParams");
			}
			Log(logger, gcd.loginData, string.Format("{0}: ModifyTermin2: {1} am {2} mit FRNR {3}",
				gcd.loginData.User, pt.Text, pt.Datum, pt.FrNr));
			DBHelper2.ModifyTermin2(gcd.ConnectionString, gcd.BetNr, gcd.loginData, pt);
			return null;
		}

		private object[] ModifyToDo(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// Parses the XML ParamFrist, logs it, and updates it through DBHelper2.ModifyToDo;
			// returns null.
			ParamFrist pf = (ParamFrist)CsUtils.FromXml((string)oParams[0], typeof(ParamFrist));
			if (null == pf)
			{
				throw new ArgumentException("Argument vom Typ ParamFrist erwartet.", "oParams");
			}
			Log(logger, gcd.loginData, string.Format("{0}: ModifyToDo: {1} am {2} mit FRNR {3}",
					gcd.loginData.User, pf.Text, pf.Datum, pf.FrNr));
			DBHelper2.ModifyToDo(gcd.ConnectionString, gcd.BetNr, gcd.loginData, pf);
			return null;
		}

		private object[] GetAkten(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// At least two arguments are needed: [0] the search pattern and [1] the name of an
			// eAktenStatus value.
			if (oParams.Length < 2)
			{
				throw new ArgumentException("Es sind mind. 2 Parameter erforderlich.");
			}

			string wildcard = oParams[0] as string;
			// Enum.Parse is case-sensitive and throws ArgumentException for an unknown name; a
			// non-string [1] becomes null through the as-cast and makes it throw
			// ArgumentNullException.
			DBHelper2.eAktenStatus status = (DBHelper2.eAktenStatus)Enum.Parse(typeof(DBHelper2.eAktenStatus), oParams[1] as string);

			// The boolean tells GetAkten whether the caller is an employee; every other login type
			// passes false.
			List<ParamAkte> lAkten = DBHelper2.GetAkten(gcd.ConnectionString, gcd.BetNr, wildcard
				, gcd.loginData.LoginType == LoginDataProv.eLoginType.Mitarbeiter, status);
			// The result list is serialised to JSON only when the logger's level is at or below
			// debug, so that cost is skipped otherwise.
			if (logger.LogLevel <= eLogLevel.debug)
			{
				logger.Log($"Ergebnis der Aktensuche nach \"{wildcard}\"", eLogLevel.debug);
				string jsonResult = Newtonsoft.Json.JsonConvert.SerializeObject(lAkten);
				logger.Log(jsonResult, eLogLevel.debug);
			}

			string strAkten = CsUtils.ToXml(lAkten);
			return new object[] { strAkten };
		}

		/// <summary>
		/// Ignores oParams; the rights come from the login type plus an optional office setting.
		/// </summary>
		private object[] GetRechte(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			string[] arRechte = null;

			// kanzleispezifische Rechte
			KanzleiElement kanzleiConfig = ProviderConfiguration.Instance.Kanzleien[gcd.loginData.Kanzlei];

			string strRechteKanzlei = null;
			if (kanzleiConfig != null)
			{
				if (!string.IsNullOrEmpty(kanzleiConfig.UploadFileTypes))
				{
					// The office's allowed upload types travel as one extra rights entry marked
					// with CsUtils.UploadFileTypesPrefix.
					strRechteKanzlei = CsUtils.UploadFileTypesPrefix + kanzleiConfig.UploadFileTypes;
				}
			}


			// Only Mandant and Mitarbeiter logins fetch rights from the database; any other type
			// starts with null.
			if (gcd.loginData.LoginType == LoginDataProv.eLoginType.Mandant)
			{
				arRechte = DBHelper2.GetMandantenRechte(gcd.ConnectionString, gcd.BetNr);
			}
			else if (gcd.loginData.LoginType == LoginDataProv.eLoginType.Mitarbeiter)
			{
				arRechte = DBHelper2.GetRechte(gcd.ConnectionString, gcd.BetNr);
			}

			// Appends the office entry by copying into a one-longer array; for example { "A", "B"
			// } with types "pdf jpg" becomes { "A", "B", prefix + "pdf jpg" }, and with no
			// database rights it becomes a one-element array.
			if (strRechteKanzlei != null)
			{
				if (arRechte == null)
				{
					arRechte = new string[1];
					arRechte[0] = strRechteKanzlei;
				}
				else
				{
					string[] arAlt = arRechte;
					arRechte = new string[arAlt.Length + 1];
					Array.Copy(arAlt, arRechte, arAlt.Length);
					arRechte[arAlt.Length] = strRechteKanzlei;
				}
			}

			// Null only when the login type gave no rights and the office sets no upload types.
			if (null == arRechte)
			{
				return null;
			}
			string str = CsUtils.ToXml(arRechte);
			return new object[] { str };
		}

		private object[] GetBet(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// [0] must be a boxed int participant number; the result is serialised to XML.
			if (oParams.Length < 1)
			{
				throw new ArgumentException("Es ist mind. 1 Parameter erforderlich.");
			}
			int nBetNr = (int)oParams[0];
			string str = CsUtils.ToXml(DBHelper2.GetBet(gcd.ConnectionString, gcd.loginData, nBetNr));
			return new object[] { str };
		}

		private object[] GetBet2(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// Same argument rule as GetBet, but reads through DBHelper2.GetBet2.
			if (oParams.Length < 1)
			{
				throw new ArgumentException("Es ist mind. 1 Parameter erforderlich.");
			}
			int nBetNr = (int)oParams[0];
			string str = CsUtils.ToXml(DBHelper2.GetBet2(gcd.ConnectionString, gcd.loginData, nBetNr));
			return new object[] { str };
		}

		private object[] FillTermin(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nFrNr = (int)oParams[0];
			Log(logger, gcd.loginData, string.Format("{0}: FillTermin: mit FRNR {1}", gcd.loginData.User, nFrNr));
			// Returns the object from RalmevoDBHelper.FillTermin as is, while FillTermin2 returns
			// an XML string.
			return new object[] { RalmevoDBHelper.FillTermin(gcd.ConnectionString, gcd.BetNr, gcd.loginData, nFrNr) };
		}

		private object[] FillToDo(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nFrNr = (int)oParams[0];
			Log(logger, gcd.loginData, string.Format("{0}: FillToDo: mit FRNR {1}", gcd.loginData.User, nFrNr));


			// The office flag decides whether extra task data is filled in; only "y" enables it.
			KanzleiElement kanzleiConfig = ProviderConfiguration.Instance.Kanzleien[gcd.loginData.Kanzlei];


			bool showExtra = false;
			if (kanzleiConfig?.showExtraDataInTasksOnSmartphone == "y")
			{
				showExtra = true;
			}


			string strRes = CsUtils.ToXml(DBHelper2.FillToDo(gcd.ConnectionString, nFrNr, gcd.loginData.User, showExtra));
			return new object[] { strRes };
		}

		private object[] FillTermin2(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nFrNr = (int)oParams[0];
			Log(logger, gcd.loginData, string.Format("{0}: FillTermin2: mit FRNR {1}", gcd.loginData.User, nFrNr));
			string strRet = CsUtils.ToXml(DBHelper2.FillTermin2(gcd.ConnectionString, nFrNr));
			return new object[] { strRet };
		}

		private object[] DeleteToDo(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nFrNr = (int)oParams[0];
			Log(logger, gcd.loginData, string.Format("{0}: DeleteToDo: mit FRNR {1}", gcd.loginData.User, nFrNr));
			// Passes the login data instead of the connection string; the empty array signals
			// success to the caller.
			DBHelper2.DeleteToDo(gcd.loginData, nFrNr, gcd.loginData.User);
			return new object[0];
		}

		private object[] GetMitarbeiter(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			string[] ar = DBHelper2.GetMitarbeiter(gcd.ConnectionString);

			string strRet = CsUtils.ToXml(ar);
			// The count logged is the length of the returned name array.
			Log(logger, gcd.loginData, string.Format("{0}: GetMitarbeiter: {1} Mitarbeiter gefunden", gcd.loginData.User, ar.GetLength(0)));
			return new object[] { strRet };
		}

		private object[] GetTerminDauer(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			int? nDauer = DBHelper2.GetTerminDauer(gcd.ConnectionString);
			// 30 minutes is used when the database yields no value; a stored 45 gives 45, and
			// either way the number is returned as XML.
			int nRet = 30;
			if (nDauer.HasValue && (nDauer.GetType() != typeof(DBNull)))
			{
				nRet = Convert.ToInt32(nDauer);
			}
			string strRet = CsUtils.ToXml(nRet);
			Log(logger, gcd.loginData, string.Format("{0}: GetTerminDauer: {1} Minuten", gcd.loginData.User, nRet));
			return new object[] { strRet };
		}

		private object[] GetKuerzel(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			string strKuerzel = DBHelper2.GetKuerzel(gcd.ConnectionString, gcd.loginData.User);

			string strRet = CsUtils.ToXml(strKuerzel);
			Log(logger, gcd.loginData, string.Format("{0}: GetKuerzel: {1}", gcd.loginData.User, strKuerzel));
			return new object[] { strRet };
		}

		private object[] GetMaForTermine(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			List<ParamMitarbeiter> lMaForTermine = DBHelper2.GetMaForTermine(gcd.ConnectionString);

			string strRet = CsUtils.ToXml(lMaForTermine);
			Log(logger, gcd.loginData, string.Format("{0}: GetMaForTermine: {1}", gcd.loginData.User, lMaForTermine.Count));
			return new object[] { strRet };
		}

		private object[] GetHistory(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			int nAkteNr = (int)oParams[0];

			// Participants only see history for their own participant number; every other login
			// type passes the fixed value -10 in its place.
			List<ParamHistory> lHistory = DBHelper2.GetHistory(gcd.ConnectionString, nAkteNr
				, gcd.loginData.LoginType == LoginDataProv.eLoginType.Mandant ? gcd.BetNr : -10);

			string strRet = CsUtils.ToXml(lHistory);
			Log(logger, gcd.loginData, string.Format("{0}: GetHistory: {1}", gcd.loginData.User, lHistory.Count));
			return new object[] { strRet };
		}

		private object[] GetEingangspost(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			try
			{
				if (gcd.loginData.LoginType != LoginDataProv.eLoginType.Mitarbeiter)
				{
					throw new InvalidOperationException("Diese Funktion ist nur für Mitarbeiter ausführbar.");
				}
				List<ParamEingangspost> lEingangspost = DBHelper2.GetEingangspost(gcd.ConnectionString, gcd.BetNr);

				string strRet = CsUtils.ToXml(lEingangspost);
				Log(logger, gcd.loginData, string.Format("{0}: GetEingangspost: {1}", gcd.loginData.User, lEingangspost.Count));
				return new object[] { strRet };
			}
			catch (Exception ex)
			{
				Log(logger, gcd.loginData, string.Format("{0}: Fehler GetEingangspost: {1}", gcd.loginData.User, ex.Message));
				throw;
			}
		}

		private object[] GetUnreadHistory(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			try
			{
				// Only participant logins may query unread history; the exception is logged and
				// rethrown below.
				if (gcd.loginData.LoginType != LoginDataProv.eLoginType.Mandant)
				{
					throw new InvalidOperationException("Diese Funktion ist nur für Mandanten ausführbar.");
				}
				List<ParamUnreadHistory> lUnreadHistory = DBHelper2.GetUnreadHistory(gcd.ConnectionString, gcd.BetNr);

				string strRet = CsUtils.ToXml(lUnreadHistory);
				Log(logger, gcd.loginData, string.Format("{0}: GetUnreadHistory: {1}", gcd.loginData.User, lUnreadHistory.Count));
				return new object[] { strRet };
			}
			catch (Exception ex)
			{
				Log(logger, gcd.loginData, string.Format("{0}: Fehler GetUnreadHistory: {1}", gcd.loginData.User, ex.Message));
				throw;
			}
		}

		private object[] HistoryEntryRead(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}
			// Needs the case number [0] and history number [1]; a third argument is an optional
			// path, read as null when missing or not a string.
			if(oParams.Length < 2)
			{
				throw new ArgumentException("Zu wenig Parameter");
			}
			int nAkteNr = (int)oParams[0];
			int nHNr = (int)oParams[1];
			string strPath = null;
			if (oParams.Length > 2)
			{
				strPath = oParams[2] as string;
			}
			bool Ok = DBHelper2.HistoryEntryRead(gcd.ConnectionString, nAkteNr, nHNr, strPath);

			Log(logger, gcd.loginData, string.Format("{0}: HistoryEntryRead: {1} {2} {3}", gcd.loginData.User, nAkteNr, nHNr, strPath));
			// Returns the boolean from DBHelper2.HistoryEntryRead in a one-element array.
			return new object[] { Ok };
		}

		private object[] GetLogo(GenericCallData gcd	, object[] oParams, ILogger logger)
		{
			Image im = null;
			try
			{
				// The logo file sits in a Media folder beside the assembly; any failure to load
				// it, including a missing file, is swallowed by the empty catch.
				im = Image.FromFile(Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Media"), "KanzleiLogo.png"));
			}
			catch
			{
			}
			Log(logger, gcd.loginData, string.Format("{0}: GetLogo", gcd.loginData.User));
			if (null == im)
			{
				// A one-element array holding null tells the caller there is no logo.
				return new object[1];
			}
			else
			{
				byte[] ar;
				// Both using blocks dispose the image and the stream once serialisation is done;
				// the receiver must read the bytes back with a BinaryFormatter.
				using (im)
				using (MemoryStream ms = new MemoryStream())
				{
					System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					bf.Serialize(ms, im);

					ar = ms.GetBuffer();
				}
				return new object[] { ar };
			}
		}

		#region SQL für Plugins

		/// <summary>
		/// SQL für Plugins führen nur Mitarbeiter und das Portal selbst aus.
		/// </summary>
		private static void CheckSqlRights(GenericCallData gcd)
		{
			// Employees and both portal login types pass; any other login type gets an
			// AdvoNetException carrying the CsUtils.ErrLogin code.
			if (!SeesAll(gcd))
			{
				throw new AdvoNetCommon.AdvoNetException("Nur Mitarbeiter dürfen SQL-Anweisungen ausführen.", CsUtils.ErrLogin);
			}
		}

		/// <summary>
		/// Layout shared by the SQL functions: [0] is the SQL text and every later entry must be a
		/// ParamSql, otherwise the cast throws InvalidCastException.
		/// </summary>
		private object[] SqlBrowse(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			CheckSqlRights(gcd);
			if (null == oParams)
			{
				throw new ArgumentNullException(nameof(oParams));
			}
			if (oParams.Length == 0)
			{
				throw new ArgumentException("Die Länge muss mindesdens 1 sein.", nameof(oParams));
			}
			string strSql = (string)oParams[0];
			List<ParamSql> lParams = new List<ParamSql>(oParams.Length - 1);
			for (int i = 1; i < oParams.Length; i++)
			{
				lParams.Add((ParamSql)oParams[i]);
			}
			LinkedList<object[]> l = DBHelper2.ExecSqlQuery(gcd.ConnectionString, strSql, lParams);
			// Rows from the linked list are copied into a jagged array; array covariance lets it
			// return as object[], so each element is one row's object[], e.g. three rows give a
			// result of length 3.
			object[][] ret = new object[l.Count][];
			l.CopyTo(ret, 0);

			return ret;
		}

		private object[] SqlTable(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			CheckSqlRights(gcd);
			if (null == oParams)
			{
				throw new ArgumentNullException(nameof(oParams));
			}
			if (oParams.Length == 0)
			{
				throw new ArgumentException("Die Länge muss mindesdens 1 sein.", nameof(oParams));
			}
			string strSql = (string)oParams[0];
			List<ParamSql> lParams = new List<ParamSql>(oParams.Length - 1);
			for (int i = 1; i < oParams.Length; i++)
			{
				lParams.Add((ParamSql)oParams[i]);
			}
			// Returns the whole query result as a DataTable in a one-element array.
			DataTable dt = DBHelper2.ExecSqlQueryIntoTable(gcd.ConnectionString, strSql, lParams);
			return new object[] { dt };
		}

		private object[] SqlDelete(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			CheckSqlRights(gcd);
			if (null == oParams)
			{
				throw new ArgumentNullException(nameof(oParams));
			}
			if (oParams.Length == 0)
			{
				throw new ArgumentException("Die Länge muss mindesdens 1 sein.", nameof(oParams));
			}
			string strSql = (string)oParams[0];
			List<ParamSql> lParams = new List<ParamSql>(oParams.Length - 1);
			for (int i = 1; i < oParams.Length; i++)
			{
				lParams.Add((ParamSql)oParams[i]);
			}
			// Returns the value of ExecSqlNonQuery; no identity statements are passed and the out
			// value is discarded.
			int nRet = DBHelper2.ExecSqlNonQuery(gcd.ConnectionString, strSql, null, null, lParams, out int dummy);
			return new object[] { nRet };
		}

		private object[] SqlAdd(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			CheckSqlRights(gcd);
			if (null == oParams)
			{
				throw new ArgumentNullException(nameof(oParams));
			}
			if (oParams.Length == 0)
			{
				throw new ArgumentException("Die Länge muss mindesdens 1 sein.", nameof(oParams));
			}
			string strSql = (string)oParams[0];
			string strSqlIdent = null;
			string strSqlIdent2 = null;
			// Identity statements are read from [1] and [2] only when more than two arguments
			// arrive; with exactly two, [1] is ignored.
			if (oParams.Length > 2)
			{
				strSqlIdent = (string)oParams[1];
				strSqlIdent2 = (string)oParams[2];
			}

			StringBuilder sb = new StringBuilder(100);
			List<ParamSql> lParams = null;

			// ParamSql values start at [3]: five arguments give identities from [1] and [2] and
			// parameters from [3] and [4]; three give an empty list, and fewer leave the list
			// null.
			if (oParams.Length >= 3)
			{
				lParams = new List<ParamSql>(oParams.Length - 3);
				for (int i = 3; i < oParams.Length; i++)
				{
					ParamSql p = (ParamSql)oParams[i];
					lParams.Add(p);
					sb.Append(i - 2).Append(": ").Append(p.Value).Append(" (").Append(p.Type.ToString()).Append("), ");
				}
			}

			int nIdentRet = DBHelper2.ExecSqlNonQuery(gcd.ConnectionString, strSql, strSqlIdent, strSqlIdent2, lParams, out int dummy);
			// Order of the result: the out value first, then the method's return value.
			return new object[] { dummy, nIdentRet };
		}

		private object[] SqlEdit(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			CheckSqlRights(gcd);
			if (null == oParams)
			{
				throw new ArgumentNullException(nameof(oParams));
			}
			if (oParams.Length == 0)
			{
				throw new ArgumentException("Die Länge muss mindesdens 1 sein.", nameof(oParams));
			}

			string strSql = (string)oParams[0];
			List<ParamSql> lParams = new List<ParamSql>(oParams.Length - 1);
			for (int i = 1; i < oParams.Length; i++)
			{
				lParams.Add((ParamSql)oParams[i]);
			}
			// Same shape as SqlDelete: SQL at [0], ParamSql values after it, and the
			// ExecSqlNonQuery return value as the only result.
			int nRet = DBHelper2.ExecSqlNonQuery(gcd.ConnectionString, strSql, null, null, lParams, out int dummy);
			return new object[] { nRet };
		}

		#endregion


		private string[] GetCssStr(GenericCallData gcd, string[] arParams, ILogger logger)
		{
			string css = null;
			string err = null;
			try
			{
				// Reads Kanzlei.css from the Media folder beside the assembly in one piece.
				using (FileStream fileStream = new FileStream(Path.Combine(Path.Combine(
					Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Media"), "Kanzlei.css"),
					FileMode.Open, FileAccess.Read))
				{
					using (TextReader txtReader = new StreamReader(fileStream))
					{
						css = txtReader.ReadToEnd();
					}
				}
				Log(logger, gcd.loginData, string.Format("{0}: GetCssStr", gcd.loginData.User));
			}
			catch (FileNotFoundException)
			{
				return new string[1];
			}
			catch (DirectoryNotFoundException)
			{
				return new string[1];
			}
			catch (IOException ex)
			{
				Log(logger, gcd.loginData, string.Format("{0}: GetCssStr IO-Fehler: {1}", gcd.loginData.User, ex.Message));
				return new string[1];
			}
			catch (Exception ex)
			{
				Log(logger, gcd.loginData, string.Format("{0}: GetCssStr Fehler: {1}", gcd.loginData.User, ex.Message));
				err = ex.Message;
			}
			// An empty file also ends here, giving { null, null }; only non-empty content returns
			// { css }.
			if (string.IsNullOrEmpty(css))
			{
				return new string[] { null, err };
			}
			else
			{
				return new string[] { css };
			}
		}

		private string[] GetMaintenanceMessage(GenericCallData gcd
			, string[] arParams, ILogger logger)
		{
			// Returns the configured MaintenanceMessage app setting as the only element.
			return new string[] { ProviderConfiguration.Instance.GetAppSetting("MaintenanceMessage") };
		}


		private string[] NewDictationStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			// Seven arguments: case number, dictation author text, path, count, type, status text
			// and user; Convert.ToInt32 returns 0 for a null string and throws FormatException for
			// non-numeric text.
			int nAkteNr = Convert.ToInt32(strParams[0]);
			string strVon_mit_dos = strParams[1];
			string path = strParams[2];
			int nAnz = Convert.ToInt32(strParams[3]);
			string typ = strParams[4];
			string statusbeschreibung = strParams[5];
			string strUser = strParams[6];

			// Empty type and status fall back to "Normal" and "bereit zur Bearbeitung", so the
			// history row below always gets a status.
			if (string.IsNullOrEmpty(typ))
				typ = "Normal";
			if (string.IsNullOrEmpty(statusbeschreibung))
				statusbeschreibung = "bereit zur Bearbeitung";

			Log(logger, gcd.loginData, string.Format("{0}: NewDictation: {1}", gcd.loginData.User, path));
			try
			{
				int nNr = DBHelper2.DictateInsert(gcd.ConnectionString, gcd.BetNr, nAkteNr, strVon_mit_dos, path, nAnz, typ, statusbeschreibung);

				// A history entry is written only for a positive new number; it uses the user from
				// [6] and the current local time.
				if (nNr > 0)
				{
					DBHelper2.DictateHistoryInsert(gcd.ConnectionString, gcd.BetNr, nNr, strUser, DateTime.Now, statusbeschreibung);
				}

				return new string[] { nNr.ToString() };
			}
			catch (AdvoNetException ex)
			{
				// AdvoNetException becomes { null, message }; any other exception propagates to
				// the caller.
				return new string[] { null, ex.Message };
			}
		}


		private string[] AddBuchungStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			// [0] is XML for a ParamBuchung; the as-cast turns a different type into null.
			ParamBuchung buchung = CsUtils.FromXml(strParams[0], typeof(ParamBuchung)) as ParamBuchung;

			Log(logger, gcd.loginData, string.Format("{0}: AddBuchung: Akte {1}, Text {2}, Betrag {3}", gcd.loginData.User, buchung.Akte, buchung.Text, buchung.Betrag));
			try
			{
				int nNr = DBHelper2.AddBuchung(gcd.ConnectionString, buchung);

				// Success returns the new number as a string; an AdvoNetException returns { null,
				// message }.
				return new string[] { nNr.ToString() };
			}
			catch (AdvoNetException ex)
			{
				return new string[] { null, ex.Message };
			}
		}

		private string[] CreateFileStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			int nAkteNr = Convert.ToInt32(strParams[0]);
			// Only the final name segment is kept, so "..\x\brief.pdf" becomes "brief.pdf" and the
			// file always lands in the directory resolved below.
			string strFName = Path.GetFileName(strParams[1]);
			int nSize = Convert.ToInt32(strParams[2]);

			Log(logger, gcd.loginData, string.Format("{0}: CreateFile: {1}", gcd.loginData.User, strFName));

			// Participants resolve the directory with their own participant number, every other
			// login type with -1; an empty result ends the call with an empty array.
			string strDir = RalmevoDBHelper.GetHistoryDir(gcd.ConnectionString, nAkteNr, null, null
				, gcd.loginData.LoginType == LoginDataProv.eLoginType.Mandant ? gcd.BetNr : -1);

			if (string.IsNullOrEmpty(strDir))
			{
				return new string[0];
			}

			KanzleiElement kanzleiConfig = ProviderConfiguration.Instance.Kanzleien[gcd.loginData.Kanzlei];

			string[] arExt = null;
			if ((kanzleiConfig != null) && (!string.IsNullOrEmpty(kanzleiConfig.UploadFileTypes)))
			{
				// Allowed types are lowercased and split on single spaces; the file extension is
				// lowercased without its dot and must equal one entry. With "PDF docx",
				// "Brief.Pdf" passes; a name without extension gives an empty string, which passes
				// only if the list has an empty entry, as two adjacent spaces would produce.
				arExt = kanzleiConfig.UploadFileTypes.ToLower().Split(' ');

				string strExt = System.IO.Path.GetExtension(strFName);
				bool bExtDenied = true;
				if (strExt != null)
				{
					strExt = strExt.ToLower().TrimStart('.');

					foreach (string x in arExt)
					{
						if (x == strExt)
						{
							bExtDenied = false;
						}
					}
				}
				if (bExtDenied)
				{
					// A rejected type returns its message as a single element, while success
					// returns two elements and a failed create returns none, so callers tell
					// outcomes apart by length.
					return new string[] { "Dateien dieses Typs dürfen nicht hochgeladen werden." }; // Error
				}
			}

			// The provider maps the directory before the upload manager creates the file; the
			// drive out value is not used here.
			strDir = gcd.Provider.ModifyPath(strDir, out string drive);
			string strFileName = UploadFileManager.Instance.NewFile(strFName, strDir, nSize, out string msg);

			if (string.IsNullOrEmpty(strFileName))
			{
				Log(logger, gcd.loginData, string.Format("\tFehler: {0}", msg));
				return new string[0];
			}
			else
			{
				Log(logger, gcd.loginData, string.Format("\t{0}", strFileName));
				// Returns the handle for later WriteToFile and CloseFile calls, followed by the
				// file name the manager stores for it.
				return new string[] { strFileName, UploadFileManager.Instance.GetFileName(strFileName) };
			}
		}


		/// <summary>
		/// Like CreateFileStr, but [3] supplies the identifier the upload manager uses, reduced to
		/// its final name segment as well.
		/// </summary>
		private string[] CreateFileWithGuidStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			int nAkteNr = Convert.ToInt32(strParams[0]);
			string strFName = Path.GetFileName(strParams[1]);
			int nSize = Convert.ToInt32(strParams[2]);
			string strGuid = Path.GetFileName(strParams[3]);

			Log(logger, gcd.loginData, string.Format("{0}: CreateFileGuid: {1} {2}", gcd.loginData.User, strFName, strGuid));

			string strDir = RalmevoDBHelper.GetHistoryDir(gcd.ConnectionString, nAkteNr, null, null
				, gcd.loginData.LoginType == LoginDataProv.eLoginType.Mandant ? gcd.BetNr : -1);

			if (string.IsNullOrEmpty(strDir))
			{
				return new string[0];
			}


			KanzleiElement kanzleiConfig = ProviderConfiguration.Instance.Kanzleien[gcd.loginData.Kanzlei];

			string[] arExt = null;
			if ((kanzleiConfig != null) && (!string.IsNullOrEmpty(kanzleiConfig.UploadFileTypes)))
			{
				arExt = kanzleiConfig.UploadFileTypes.ToLower().Split(' ');

				string strExt = System.IO.Path.GetExtension(strFName);
				bool bExtDenied = true;
				if (strExt != null)
				{
					strExt = strExt.ToLower().TrimStart('.');

					foreach (string x in arExt)
					{
						if (x == strExt)
						{
							bExtDenied = false;
						}
					}
				}
				if (bExtDenied)
				{
					// Unlike CreateFileStr, a rejected type is reported as { null, message }.
					return new string[] { null, "Dateien dieses Typs dürfen nicht hochgeladen werden." }; // Error
				}
			}


			string drive;
			strDir = gcd.Provider.ModifyPath(strDir, out drive);

			string msg;
			strGuid = UploadFileManager.Instance.NewFile(strFName, strDir, nSize, strGuid, out msg);

			if (string.IsNullOrEmpty(strGuid))
			{
				Log(logger, gcd.loginData, string.Format("\tFehler: {0}", msg));
				return new string[0];
			}
			else
			{
				Log(logger, gcd.loginData, string.Format("\t{0}", strGuid));
				// Success returns only the stored file name, not the handle, since the caller
				// already supplied the identifier.
				return new string[] { UploadFileManager.Instance.GetFileName(strGuid) };
			}
		}

		private string[] CreateDictationStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			// Only employee logins may create dictations; others get an AdvoNetException with the
			// login error code.
			if (LoginDataProv.eLoginType.Mitarbeiter != gcd.loginData.LoginType)
			{
				throw new AdvoNetCommon.AdvoNetException("Nur Mitarbeiter dürfen eine Diktat anlegen.", CsUtils.ErrLogin);
			}
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			string strFName = Path.GetFileName(strParams[0]);
			int nSize = Convert.ToInt32(strParams[1]);

			Log(logger, gcd.loginData, string.Format("{0}: CreateDictation: {1}", gcd.loginData.User, strFName));

			// The target directory is the dictation folder looked up for the caller's participant
			// number; every failure here is reported as { null, message }.
			string strDir = DBHelper2.GetDiktatordner(gcd.ConnectionString, gcd.BetNr);

			if (string.IsNullOrEmpty(strDir))
			{
				return new string[] { null, "Der Diktatordner konnte nicht gefunden werden." };
			}
			string drive;
			strDir = gcd.Provider.ModifyPath(strDir, out drive);
			string msg;
			string strFileName = UploadFileManager.Instance.NewFile(strFName, strDir, nSize, out msg);

			if (string.IsNullOrEmpty(strFileName))
			{
				Log(logger, gcd.loginData, string.Format("\tFehler: {0}", msg));
				return new string[] { null, "Fehler beim Anlegen der Datei: " + msg };
			}
			else
			{
				Log(logger, gcd.loginData, string.Format("\t{0}", strFileName));
				return new string[] { strFileName, UploadFileManager.Instance.GetFileName(strFileName) };
			}
		}


		private string[] CloseFileStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			string strHandle = strParams[0];
			// An unknown handle yields an empty name, so closing it returns an empty array and
			// touches nothing.
			string strFName = UploadFileManager.Instance.GetFileName(strHandle);

			if (!string.IsNullOrEmpty(strFName))
			{
				Log(logger, gcd.loginData, string.Format("{0}: CloseFile: {1}", gcd.loginData.User, strFName));
				// Closing after all WriteToFile calls finishes the upload; the stored name is
				// returned so the caller can reference the file.
				UploadFileManager.Instance.Close(strHandle);
				return new string[] { strFName };
			}
			else
			{
				return new string[0];
			}
		}
		private string[] DeleteFileStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			string strHandle = strParams[0];
			Log(logger, gcd.loginData, string.Format("{0}: DeleteFile: {1}", gcd.loginData.User, strHandle));
			// Failure returns a message as the single element; success returns an empty array.
			if (!UploadFileManager.Instance.DeleteFile(strHandle))
			{
				return new string[] { "Die Datei konnte nicht gelöscht werden." };
			}
			return new string[0];
		}

		private object[] WriteToFile(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}

			// [0] is the handle from a create call and [1] the next chunk of bytes, appended in
			// call order.
			string strHandle = oParams[0] as string;
			byte[] arData = oParams[1] as byte[];

			Log(logger, gcd.loginData, string.Format("{0}: WriteToFile {1} Länge {2}", gcd.loginData.User, strHandle, arData.Length));

			try
			{
				// A false result means the manager does not know the handle; that case and any
				// exception are both returned as a message in a one-element array, and an empty
				// array means success.
				if (!UploadFileManager.Instance.AddData(strHandle, arData))
				{
					Log(logger, gcd.loginData, "\tFehler: Daten wurden nicht geschrieben: Unbekannte Datei.");
					return new object[] { "Daten wurde nicht geschrieben: Unbekannte Datei." };
				}
			}
			catch (Exception ex)
			{
				return new object[] { "Daten wurde nicht geschrieben: " + ex.Message };
			}
			return new object[0];
		}
		private string[] OpenDownloadFileStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			int nHistoryNr = Convert.ToInt32(strParams[0]);

			// Callers that see all records look the entry up with -1; everyone else is limited to
			// entries for their own participant number.
			string path = DBHelper2.HistoryGetFileName(gcd.ConnectionString, nHistoryNr, SeesAll(gcd) ? -1 : gcd.BetNr);

			if (string.IsNullOrEmpty(path))
			{
				Log(logger, gcd.loginData, string.Format("{0}: OpenDownloadFile: HNr nicht gefunden", gcd.loginData.User));
				// An unknown history number returns an empty handle, size "0" and an empty name.
				return new string[] { "", "0", "" };
			}

			string name = Path.GetFileName(path);

			Log(logger, gcd.loginData, string.Format("{0}: OpenDownloadFile: {1}", gcd.loginData.User, name));

			string drive;
			// The stored path is mapped by the provider first and only its directory is passed on,
			// with the name given separately.
			string dir = Path.GetDirectoryName(gcd.Provider.ModifyFilePath(path, out drive));

			int nSize;
			string strMsg;
			string strFileName = DownloadFileManager.Instance.OpenFile(name, dir, out nSize, out strMsg);

			if (string.IsNullOrEmpty(strFileName))
			{
				Log(logger, gcd.loginData, string.Format("\tFehler: {0}", strMsg));
			}
			else
			{
				Log(logger, gcd.loginData, string.Format("\t{0}", strFileName));
			}

			// Always three elements, handle, size and name; the handle is empty when opening
			// failed, which was already logged.
			return new string[] { strFileName, nSize.ToString(), name };
		}

		private object[] ReadDownloadFilePart(GenericCallData gcd, object[] oParams, ILogger logger)
		{
			if (null == oParams)
			{
				throw new ArgumentNullException("oParams");
			}

			string strHandle = oParams[0] as string;

			// Each call asks the download manager for 1024 × 1024 = 1,048,576 bytes, so a large
			// file is fetched by calling again with the same handle.
			const int nSize = 1024 * 1024;
			byte[] arData = DownloadFileManager.Instance.GetData(strHandle, nSize);
			return new object[] { arData };
		}
		private string[] CloseDownloadFileStr(GenericCallData gcd, string[] strParams, ILogger logger)
		{
			if (null == strParams)
			{
				throw new ArgumentNullException("strParams");
			}

			string strHandle = strParams[0];
			// A known handle is closed and gives an empty array; an unknown one returns null,
			// unlike CloseFileStr, which returns an empty array.
			string strFName = DownloadFileManager.Instance.GetFileName(strHandle);
			if (!string.IsNullOrEmpty(strFName))
			{
				Log(logger, gcd.loginData, string.Format("{0}: CloseFile: {1}", gcd.loginData.User, strFName));
				DownloadFileManager.Instance.Close(strHandle);
				return new string[0];
			}
			return null;
		}

		/// <summary>
		/// Per-call context handed to every handler: the login, the caller's participant number,
		/// the provider used for path mapping, and the database connection string.
		/// </summary>
		public class GenericCallData
		{
			public LoginData loginData { get; set; }
			public int BetNr { get; set; }
			public RalmevoProvider Provider { get; set; }
			public string ConnectionString { get; set; }
		}
	}
}
