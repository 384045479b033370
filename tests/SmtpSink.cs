/*
 * Lets tests receive the program's mails. The listener takes one connection at a time on a
 * background thread, answers each SMTP command with a fixed reply, and queues each message as its
 * RCPT lines followed by its decoded data. Next takes messages from the queue in order. Dispose
 * stops the listener, which ends the thread and makes the port refuse connections.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests
{
  /// <summary>
  /// A tiny SMTP server on loopback that keeps each message: its RCPT lines, then its data.
  /// </summary>
  public class SmtpSink : IDisposable
  {
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which is read back into Port after Start.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly ConcurrentQueue<string> _mails = new ConcurrentQueue<string>();
    public readonly int Port;

    public SmtpSink()
    {
      _listener.Start();
      Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
      new Thread(Run) { IsBackground = true }.Start();
    }

    private void Run()
    {
      try
      {
        // Stopping the listener makes AcceptTcpClient throw, and the catches below turn that into
        // the end of the thread.
        while (true)
          using (TcpClient c = _listener.AcceptTcpClient())
            Serve(new StreamReader(c.GetStream()), new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" });
      }
      catch (SocketException) { }
      catch (ObjectDisposedException) { }
    }

    private void Serve(StreamReader r, StreamWriter w)
    {
      StringBuilder sb = new StringBuilder();
      w.WriteLine("220 sink");
      for (string strLine = r.ReadLine(); strLine != null && !strLine.StartsWith("QUIT"); strLine = r.ReadLine())
      {
        if (strLine.StartsWith("DATA"))
        {
          w.WriteLine("354 data");
          // The lines up to the lone "." are the message; the RCPT lines gathered before it stay
          // in front.
          for (strLine = r.ReadLine(); strLine != "."; strLine = r.ReadLine())
            sb.AppendLine(strLine);
          _mails.Enqueue(Decode(sb.ToString()));
          sb.Clear();
        }
        else if (strLine.StartsWith("RCPT"))
          sb.AppendLine(strLine);
        // Every other command, and the end of the data, gets 250.
        w.WriteLine("250 ok");
      }
      w.WriteLine("221 bye");
    }

    /// <summary>
    /// Encoded words of the headers and a base64 body as text.
    /// </summary>
    private static string Decode(string strMail)
    {
      // B words are base64. In Q words, _ is a space and each run of =XX bytes is decoded
      // together, so =C3=BC gives one ü.
      strMail = Regex.Replace(strMail, @"=\?utf-8\?([BQ])\?(.*?)\?=", m => m.Groups[1].Value == "B" ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value))
        : Regex.Replace(m.Groups[2].Value.Replace('_', ' '), "(=[0-9A-F]{2})+", q => Encoding.UTF8.GetString(q.Value.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray())));
      // The first empty line ends the headers. Only if they name base64 is the rest decoded, after
      // its line breaks are removed.
      int n = strMail.IndexOf("\n\n");
      if (n < 0 || !strMail.Substring(0, n).Contains("Content-Transfer-Encoding: base64"))
        return strMail;
      return strMail.Substring(0, n + 2) + Encoding.UTF8.GetString(Convert.FromBase64String(strMail.Substring(n + 2).Replace("\n", "")));
    }

    /// <summary>
    /// The next message, or null when none comes within nSeconds.
    /// </summary>
    public string Next(int nSeconds = 10)
    {
      string str = null;
      // str is set by the first TryDequeue that succeeds, and stays null if none does in time.
      Svc.Wait(() => _mails.TryDequeue(out str), nSeconds);
      return str;
    }

    public void Dispose()
    {
      _listener.Stop();
    }
  }
}
