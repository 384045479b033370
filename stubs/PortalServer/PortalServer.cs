/*
 * Stand-in for the OnlineAkte portal server ("LorroRen server"), which commands the providers.
 * It listens on the given port of 127.0.0.1 for the publish contract (IOnlineAkteServer at
 * tcp://127.0.0.1:<port>/OnlineAkteServer), checks the Kanzlei passwords given on its command line,
 * and reads lines on stdin that call a published provider's IRalmevoProvider members:
 *
 *   mono PortalServer.exe <port> <Kanzlei>=<password> ...
 *   list                                  the published providers
 *   login <LoginType> <user> [password]   the login of the following calls
 *   <Kanzlei>/<db> <Member> [args]        e.g. Kanzlei/kanzlei GetAkten "*" 0 10; "..." for text with spaces
 *   <Kanzlei>/<db> CallFunction <name> [args]     object form; typed args: i:5 h:5 (short) m:1.5
 *                                                 d:2026-03-01T10:00 b:true s:text x:text (its UTF-8 bytes)
 *                                                 n (null), else text
 *   <Kanzlei>/<db> CallFunctionStr <name> [args]  string form
 *   quit
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Text.RegularExpressions;
using AdvoNetCommon;
using Velvitra.OnlineAkte.ClientServer;

namespace PortalServer
{
    public class Portal : MarshalByRefObject, IOnlineAkteServer
    {
        public static readonly Dictionary<string, string> Passwords = new Dictionary<string, string>();
        public static readonly ConcurrentDictionary<string, IRalmevoProvider> Providers = new ConcurrentDictionary<string, IRalmevoProvider>();

        public override object InitializeLifetimeService() { return null; }

        private static void Check(string strKanzlei, string strPassword)
        {
            string str;
            if (!Passwords.TryGetValue(strKanzlei, out str) || str != strPassword)
                throw new AdvoNetException("Falsches Kennwort der Kanzlei " + strKanzlei, CsUtils.ErrLogin);
        }

        public void Publish(string strKanzlei, string strPassword, string strDatabase, IRalmevoProvider provider)
        {
            Check(strKanzlei, strPassword);
            Providers[strKanzlei + "/" + strDatabase] = provider;
            Console.WriteLine("freigegeben: {0}/{1}", strKanzlei, strDatabase);
        }

        public void Unpublish(string strKanzlei, string strPassword, string strDatabase)
        {
            Check(strKanzlei, strPassword);
            IRalmevoProvider provider;
            Providers.TryRemove(strKanzlei + "/" + strDatabase, out provider);
            Console.WriteLine("aufgehoben: {0}/{1}", strKanzlei, strDatabase);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (string str in args.Skip(1))
                Portal.Passwords[str.Substring(0, str.IndexOf('='))] = str.Substring(str.IndexOf('=') + 1);
            ChannelServices.RegisterChannel(new TcpChannel(new Hashtable { { "port", int.Parse(args[0]) }, { "bindTo", "127.0.0.1" }, { "machineName", "127.0.0.1" } },
                new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full }), false);
            RemotingServices.Marshal(new Portal(), "OnlineAkteServer");
            Console.WriteLine("Portal wartet auf Port " + args[0]);

            LoginDataProv login = null;
            string strLine;
            while ((strLine = Console.ReadLine()) != null && strLine != "quit")
            {
                string[] tok = Regex.Matches(strLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                try
                {
                    if (tok.Length == 0)
                        continue;
                    if (tok[0] == "list")
                        Print(Portal.Providers.Keys);
                    else if (tok[0] == "login")
                        login = new LoginDataProv { LoginType = (LoginDataProv.eLoginType)Enum.Parse(typeof(LoginDataProv.eLoginType), tok[1]), User = tok[2], Password = tok.Length > 3 ? tok[3] : string.Empty };
                    else
                        Call(Portal.Providers[tok[0]], login, tok[1], tok.Skip(2).ToArray());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Fehler: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                }
            }
        }

        private static void Call(IRalmevoProvider provider, LoginDataProv login, string strMember, string[] args)
        {
            if (strMember == "CallFunction")
            {
                Print(provider.CallFunction(login, args[0], args.Skip(1).Select(Typed).ToArray()));
                return;
            }
            if (strMember == "CallFunctionStr")
            {
                Print(provider.CallFunction(login, args[0], args.Skip(1).ToArray()));
                return;
            }
            MethodInfo mi = typeof(IRalmevoProvider).GetMethods().First(m => (m.Name == strMember || m.Name == "get_" + strMember)
                && m.GetParameters().Count(p => p.ParameterType != typeof(LoginDataProv) && !p.IsOut) == args.Length);
            ParameterInfo[] pis = mi.GetParameters();
            object[] values = new object[pis.Length];
            int n = 0;
            for (int i = 0; i < pis.Length; i++)
            {
                if (pis[i].ParameterType == typeof(LoginDataProv))
                    values[i] = login;
                else if (!pis[i].IsOut)
                    values[i] = Convert(args[n++], pis[i].ParameterType);
            }
            Print(mi.Invoke(provider, values));
            for (int i = 0; i < pis.Length; i++)
                if (pis[i].IsOut)
                    Console.WriteLine("{0} = {1}", pis[i].Name, values[i]);
        }

        private static object Convert(string str, Type t)
        {
            if (t == typeof(byte[]))
                return Encoding.UTF8.GetBytes(str);
            if (t.IsEnum)
                return Enum.Parse(t, str);
            return System.Convert.ChangeType(str, t, CultureInfo.InvariantCulture);
        }

        private static object Typed(string str)
        {
            if (str == "n")
                return null;
            string v = str.Length > 1 && str[1] == ':' ? str.Substring(2) : str;
            switch (str.Length > 1 && str[1] == ':' ? str[0] : 's')
            {
                case 'i': return Convert(v, typeof(int));
                case 'h': return Convert(v, typeof(short));
                case 'm': return Convert(v, typeof(decimal));
                case 'd': return Convert(v, typeof(DateTime));
                case 'b': return Convert(v, typeof(bool));
                case 'x': return Convert(v, typeof(byte[]));
                default: return v;
            }
        }

        private static void Print(object o)
        {
            DataTable t = o as DataTable;
            if (t != null)
            {
                Console.WriteLine(string.Join("\t", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow r in t.Rows)
                    Console.WriteLine(string.Join("\t", r.ItemArray));
            }
            else if (o is byte[])
                Console.WriteLine("{0} Bytes: {1}", ((byte[])o).Length, Encoding.UTF8.GetString((byte[])o));
            else if (o is IEnumerable && !(o is string))
                foreach (object x in (IEnumerable)o)
                    Print(x);
            else
                Console.WriteLine(o ?? "(null)");
        }
    }
}
