/*
 * Stand-in for the remoting channel library Belikov.GenuineChannels (not served), with only the
 * types the program uses: a channel on System.Runtime.Remoting's TcpChannel, bound to and
 * advertising 127.0.0.1, that raises the global event GeneralConnectionEstablished when a call to
 * a server first succeeds and GeneralConnectionClosed, with the exception, when a call to it fails
 * or when a connection of its own to an established server ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Belikov.GenuineChannels.DotNetRemotingLayer;

namespace Belikov.GenuineChannels.DotNetRemotingLayer
{
    public enum GenuineEventType
    {
        GeneralNewSessionDetected,
        GeneralConnectionEstablished,
        GeneralConnectionClosed,
        GeneralConnectionReestablishing,
        GeneralServerRestartDetected,
        GTcpConnectionAccepted
    }

    public class HostInformation
    {
        public string Url { get; set; }
    }

    public class GenuineEventArgs : EventArgs
    {
        public GenuineEventType EventType { get; set; }
        public HostInformation HostInformation { get; set; }
        public Exception SourceException { get; set; }
        public object AdditionalInfo { get; set; }
    }

    public delegate void GenuineChannelsGlobalEventHandler(object sender, GenuineEventArgs e);

    public static class GenuineGlobalEventProvider
    {
        public static event GenuineChannelsGlobalEventHandler GenuineChannelsGlobalEvent;

        internal static void Fire(GenuineEventType t, string strUrl, Exception ex)
        {
            GenuineChannelsGlobalEventHandler h = GenuineChannelsGlobalEvent;
            if (h != null)
                h(null, new GenuineEventArgs { EventType = t, HostInformation = new HostInformation { Url = strUrl }, SourceException = ex });
        }
    }

    /// <summary>
    /// Ein TCP-Kanal auf 127.0.0.1 (Port 0: frei gewählt), der Verbindungsereignisse meldet.
    /// </summary>
    public class GenuineTcpChannel : TcpChannel
    {
        public GenuineTcpChannel(string strName, int nPort)
            : base(new Hashtable { { "name", strName }, { "port", nPort }, { "bindTo", "127.0.0.1" }, { "machineName", "127.0.0.1" } },
                  new BinaryClientFormatterSinkProvider { Next = new EventSinkProvider() },
                  new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full })
        {
        }
    }

    internal class EventSinkProvider : IClientChannelSinkProvider
    {
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            return new EventSink(Next.CreateSink(channel, url, remoteChannelData), url);
        }
    }

    /// <summary>
    /// Meldet den ersten gelungenen Aufruf eines Servers und jeden fehlgeschlagenen.
    /// </summary>
    internal class EventSink : BaseChannelObjectWithProperties, IClientChannelSink
    {
        private static readonly HashSet<string> _established = new HashSet<string>();
        private readonly IClientChannelSink _next;
        private readonly string _strUrl;

        public EventSink(IClientChannelSink next, string strUrl)
        {
            _next = next;
            _strUrl = strUrl;
        }

        public IClientChannelSink NextChannelSink { get { return _next; } }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            try
            {
                _next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
            }
            catch (Exception ex)
            {
                Closed(ex, true);
                throw;
            }
            bool bNew;
            lock (_established)
                bNew = _established.Add(_strUrl);
            if (bNew)
            {
                GenuineGlobalEventProvider.Fire(GenuineEventType.GeneralConnectionEstablished, _strUrl, null);
                new Thread(Watch) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Vergisst den Server und meldet die Verbindung als beendet; mit bAlways auch, wenn sie nicht bestand.
        /// </summary>
        private void Closed(Exception ex, bool bAlways)
        {
            bool bWas;
            lock (_established)
                bWas = _established.Remove(_strUrl);
            if (bWas || bAlways)
                GenuineGlobalEventProvider.Fire(GenuineEventType.GeneralConnectionClosed, _strUrl, ex);
        }

        /// <summary>
        /// Hält eine eigene Verbindung zum Server offen, bis er sie beendet (etwa weil er beendet wurde).
        /// </summary>
        private void Watch()
        {
            Exception ex = new IOException("Die Verbindung wurde vom Server beendet.");
            try
            {
                Uri uri = new Uri(_strUrl);
                using (TcpClient c = new TcpClient(uri.Host, uri.Port))
                    c.GetStream().Read(new byte[1], 0, 1);
            }
            catch (Exception e)
            {
                ex = e;
            }
            Closed(ex, false);
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            _next.AsyncProcessRequest(sinkStack, msg, headers, stream);
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            sinkStack.AsyncProcessResponse(headers, stream);
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return _next.GetRequestStream(msg, headers);
        }
    }
}

namespace Belikov.GenuineChannels.Connection
{
    public class ConnectionAcceptedCancellableEventParameter
    {
        public IPEndPoint IPEndPoint { get; set; }
    }
}

namespace Belikov.GenuineChannels.GenuineExceptions
{
    [Serializable]
    public class ServerHasBeenRestarted : Exception
    {
    }
}
