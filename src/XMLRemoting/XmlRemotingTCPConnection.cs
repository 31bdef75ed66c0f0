/*
 * Holds one TCP link to a named remote host, either dialed out by Connect or handed over by the
 * listening server after its handshake. Outgoing packages are only queued here; the host's
 * exchange thread pulls them with GetNextPackageToSending and writes them to the socket. That same
 * thread reads incoming packages through the shared Buffer and routes REP replies back into
 * RepEvent. SendEvent for an ASK package then polls the reply buffer by Id, so a caller blocks
 * while a different thread delivers the answer.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

namespace GalroTor.XMLRemoting
{
    class XmlRemotingTCPConnection
    {
        /// <summary>
        /// Socket in use, or null when disconnected; the server assigns it directly for accepted
        /// links.
        /// </summary>
        public Socket Client;
        /// <summary>
        /// Bytes received past the last zero terminator, kept between ReadPackage calls so that a
        /// partly read package, or a second one, is not lost.
        /// </summary>
        public byte[] Buffer = null;

        private string hostNameRemote;
        private XmlRemotingHost Host;
        private string serverHost;
        private int serverPort;
        private Queue<XElement> packagesQueue = new Queue<XElement>();
        /// <summary>
        /// Replies stored by RepEvent, keyed by their Id, until SendEvent collects them; it is
        /// locked on itself because the writer and the reader run on different threads.
        /// </summary>
        private SortedList<int, XElement> answerBuffer = new SortedList<int, XElement>();
        /// <summary>
        /// Starts signaled and is set again in Connect's finally block, so it works as a lock that
        /// lets only one Connect run at a time.
        /// </summary>
        public AutoResetEvent lockConnect = new AutoResetEvent(true);

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="host">the host for events listening and sending</param>
        /// <param name="remote_host_name">the remote host name of the connection</param>
        /// <param name="server_host">IP address of current host</param>
        /// <param name="server_port">the listening port number</param>
        public XmlRemotingTCPConnection(XmlRemotingHost host, string remote_host_name, string server_host, int server_port)
        {
            Host = host;
            if (host == null)
            {
                throw new Exception("In constructor XmlRemotingTCPClient the 'host' parameter set is null");
            }
            hostNameRemote = remote_host_name;
            serverHost = server_host;
            serverPort = server_port;
        }

        /// <summary>
        /// to connect to the server
        /// </summary>
        /// <returns>true - connected ok false - failed</returns>
        public bool Connect()
        {
            lockConnect.WaitOne();
            try
            {
                // Connections built by the server with a null host and port 0 cannot redial, so
                // for them Connect only reports failure.
                if ((serverHost == null) || (serverPort == 0)) { return false; } // not client
                if (IsConnected) { return true; }
                bool connectstatus = false;
                TcpClient tcpClient = null;
                try
                {
                    tcpClient = new TcpClient(serverHost, serverPort);
                    tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    connectstatus = tcpClient.Connected;
                }
                catch
                {
                    connectstatus = false;
                }
                if (!connectstatus)
                {
                    Disconnect();
                    return false;
                }
                Client = tcpClient.Client;

                // Handshake: send this host's name, wait up to 5 seconds for the peer's HOST
                // package (Poll counts microseconds), and read the remote name from it; any
                // deviation drops the socket.
                byte[] hostpackage = XmlRemotingHost.GetHOSTPackage(Host.HostName);
                try
                {
                    if (Client.Send(hostpackage) == 0)
                    {
                        Disconnect();
                        return false;
                    }
                    Client.Poll(5000000, SelectMode.SelectRead);
                    XElement xmlpkt = XmlRemotingHost.ReadPackage(Client, ref Buffer);
                    if (xmlpkt == null)
                    {
                        Disconnect();
                        return false;
                    }
                    XElement xml_type = xmlpkt.Elements("Type").FirstOrDefault();
                    XElement xml_host_name = xmlpkt.Elements("HOST").FirstOrDefault();
                    if ((xml_type == null) || (xml_type.Value != "HOST") || (xml_host_name == null))
                    {
                        Disconnect();
                        return false;
                    }
                    // The name the peer reports replaces the one given to the constructor.
                    hostNameRemote = xml_host_name.Value;
                }
                catch
                {
                    Disconnect();
                    return false;
                }
            }
            finally
            {
                lockConnect.Set();
            }
            return true;
        }

        /// <summary>
        /// to disconnect
        /// </summary>
        public void Disconnect()
        {
            if (Client != null) { Client.Close(); }
            Client = null;
        }

        /// <summary>
        /// to buffer the events responses
        /// </summary>
        /// <param name="package">response package</param>
        internal void RepEvent(XElement package)
        {
            if (package == null) { return; }
            XElement xmlid = package.Element("Id");
            if (xmlid == null) { return; }
            int id = 0;
            if (!Int32.TryParse(xmlid.Value, out id)) { return; }
            lock (answerBuffer)
            {
                // A second reply with the same Id overwrites the first instead of making Add
                // throw.
                if (answerBuffer.ContainsKey(id))
                {
                    answerBuffer[id] = package;
                    return;
                }
                answerBuffer.Add(id, package);
            }
        }

        /// <summary>
        /// to send event package
        /// </summary>
        /// <param name="package">event package</param>
        /// <param name="result">event result - only for commands</param>
        /// <returns>true - the event was sended</returns>
        public bool SendEvent(XElement package, out XElement result)
        {
            result = null;
            if (package == null) { return false; }
            if (!IsConnected && !Connect()) { return false; }

            // The package is only queued here and reaches the socket when the host's exchange
            // thread next visits this connection, so it stays queued even if a false return
            // follows below.
            lock (packagesQueue)
            {
                packagesQueue.Enqueue(package);
            }
            XElement xmltype = package.Element("Type");
            if (xmltype.Value == "ASK")
            {
                XElement xmlid = package.Element("Id");
                if (xmlid == null) { return false; }
                int id = 0;
                if (!Int32.TryParse(xmlid.Value, out id)) { return false; }
                // Waits at most 30 rounds of 100 ms, about 3 seconds. On timeout the method still
                // returns true with result left null, so callers must check result rather than the
                // return value.
                int timeout = 30;
                //wait result 
                while ((Client != null) && Client.Connected)
                {
                    Thread.Sleep(100);
                    timeout--;
                    if (timeout == 0) { return true; }
                    // Quick check without the lock; the lookup and removal themselves happen under
                    // the lock.
                    if (answerBuffer.Count == 0) { continue; }
                    lock (answerBuffer)
                    {
                        if (answerBuffer.ContainsKey(id))
                        {
                            result = answerBuffer[id];
                            answerBuffer.Remove(id);
                            break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// to get the next package to sending
        /// </summary>
        /// <returns>the xml package</returns>
        internal XElement GetNextPackageToSending()
        {
            // Count is read without the lock as a quick exit; the dequeue itself is locked against
            // SendEvent enqueueing from other threads.
            if (packagesQueue.Count == 0) { return null; }
            XElement nextpackage = null;
            lock (packagesQueue)
            {
                nextpackage = packagesQueue.Dequeue();
            }
            return nextpackage;
        }

        /// <summary>
        /// remote host name of the connection
        /// </summary>
        public string HostNameRemote
        {
            get
            {
                return hostNameRemote;
            }
        }

        /// <summary>
        /// is the connection active?
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (Client == null) { return false; }
                // Socket.Connected reflects the state at the last I/O operation, so a dropped peer
                // can still read as connected until a send or receive fails.
                return Client.Connected;
            }
        }
    }
}
