using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;


namespace GalroTor.XMLRemoting
{
    /// <summary>
    /// Holds the links to remote hosts, keyed by remote host name. One background thread visits
    /// each link in turn, reading at most one package from it and writing at most one queued
    /// package to it per pass. On the wire each package is XML text in UTF-8, ended by a single
    /// zero byte.
    /// </summary>
    public class XmlRemotingHost
    {
        public delegate void RepPackageHandler(ref XElement package);
        public event RepPackageHandler RepPackage;
        /// <summary>
        /// A handler that sets remove to true keeps the package out of ReceivedPackagesQueue.
        /// </summary>
        public delegate void HostEventHandler(XElement xmlevent, out bool remove);
        public event HostEventHandler EventReceived;

        /// <summary>
        /// Shared by the data exchange thread, the server accept thread and callers, so it is
        /// locked on itself whenever it is read or changed.
        /// </summary>
        internal SortedList<string, XmlRemotingTCPConnection> Connections = new SortedList<string, XmlRemotingTCPConnection>();
        /// <summary>
        /// Lock on the queue itself when using it; the exchange thread holds that lock while
        /// EventReceived handlers run.
        /// </summary>
        public Queue<XElement> ReceivedPackagesQueue = new Queue<XElement>();

        private string hostName = null;
        private XmlRemotingTCPServer server = null;
        private bool connected = false;
        private Thread threadDataExchange = null;
        private ManualResetEvent shutdownDataExchangeEvent = null;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="host_name">host name for this host</param>
        public XmlRemotingHost(string host_name)
        {
            HostName = host_name;
        }

        /// <summary>
        /// event received processing
        /// </summary>
        /// <param name="receivePackage">received xml package </param>
        /// <param name="sender">XmlRemotingTCPConnection where the package has been read</param>
        /// <param name="remove">if true then package won't be kept in received packages queue</param>
        private void OnEventReceived(XElement receivePackage, XmlRemotingTCPConnection sender, out bool remove)
        {
            remove = false;
            XElement xmltype = receivePackage.Element("Type");
            XElement xmlsrc = receivePackage.Element("Src");
            // A package without Type or Src gets no reply and no event, but is still queued
            // because remove stays false.
            if ((xmltype == null) || (xmlsrc == null)) { return; }
            // An ASK gets a REP with the same Id, addressed to Src. The reply goes over the link
            // keyed "LINKSERVER_HOST", whatever Src says.
            if (xmltype.Value == "ASK")
            {
                XElement xmlid = receivePackage.Element("Id");
                if (xmlid == null) { return; }
                int id = 0;
                // A missing or non-numeric Id returns before EventReceived, so that ASK is queued
                // but never reported.
                if (!Int32.TryParse(xmlid.Value, out id)) { return; }
                XElement cmdresult = GetREP(id, xmlsrc.Value);
                if (RepPackage != null)
                {
                    // Handlers may replace cmdresult through ref; whatever they leave there is
                    // what gets sent.
                    RepPackage(ref cmdresult);
                }
                XElement responce;
                SendEventToHost("LINKSERVER_HOST", cmdresult, out responce);
            }
            if (xmltype.Value == "REP")
            {
                // Files the reply under its Id on the link it came in on, where a waiting
                // SendEvent picks it up.
                sender.RepEvent(receivePackage);
            }
            // Raised for ASK and REP packages as well, on the exchange thread.
            if (EventReceived != null)
            {
                EventReceived(receivePackage, out remove);
            }
        }

        /// <summary>
        /// to compose the result package for a special command
        /// </summary>
        /// <param name="id">command ID</param>
        /// <param name="dst">destination host name</param>
        /// <returns>the XElement with composed XML package</returns>
        public XElement GetREP(int id, string dst)
        {
            XElement root = new XElement("root",
                                            new XElement("Type",
                                                            "REP"
                                                        ),
                                            new XElement("Id",
                                                            new XAttribute("dt", "i4"),
                                                            id
                                                        ),
                                            new XElement("Cmd",
                                                            "ANSWER"
                                                        ),
                                            new XElement("Dst",
                                                            dst
                                                        ),
                                            new XElement("Src",
                                                            hostName
                                                        )
                                        );
            return root;
        }

