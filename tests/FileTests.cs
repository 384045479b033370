/*
 * Checks the provider's file and plugin functions, mostly by calling RalmevoProvider directly on a
 * fresh Db, and partly through a running service's portal channel. The logins Client, Staff and
 * the others come from Db through the static using, so each call runs with a seeded user's rights.
 * The client mueller takes part only in Akte 1, and that decides several of the expected results.
 * Uploads and downloads work through an id returned by an opening call, which later write, read,
 * close or delete calls must pass back.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using AdvoNetCommon;
using Velvitra.OnlineAkte.ClientServer;
using Velvitra.OnlineAkte.ProviderCommon;
using Xunit;
using static AdvoNetCommon.LoginDataProv.eLoginType;
using static Tests.Db;

namespace Tests
{
  public class FileTests
  {

    [Fact]
    public void UploadIntoTheAktesFolderOnlyAllowedTypes()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // The arguments are Akte, file name and size. A name ending in .exe is refused with a
        // message, and Akte 2 gives an empty result because mueller is not a participant of it.
        Assert.Equal(new[] { "Dateien dieses Typs dürfen nicht hochgeladen werden." }, p.CallFunction(Client, "CreateFile", "1", "x.exe", "3"));
        Assert.Empty(p.CallFunction(Client, "CreateFile", "2", "x.pdf", "3"));
        // r[0] is the id that the following WriteToFile and CloseFile calls need, and r[1] is the
        // file name.
        string[] r = p.CallFunction(Client, "CreateFile", "1", "brief.pdf", "3");
        Assert.Equal("brief.pdf", r[1]);
        Assert.Empty(p.Call(Client, "WriteToFile", r[0], new byte[] { 1, 2, 3 }));
        Assert.Equal(new object[] { "Daten wurde nicht geschrieben: Unbekannte Datei." }, p.Call(Client, "WriteToFile", "nix", new byte[1]));
        Assert.Equal(new[] { "brief.pdf" }, p.CallFunction(Client, "CloseFile", r[0]));
        // The file lands in Dir/akten/1 because Db.Seed sets the Historie value in SYSTEMVAR to
        // Dir/akten, and the Akte number forms the subfolder.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(db.Dir, "akten", "1", "brief.pdf")));

        // brief.pdf exists already, so the new file gets the suffix _1. The given guid "g-1" then
        // serves as its id for DeleteFile.
        Assert.Equal(new[] { "brief_1.pdf" }, p.CallFunction(Client, "CreateFileWithGuid", "1", "brief.pdf", "3", "g-1"));
        Assert.Empty(p.CallFunction(Client, "DeleteFile", "g-1"));
        Assert.False(File.Exists(Path.Combine(db.Dir, "akten", "1", "brief_1.pdf")));
      }
    }

    [Fact]
    public void PathReplacementsOfTheConfiguredDatabase()
    {
      // Adds two path replacements to the configuration's only Database element: "/srv/" maps to
      // kurz/ and the longer "/srv/akten/" maps to lang/.
      using (Svc svc = new Svc(edit: x => x.Descendants("Database").Single().Add(System.Xml.Linq.XElement.Parse("<PathReplacements>"
        + "<PathReplacement Name=\"/srv/\" Replace=\"kurz/\" /><PathReplacement Name=\"/srv/akten/\" Replace=\"lang/\" Standort=\"Köln\" /></PathReplacements>"))))
      {
        // The Historie path becomes /srv. The folders kurz and lang are created under the program
        // folder, each holding an a.txt of a different length.
        svc.Db.Exec("update SYSTEMVAR set WERT='/srv' where BEREICH='Historie'");
        Directory.CreateDirectory(Path.Combine(svc.ProgDir, "kurz"));
        File.WriteAllText(Path.Combine(svc.ProgDir, "kurz", "a.txt"), "kurz");
        Directory.CreateDirectory(Path.Combine(svc.ProgDir, "lang"));
        File.WriteAllText(Path.Combine(svc.ProgDir, "lang", "a.txt"), "langer");
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));
        svc.Portal("login Mitarbeiter anna pw");
        // /srv/a.txt resolves through "/srv/" and gives the 4 bytes of "kurz". /srv/akten/a.txt
        // also matches "/srv/", but it takes the longer replacement and gives the 6 bytes of
        // "langer".
        svc.Portal("Kanzlei/kanzlei GetFileLength /srv/a.txt");
        Assert.True(svc.WaitPortal("4"));
        svc.Portal("Kanzlei/kanzlei GetFilePart /srv/akten/a.txt 0 6");
        Assert.True(svc.WaitPortal("6 Bytes: langer"));
        // CreateFile on the longer prefix is expected to place neu.txt in lang as well.
        svc.Portal("Kanzlei/kanzlei CreateFile /srv/akten/neu.txt 3");
        Assert.True(svc.WaitPortal("True"));
        Assert.True(File.Exists(Path.Combine(svc.ProgDir, "lang", "neu.txt")));
      }
    }

    [Fact]
    public void DownloadInPartsOfOneMiB()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        string strFile = Path.Combine(db.Dir, "akten", "gross.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(strFile));
        // 1536 × 1024 = 1572864 bytes. HNR 5 belongs to Akte 1 and HNR 6 to Akte 2, and both point
        // at the same file.
        File.WriteAllBytes(strFile, new byte[1536 * 1024]);
        db.Exec("insert into HISTORY (HNR, AKTE, DATEI) values (5, 1, :1), (6, 2, :1)", strFile);
        // For HNR 6 the client gets no file, since mueller is only in Akte 1: an empty id, length
        // "0" and an empty name.
        Assert.Equal(new[] { "", "0", "" }, p.CallFunction(Client, "OpenDownloadFile", "6"));
        string[] r = p.CallFunction(Client, "OpenDownloadFile", "5");
        Assert.Equal(new[] { "1572864", "gross.pdf" }, r.Skip(1));
        // Parts are read one after another: the first is 1048576 bytes (1 MiB) and the second
        // holds the remaining 524288.
        Assert.Equal(1048576, ((byte[])p.Call(Client, "ReadDownloadFilePart", r[0])[0]).Length);
        Assert.Equal(524288, ((byte[])p.Call(Client, "ReadDownloadFilePart", r[0])[0]).Length);
        // The first close returns an empty array, and a second close of the same id returns null.
        Assert.Empty(p.CallFunction(Client, "CloseDownloadFile", r[0]));
        Assert.Null(p.CallFunction(Client, "CloseDownloadFile", r[0]));
      }
    }

    [Fact]
    public void DictationsOfStaff()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // NewDictation returns the new number at index 0. The row is then read back to check its
        // type, its status and the user in the history.
        string strNr = p.CallFunction(Staff, "NewDictation", "1", "AB", "/d/1.wav", "1", "", "", "anna")[0];
        Assert.Equal("Normal|bereit zur Bearbeitung", db.Scalar("select TYP || '|' || STATUS from DIKTATE where NR=:1", strNr));
        Assert.Equal("anna", db.Scalar("select BENUTZER from DIKTATHISTORIE where DIKTAT=:1 and STATUS='bereit zur Bearbeitung'", strNr));

        // Only staff may create dictations. For staff without a DIKTATORDNER the reply is null
        // plus a message; once the folder is set, the file is created there.
        Assert.Contains("Nur Mitarbeiter", Assert.Throws<AdvoNetException>(() => p.CallFunction(Client, "CreateDictation", "a.wav", "1")).Message);
        Assert.Equal(new[] { null, "Der Diktatordner konnte nicht gefunden werden." }, p.CallFunction(Staff, "CreateDictation", "a.wav", "1"));
        db.Exec("update MITARBEITER set DIKTATORDNER=:1", Path.Combine(db.Dir, "diktate"));
        Assert.Equal("a.wav", p.CallFunction(Staff, "CreateDictation", "a.wav", "1")[1]);
        Assert.True(File.Exists(Path.Combine(db.Dir, "diktate", "a.wav")));
      }
    }

    [Fact]
    public void PluginSqlWithParametersAndIdentity()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        ParamSql Int(int n, bool bAutoInc = false) { return new ParamSql(DbType.Int32, n, bAutoInc); }
        ParamSql Str(string s) { return new ParamSql(DbType.String, s); }

        // SqlAdd takes the insert, a query for the new id and a follow-up statement. On the empty
        // FRISTEN table, coalesce(max(FRNR), 100) + 1 gives 101. That value takes the place of the
        // 0 in the auto-increment parameter, both in the insert and in the SYSTEMVAR statement,
        // and the result is {1, 101}.
        object[] r = p.Call(Staff, "SqlAdd", "insert into FRISTEN (FRNR, TEXT) values (:1, :2)", "select coalesce(max(FRNR), 100) + 1 from FRISTEN",
          "insert into SYSTEMVAR values ('Fristen', 1, :1)", Int(0, true), Str("Neu"));
        Assert.Equal(new object[] { 1, 101 }, r);
        Assert.Equal("101", db.Scalar("select WERT from SYSTEMVAR where BEREICH='Fristen'"));
        Assert.Equal(1, p.Call(Staff, "SqlEdit", "update FRISTEN set TEXT=:1 where FRNR=:2", Str("Alt"), Int(101))[0]);
        object[] rows = p.Call(Staff, "SqlBrowse", "select FRNR, TEXT from FRISTEN where FRNR=:1", Int(101));
        // SqlBrowse returns each row as an object array, and the integer column comes back as a
        // long.
        Assert.Equal(new object[] { 101L, "Alt" }, (object[])rows.Single());
        DataTable t = (DataTable)p.Call(Staff, "SqlTable", "select TEXT from FRISTEN")[0];
        Assert.Equal("Alt", t.Rows[0]["TEXT"]);
        Assert.Equal(1, p.Call(Staff, "SqlDelete", "delete from FRISTEN where FRNR=:1", Int(101))[0]);
        // Running SQL as a client is refused with a staff-only message.
        Assert.Contains("Nur Mitarbeiter", Assert.Throws<AdvoNetException>(() => p.Call(Client, "SqlBrowse", "select PASSWORT from MITARBEITER")).Message);
      }
    }

    [Fact]
    public void PluginFromThePluginsFolder()
    {
      using (Db db = new Db())
      {
        RalmevoProvider p = db.Provider();
        // Test_Echo and Test_Upper come from the sample plugin. The part before the underscore
        // selects the plugin, so an unknown function under a known prefix and an unknown prefix
        // give different messages.
        Assert.Equal(new object[] { "anna", 1, 1, "x" }, p.Call(Staff, "Test_Echo", "x"));
        Assert.Equal(new[] { "AB" }, p.CallFunction(Staff, "Test_Upper", "ab"));
        Assert.Contains("nicht erlaubt", Assert.Throws<AdvoNetException>(() => p.CallFunction(Client, "Test_Upper", "ab")).Message);
        Assert.Contains("Die Funktion Test_Nix wurde nicht gefunden", Assert.Throws<AdvoNetException>(() => p.Call(Staff, "Test_Nix")).Message);
        Assert.Contains("Das Plugin für die Funktion \"Nix_A\" wurde nicht gefunden.", Assert.Throws<AdvoNetException>(() => p.Call(Staff, "Nix_A")).Message);
      }
    }

    [Fact]
    public void PluginsAfterADllWhoseTypesDoNotLoad()
    {
      using (Svc svc = new Svc())
      {
        // Kaputt.dll first in the folder: its base class lies in a DLL the program doesn't have
        string strPlugins = Path.Combine(svc.ProgDir, "Plugins"), strBasis = Path.Combine(svc.Db.Dir, "Basis.dll");
        Directory.CreateDirectory(strPlugins);
        Compile(strBasis, "public class Basis { }");
        Compile(Path.Combine(strPlugins, "Kaputt.dll"), "[Velvitra.OnlineAkte.Plugin.ProviderPlugin(\"Kaputt\")] public class Kaputt : Basis { }",
          strBasis, Path.Combine(svc.ProgDir, "Velvitra.OnlineAkte.dll"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "SamplePlugin.dll"), Path.Combine(strPlugins, "SamplePlugin.dll"));
        Assert.True(svc.WaitPortal("freigegeben: Kanzlei/kanzlei"));
        svc.Portal("login Mitarbeiter anna pw");
        // The sample plugin's function is expected to answer even though Kaputt.dll sits in the
        // same folder.
        svc.Portal("Kanzlei/kanzlei CallFunctionStr Test_Upper ab");
        Assert.True(svc.WaitPortal("AB"));
      }
    }

    /// <summary>
    /// Compiles strCode into a DLL at strDll with the given references, and fails the test on any
    /// compiler error.
    /// </summary>
    static void Compile(string strDll, string strCode, params string[] arRefs)
    {
      Assert.Empty(new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters(arRefs, strDll), strCode).Errors);
    }
  }
}
