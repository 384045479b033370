/*
 * Stand-in for Velvitra.Ext.Utils and Velvitra.Ext.Net of the maker's library (not served):
 * the service status the program reports (kept here instead of the Windows service control
 * manager), the remoting set-up, and a TCP listener that takes one message a line, command and
 * parameters separated by TAB, and answers likewise (TAB, line breaks and \ in values escaped with \).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Belikov.GenuineChannels.DotNetRemotingLayer;

namespace Velvitra.Ext.Utils
{
    public enum State
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4
    }

    public struct ServiceStatus
    {
        public State CurrentState;
    }

    public static class ServiceHelper
    {
        /// <summary>
        /// The status last reported.
        /// </summary>
        public static ServiceStatus Status;

        /// <summary>
        /// The handle is ignored and nothing reaches the Windows service control manager, unlike
        /// the Win32 SetServiceStatus call of the same name; the status is only stored in Status,
        /// and true is returned in every case.
        /// </summary>
        public static bool SetServiceStatus(IntPtr hServiceStatus, ServiceStatus status)
        {
            Status = status;
            return true;
        }
    }

    public static class Statics
    {
        /// <summary>
        /// Registers the channel (a free port on 127.0.0.1) and subscribes the handler to its events.
        /// The application name and the two keys of the real library are not used.
        /// </summary>
        public static void InitRemoting(string strChannelName, string strApplication, string strKey1, string strKey2, GenuineChannelsGlobalEventHandler handler)
        {
            ChannelServices.RegisterChannel(new GenuineTcpChannel(strChannelName, 0), false);
            GenuineGlobalEventProvider.GenuineChannelsGlobalEvent += handler;
        }
    }
}

namespace Velvitra.Ext.Net
{
    public class Message
    {
        public Message(string strCmd, params string[] arParameters)
        {
            Cmd = strCmd;
            Parameters = new List<string>(arParameters);
        }

        public string Cmd { get; private set; }
        public List<string> Parameters { get; private set; }

        public void AddParameter(string str)
        {
            Parameters.Add(str);
        }

        public static Message MsgSuccess { get { return new Message("ok"); } }

        public static Message CreateErrorMsg(string strError)
        {
            return new Message("error", strError);
        }

        private static string Escape(string str)
        {
            return (str ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string str)
        {
            return Regex.Replace(str, @"\\(.)", m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        public override string ToString()
        {
            return string.Join("\t", new[] { Cmd }.Concat(Parameters).Select(Escape));
        }

        public static Message Parse(string strLine)
        {
            string[] ar = strLine.Split('\t').Select(Unescape).ToArray();
            return new Message(ar[0], ar.Skip(1).ToArray());
        }
    }

    public class MessageEventArgs : EventArgs
    {
        private readonly TextWriter _writer;

        public MessageEventArgs(Message received, TextWriter writer)
        {
            Received = received;
            _writer = writer;
        }

        public Message Received { get; private set; }

        public void SendAnswer(Message msg)
        {
            _writer.WriteLine(msg.ToString());
        }
    }

    /// <summary>
    /// Listens on Port of this machine's loopback address; each connection may send several messages.
    /// </summary>
    public class TcpMessagingServer : Component, ISupportInitialize
    {
        private TcpListener _listener;

        public TcpMessagingServer(IContainer container)
        {
            container.Add(this);
        }

        public int Port { get; set; }

        public event EventHandler<MessageEventArgs> NewMessage;

        public void BeginInit() { }
        public void EndInit() { }

        public void StartListen()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            _listener = listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void StopListen()
        {
            if (_listener != null)
                _listener.Stop();
            _listener = null;
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
            using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true })
            {
                string strLine;
                while ((strLine = r.ReadLine()) != null)
                {
                    EventHandler<MessageEventArgs> h = NewMessage;
                    if (h != null)
                        h(this, new MessageEventArgs(Message.Parse(strLine), w));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            StopListen();
            base.Dispose(disposing);
        }
    }
}
