/*
 * Runs a background accept loop that turns incoming TCP sockets into registered connections on the
 * owning host. Each accepted socket gets keep-alive settings and must send a zero-terminated HOST
 * package naming itself within about 5 seconds. It then receives this host's HOST package in
 * reply. Only after that is a connection object built and placed in the host's Connections list
 * under the peer's name, where the host's exchange thread takes over reading and writing. Stop
 * signals the loop and stops the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace GalroTor.XMLRemoting
{
    /// <summary>
    /// this class is for TCP server implement
    /// </summary>
    class XmlRemotingTCPServer
    {
        /// Storage allocation constants
        private const int bytesperlong = 4;
        private const int bitsperbyte = 8;

        private XmlRemotingHost Host;
        private string serverHost;
        private int serverPort;
        private Thread threadDataExchange = null;
        private ManualResetEvent shutdownDataExchangeEvent = null;
        private TcpListener listener = null;
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="host">the host for events listening and sending</param>
        /// <param name="server_host">IP address of current host</param>
        /// <param name="server_port">the listening port number</param>
        public XmlRemotingTCPServer(XmlRemotingHost host, string server_host, int server_port)
        {
            Host = host;
            if (host == null)
            {
                throw new Exception("In constructor XmlRemotingTCPServer the 'host' parameter set is null");
            }
            serverHost = server_host;
            serverPort = server_port;
        }
        
        /// <summary>
        /// setting the TCP connection socket keepalive parameers
        /// </summary>
        /// <param name="sock">the TCP connection socket</param>
        /// <param name="time">keep alive time</param>
        /// <param name="interval">keep alive attempt timeout</param>
        /// <returns>true - success false - error</returns>
        private bool SetKeepAlive(Socket sock, ulong time, ulong interval)
        {
            // Builds the 12-byte input for the KeepAliveValues control code from three 32-bit
            // little-endian values: on/off, time and interval. For time = 1000 (0x3E8), the second
            // slot becomes E8 03 00 00. A zero time or interval puts 0 in the on/off slot. Only
            // the low 32 bits of each ulong are packed.
            try
            {
                // Array to hold input values.
                byte[] input = new byte[(bytesperlong * 3)];
                ulong[] keepalive_parameters = new ulong[3];
                // Pack input into byte struct.
                if (time == 0 || interval == 0)
                {
                    keepalive_parameters[0] = 0;
                }
                else
                {
                    keepalive_parameters[0] = 1;
                }

                keepalive_parameters[1] = time;
                keepalive_parameters[2] = interval;

                for (int i = 0; i < keepalive_parameters.Length; i++)
                {
                    input[(i * bytesperlong) + 3] = (byte)(keepalive_parameters[i] >> 24 & 0xFF);
                    input[(i * bytesperlong) + 2] = (byte)(keepalive_parameters[i] >> 16 & 0xFF);
                    input[(i * bytesperlong) + 1] = (byte)(keepalive_parameters[i] >> 8 & 0xFF);
                    input[(i * bytesperlong) + 0] = (byte)(keepalive_parameters[i] >> 0 & 0xFF);
                }

                // Four-byte output buffer passed to IOControl.
                byte[] output = BitConverter.GetBytes(0);

                sock.IOControl(IOControlCode.KeepAliveValues, input, output);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// to start listening and reading operation
        /// </summary>
        internal void Start()
        {
            // A fresh event is created on each Start, so a Start that follows a Stop is not ended
            // by the earlier signal.
            shutdownDataExchangeEvent = new ManualResetEvent(false);
            threadDataExchange = new Thread(delegate()
            {
                Socket server = null;
                // With no address or no port, the thread ends at once, yet Start still sets
                // isStarted below.
                if ((serverHost == null) || (serverPort == 0)) { return; } // not server

                IPAddress currentHost = IPAddress.Any;
                // An empty or unparsable address falls back to listening on all interfaces.
                if (!String.IsNullOrEmpty(serverHost))
                {
                    try
                    {
                        currentHost = IPAddress.Parse(serverHost);
                    }
                    catch
                    {
                        currentHost = IPAddress.Any;
                    }
                }

                listener = new TcpListener(currentHost, serverPort);
                listener.Start();

                server = listener.Server;

                //write the keepalive setting
                tcp_keepalive keepAlive = new tcp_keepalive();
                keepAlive.keepaliveinterval = 10000; 
                keepAlive.keepalivetime = 1000;  
                keepAlive.onoff = 1;
                // Copies the struct through unmanaged memory to get its raw byte layout (three
                // sequential UInt32 fields, 12 bytes), which IOControl takes as input. The same
                // bytes are applied to the listening socket and to every accepted socket, and the
                // temporary block is freed right after the copy.
                int size = Marshal.SizeOf(keepAlive);
                byte[] inOptionValues = new byte[size];
                IntPtr keepAlivePtr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(keepAlive, keepAlivePtr, true);
                Marshal.Copy(keepAlivePtr, inOptionValues, 0, size);
                Marshal.FreeHGlobal(keepAlivePtr);

                byte[] outOptionValues = BitConverter.GetBytes(0);
                server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                server.IOControl(IOControlCode.KeepAliveValues, inOptionValues, outOptionValues);

                // The stop signal is checked only between accepts. When Stop stops the listener,
                // the blocked Accept throws, the catch continues, and this check then ends the
                // loop.
                while (!shutdownDataExchangeEvent.WaitOne(0, true))
                {
                    Socket client = null;
                    try { client = server.Accept(); }
                    catch { continue; }
                    try
                    {
                        client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                        client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                        client.IOControl(IOControlCode.KeepAliveValues, inOptionValues, outOptionValues);
                        // A fresh buffer for each client. Any bytes read past the HOST package
                        // stay here and are handed to the connection's Buffer, so the exchange
                        // thread reads on from them.
                        byte[] buf = null;
                        // reading package
                        client.Poll(5000000, SelectMode.SelectRead);
                        XElement xmlpkt = XmlRemotingHost.ReadPackage(client, ref buf);
                        if (xmlpkt == null)
                        {
                            client.Close();
                            continue;
                        }
                        XElement xml_type = xmlpkt.Elements("Type").FirstOrDefault();
                        if (xml_type == null)
                        {
                            client.Close();
                            continue;
                        }
                        // Only a HOST package leads to a registered connection; other types fall
                        // through without one.
                        if (xml_type.Value == "HOST")
                        {
                            XElement xml_host_name = xmlpkt.Elements("HOST").FirstOrDefault();
                            if (xml_host_name == null)
                            {
                                client.Close();
                                continue;
                            }
                            byte[] hostname_pkt = XmlRemotingHost.GetHOSTPackage(Host.HostName);
                            if (!client.Poll(5000, SelectMode.SelectWrite) || client.Send(hostname_pkt) == 0)
                            {
                                client.Close();
                                continue;
                            }
                            // A null address and port 0 mark this as an accepted link, so its
                            // Connect never redials.
                            XmlRemotingTCPConnection connection = new XmlRemotingTCPConnection(Host, xml_host_name.Value, null, 0);
                            connection.Buffer = buf;
                            connection.Client = client;

                            // The host's AppendConnectionToHost keeps an existing connected entry.
                            // Here, by contrast, a new handshake always disconnects and replaces
                            // any connection of the same name.
                            lock (Host.Connections)
                            {
                                if (Host.Connections.ContainsKey(xml_host_name.Value))
                                {
                                    Host.Connections[xml_host_name.Value].Disconnect();
                                    Host.Connections.Remove(xml_host_name.Value);
                                }
                                Host.Connections.Add(xml_host_name.Value, connection);
                            }
                        }
                    }
                    catch
                    {
                        client.Close();
                    }
                }
                // Also reached after Stop has already stopped the listener.
                listener.Stop();
                return;
            });
            // create possibility to stop the received data exchange thread if application exits
            threadDataExchange.IsBackground = true;
            threadDataExchange.Start();
            // Set as soon as the thread is launched, before the listener is open and even when the
            // thread returns early.
            isStarted = true;
        }

        /// <summary>
        /// stop listeoing operation
        /// </summary>
        internal void Stop()
        {
            if (shutdownDataExchangeEvent != null) { shutdownDataExchangeEvent.Set(); }
            // Needed besides the event: without it the thread would stay blocked in Accept until
            // another client connects.
            if (listener != null) { listener.Stop(); }
            isStarted = false;
        }
        private bool isStarted;
        public bool IsStarted { get { return isStarted; } }

        /// <summary>
        /// Sequential layout keeps the fields in declared order when the struct is marshaled into
        /// the keep-alive byte array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct tcp_keepalive
        {
            public UInt32 onoff;
            public UInt32 keepalivetime;
            public UInt32 keepaliveinterval;
        }
    }
}