        /// <summary>
        /// to compose the package for connection installation
        /// </summary>
        /// <param name="host_name">host name for this host</param>
        /// <returns>the XElement with composed XML package</returns>
        public static byte[] GetHOSTPackage(string host_name)
        {
            XElement root = new XElement("root",
                                            new XElement("Type",
                                                            "HOST"
                                                        ),
                                            new XElement("HOST",
                                                            host_name
                                                        )
                                        );
            // The trailing char 0 becomes one zero byte, the frame end that ReadPackage looks for.
            // UTF-8 gives no other character a zero byte.
            string packet = root.ToString() + (char)0;
            return Encoding.UTF8.GetBytes(packet);
        }

        /// <summary>
        /// to write package to the socket
        /// </summary>
        /// <param name="package">xml package</param>
        /// <param name="client">the connection socket</param>
        /// <returns>true - success false - the connection socket isn't valid</returns>
        public static bool WritePackage(XElement package, Socket client)
        {
            // The socket must become writable within 5 ms (5000 µs); otherwise nothing is sent.
            if ((client == null) || !client.Connected || !client.Poll(5000, SelectMode.SelectWrite)) { return false; }
            byte[] buf = Encoding.UTF8.GetBytes(package.ToString() + (char)0);
            try
            {
                client.Send(buf);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// to read package from the connection
        /// </summary>
        /// <param name="client">the TCP connection with ready to read data</param>
        /// <returns>XML package</returns>
        internal static XElement ReadPackage(XmlRemotingTCPConnection client)
        {
            if ((client == null) || !client.IsConnected) { return null; }
            // The link's own Buffer is passed by ref so bytes read past one package stay there for
            // the next call.
            return ReadPackage(client.Client, ref client.Buffer);
        }
        /// <summary>
        /// to read package from the connection
        /// </summary>
        /// <param name="client">the connection socket</param>
        /// <param name="buffer">the buffer for reading data</param>
        /// <returns>XML package</returns>
        public static XElement ReadPackage(Socket client, ref byte[] buffer)
        {
            // buffer holds bytes received but not yet consumed. On success the package and its
            // zero byte are cut from the front. Returns null if no full package arrives within the
            // polls, on a socket error, or on XML that does not parse.
            if (!client.Connected) { return null; }
            int terminator = 0;
            if ((buffer != null) && (buffer.Length > 0))
            {
                // terminator is the index just past the zero byte, so 0 means no whole package is
                // buffered yet. Example: 10 buffered bytes with zero at index 6 give terminator 7
                // and a package in bytes 0 to 5.
                terminator = Array.IndexOf(buffer, (byte)0) + 1;
            }
            else
            {
                // With nothing buffered, data must arrive within 5 ms or the call returns null.
                if (!client.Poll(5000, SelectMode.SelectRead)) { return null; }
            }
            bool isterminated = terminator > 0;
            try
            {
                // Each turn waits up to 5 ms. When nothing arrives, a partial package stays in
                // buffer for a later call.
                while (!isterminated && client.Poll(5000, SelectMode.SelectRead))
                {
                    bool error = client.Poll(0, SelectMode.SelectError);
                    // Readable with no bytes available means the peer closed, so the socket is
                    // closed here.
                    bool connected = client.Connected && (client.Available > 0);
                    if (error || !connected)
                    {
                        client.Close();
                        break;
                    }
                    int buflen = buffer == null ? 0 : buffer.Length;
                    int avail = client.Available;
                    if (avail == 0) { continue; }
                    if (buffer == null) { buffer = new byte[avail]; }
                    else { Array.Resize(ref buffer, buffer.Length + avail); }
                    // New bytes go after the old ones. Scanning starts at buflen because the old
                    // bytes were already found to hold no zero.
                    client.Receive(buffer, buflen, avail, SocketFlags.None);
                    int i = buflen;
                    for (; i < buffer.Length; i++)
                    {
                        byte b = buffer[i];
                        if (b == 0)
                        {
                            isterminated = true;
                            break;
                        }
                    }
                    terminator = i + 1;
                    if (isterminated) { break; }
                }
            }
            catch
            {
                return null;
            }
            if (!isterminated) { return null; }
            XElement xmlpkt =null;
            // terminator - 1 leaves out the zero byte.
            string packet = Encoding.UTF8.GetString(buffer, 0, terminator - 1);
            try
            {
                try { xmlpkt = XElement.Parse(packet); }
                catch { return null; }
            }
            finally
            {
                // This runs even when parsing fails, so a malformed package is dropped from buffer
                // instead of blocking the ones after it.
                if (buffer.Length == terminator) { buffer = new byte[0]; }
                else
                {
                    int len = buffer.Length - terminator;
                    if (len > 0)
                    {
                        byte[] newbuffer = new byte[len];
                        Array.Copy(buffer, terminator, newbuffer, 0, len);
                        buffer = newbuffer;
                    }
                    else { buffer = new byte[0]; }
                }
            }
            return xmlpkt;
        }

        public void Start(bool stop_if_not_connected)
        {
            // No listener: only links added through AppendConnectionToHost are serviced.
            Start(null, 0,stop_if_not_connected);
        }

        /// <summary>
        /// to start listening and exchanging
        /// </summary>
        /// <param name="server_host">host IP for listening exchange during server</param>
        /// <param name="server_port">the port number during server</param>
        /// <param name="stop_if_not_connected">if true then this host will close in case clients connection lost</param>
        public void Start(string server_host ,int server_port, bool stop_if_not_connected)
        {
            // Without a host name nothing starts; Stop signals any exchange thread already
            // running.
            if (hostName == null)
            {
                Stop();
                return;
            }

            // A listener is made only when both an address and a positive port are given.
            if ((server_host != null) && (server_port > 0))
            {
                if (server == null)
                {
                    server = new XmlRemotingTCPServer(this, server_host, server_port);
                }
                server.Start();
            }
            else
            {
                server = null;
            }

            shutdownDataExchangeEvent = new ManualResetEvent(false);
            threadDataExchange = new Thread(delegate()
            {
                XmlRemotingTCPConnection[] connections = null;
                
                while (!shutdownDataExchangeEvent.WaitOne(0, true))
                {
                    //make a copy of connections
                    lock(Connections)
                    {
                        // A new array is needed only when the count changes, since CopyTo fills
                        // every slot.
                        if ((connections == null) || (Connections.Count != connections.Length))
                        {
                            connections = new XmlRemotingTCPConnection[Connections.Count];
                        }
                        Connections.Values.CopyTo(connections, 0);
                    }
                    // Works on a copy, so links can be added or removed meanwhile; a link removed
                    // during a pass may still be serviced once.
                    foreach (XmlRemotingTCPConnection connection in connections)
                    {
                        // Waits 5 ms per link, so one pass over n links takes at least 5n ms.
                        Thread.Sleep(5); 
                        // Links accepted by the server have no address or port, so once lost
                        // Connect fails for them and they are skipped.
                        if ( ((!connection.IsConnected) && (!connection.Connect())) || (connection.Client == null))
                        {
                            if (stop_if_not_connected)
                            {
                                // Stop called on this thread only sets the event; break ends the
                                // pass, and the while test then exits.
                                Stop();
                                break;
                            }
                            continue;
                        }
                        // Waits up to 10 ms per link for an error condition.
                        bool error = connection.Client.Poll(10000, SelectMode.SelectError);
                        if (error){
                            connection.Client.Close();
                            continue;
                        }
                        //input packages processing
                        XElement package = ReadPackage(connection);
                        if (package != null)
                        {
                            // The lock is held while handlers run, so other threads using the
                            // queue wait.
                            lock (ReceivedPackagesQueue)
                            {
                                bool remove = false;
                                OnEventReceived(package, connection,out remove);
                                if (!remove)
                                {
                                    ReceivedPackagesQueue.Enqueue(package);
                                }
                            }
                        }

                        //output packages processing
                        XElement out_package = connection.GetNextPackageToSending();
                        if (out_package != null)
                        {
                            if (!WritePackage(out_package, connection.Client))
                            {
                                if (stop_if_not_connected)
                                {
                                    Stop();
                                    // The pass carries on; the loop ends at the next while test.
                                    continue;
                                }
                            }
                        }
                    }
                }
                // Cleanup runs here after shutdown: the listener stops and every link is closed
                // and removed, so a new Start begins with no links.
                if (server != null)
                {
                    server.Stop();
                }
                server = null;
                lock (Connections)
                {
                    foreach (XmlRemotingTCPConnection connection in Connections.Values)
                    {
                        connection.Disconnect();
                    }
                    Connections.Clear();
                }
                return;
            });

            // create possibility to stop the received data exchange thread if application exits
            threadDataExchange.IsBackground = true;
            threadDataExchange.Start();
        }

        /// <summary>
        /// to stop server and connections
        /// </summary>
        public void Stop()
        {
            // The event ends the exchange loop. Join waits up to 10 s and is skipped when Stop
            // runs on the exchange thread itself, which cannot wait for itself.
            if (shutdownDataExchangeEvent != null) { shutdownDataExchangeEvent.Set(); }
            if ((threadDataExchange != null) && (threadDataExchange != Thread.CurrentThread)) { threadDataExchange.Join(10000); }
        }

        /// <summary>
        /// to install a connection for client mode
        /// </summary>
        /// <param name="remote_host_name">the remote host name for link</param>
        /// <param name="host">the host IP for link</param>
        /// <param name="port">the port number of the host</param>
        public void AppendConnectionToHost(string remote_host_name, string host, int port)
        {
            XmlRemotingTCPConnection tcpclient = new XmlRemotingTCPConnection(this, remote_host_name, host, port);
            AppendConnectionToHost(tcpclient);
        }

        /// <summary>
        /// to install a new connection for this host
        /// </summary>
        /// <param name="client">the new connection</param>
        internal void AppendConnectionToHost(XmlRemotingTCPConnection client)
        {
            if (client == null) { return; }
            lock (Connections)
            {
                // On a duplicate name a live existing link wins and the new one is closed; a dead
                // one is replaced.
                if (Connections.ContainsKey(client.HostNameRemote))
                {
                    XmlRemotingTCPConnection checkclient = Connections[client.HostNameRemote];
                    if (checkclient.IsConnected)
                    {
                        client.Disconnect();
                        return;
                    }
                    Connections.Remove(client.HostNameRemote);
                }
                Connections.Add(client.HostNameRemote, client);
            }
        }

        /// <summary>
        /// to remove the host link from this host
        /// </summary>
        /// <param name="host_name">the host name for removing</param>
        /// <returns>true - the link removed false - the link with the name not found</returns>
        public bool RemoveConnectionToHost(string host_name)
        {
            lock (Connections)
            {
                if (!Connections.ContainsKey(host_name))
                {
                    return false;
                }
                XmlRemotingTCPConnection connection = Connections[host_name];
                connection.Disconnect();
                return Connections.Remove(host_name);
            }
        }

        /// <summary>
        /// to send the event package to the all hosts
        /// </summary>
        /// <param name="package">the event package</param>
        public void SendBroadcastEvent(XElement package)
        {
            XElement responce = null;
            XmlRemotingTCPConnection[] connections = null;
            lock (Connections)
            {
                // Copied so that SendEvent, which can wait about 3 s for an ASK reply, runs
                // outside the lock.
                connections = new XmlRemotingTCPConnection[Connections.Count];
                Connections.Values.CopyTo(connections, 0);
            }
            if (connections == null) { return; }
            foreach (XmlRemotingTCPConnection connection in connections)
            {
                // Results and per-host failures are ignored; ASK packages wait on each host in
                // turn.
                connection.SendEvent(package, out responce);
            }
        }

        /// <summary>
        /// to send the event package to the special host
        /// </summary>
        /// <param name="remote_host_name">the host name for sending</param>
        /// <param name="package">the event package for sending</param>
        /// <param name="result">xml package for response</param>
        /// <returns>true - anyting is ok false - the destination host hasn't been found</returns>
        public bool SendEventToHost(string remote_host_name, XElement package, out XElement result)
        {
            result = null;
            XmlRemotingTCPConnection connection = null;
            lock (Connections)
            {
                if (!Connections.ContainsKey(remote_host_name))
                {
                    return false;
                }
                connection = Connections[remote_host_name];
            }
            if (connection == null) { return false; }
            return connection.SendEvent(package, out result);
        }

        /// <summary>
        /// is it the server mode?
        /// </summary>
        public bool IsServer
        {
            get
            {
                return server != null;
            }
        }

        /// <summary>
        /// is the host started?
        /// </summary>
        public bool IsStarted { get { if (server == null) { return false; } return server.IsStarted; } }

        /// <summary>
        /// is the host active? 
        /// (it isn't active if all connections close and server is't started)
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // True from Start until Stop signals the event; no socket is checked.
                if (shutdownDataExchangeEvent == null) { return false; }
                return !shutdownDataExchangeEvent.WaitOne(0, true);
            }
        }

        /// <summary>
        /// the host name of this host
        /// </summary>
        public string HostName
        {
            get
            {
                return hostName;
            }
            set
            {
                if (hostName == value) { return; }
                hostName = value;
                // Only a host with a started listener is stopped on rename; existing links keep
                // the name sent in their HOST handshake.
                if (IsStarted)
                {
                    Stop();
                }
            }
        }
    }
}
