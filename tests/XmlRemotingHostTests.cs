/*
 * xUnit tests for XmlRemotingHost over loopback. They cover events and broadcasts, ASK/REP
 * replies, packages left in the queue, removed links, the processing dialog, the HOST handshake,
 * framing and restarting a server. Each test uses its own port from 47811 to 47819. It builds a
 * LINKSERVER_HOST server with Server, then one or two clients with Client, and stops the clients
 * before the server in finally. Record and Has share plain lists under a lock, because the event
 * handlers may run on a thread other than the test's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using GalroTor;
using GalroTor.XMLRemoting;
using Xunit;

namespace XMLRemoting.Tests
{
    public class XmlRemotingHostTests
    {
        /// <summary>
        /// to compose an event package
        /// </summary>
        static XElement Event(string src, string text)
        {
            // the Text element is what Record collects and what the tests compare, so every test
            // event carries a distinct text.
            return new XElement("root", new XElement("Type", "EVENT"), new XElement("Src", src), new XElement("Text", text));
        }

        /// <summary>
        /// bounded poll: true as soon as the condition holds, false after about ten seconds
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            // 100 tries with 100 ms sleeps make up the ten seconds; the check after the loop still
            // catches a condition that became true during the last sleep.
            for (int i = 0; i < 100; i++)
            {
                if (condition()) { return true; }
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// a server host LINKSERVER_HOST that records the texts of the events it receives
        /// </summary>
        static XmlRemotingHost Server(int port, List<string> received)
        {
            XmlRemotingHost server = new XmlRemotingHost("LINKSERVER_HOST");
            // the handler is attached before Start, so events that arrive as soon as the server
            // listens are recorded too.
            Record(server, received);
            server.Start("127.0.0.1", port, false);
            return server;
        }

        /// <summary>
        /// a client host linked to the server: its hello event has reached the server
        /// </summary>
        static XmlRemotingHost Client(string name, int port, List<string> serverreceived)
        {
            XmlRemotingHost client = new XmlRemotingHost(name);
            client.AppendConnectionToHost("LINKSERVER_HOST", "127.0.0.1", port);
            client.Start(false);
            XElement result;
            // a send returns false while the client has no working link (see
            // RemovedLinkTakesNoMoreEvents), so retrying it until it returns true is what waits
            // for the link to come up.
            Assert.True(WaitFor(() => client.SendEventToHost("LINKSERVER_HOST", Event(name, "hello " + name), out result)));
            // a true return is not taken as delivery: the hello text must also show up in the
            // server's list before the client is handed back.
            Assert.True(Has(serverreceived, "hello " + name));
            return client;
        }

        /// <summary>
        /// a handler that records the texts of the events a host receives
        /// </summary>
        static void Record(XmlRemotingHost host, List<string> received)
        {
            host.EventReceived += delegate(XElement xmlevent, out bool remove)
            {
                // every recorded event is marked for removal, so it does not pile up in the host's
                // ReceivedPackagesQueue.
                remove = true;
                // the explicit string conversion yields null for a package without a Text element
                // instead of throwing.
                lock (received) { received.Add((string)xmlevent.Element("Text")); }
            };
        }

        /// <summary>
        /// bounded poll for a recorded text
        /// </summary>
        static bool Has(List<string> received, string text)
        {
            return WaitFor(() => { lock (received) { return received.Contains(text); } });
        }

        [Fact]
        public void EventsFlowBetweenLinkedHosts()
        {
            List<string> serverreceived = new List<string>(), clientreceived = new List<string>();
            XmlRemotingHost server = Server(47811, serverreceived);
            XmlRemotingHost client = Client("CLIENT_A", 47811, serverreceived);
            try
            {
                // the recorder is added after Client returns, so the client's own hello is not
                // part of clientreceived.
                Record(client, clientreceived);
                XElement result;
                // the umlaut and ß check that non-ASCII text survives the trip from server to
                // client unchanged.
                Assert.True(server.SendEventToHost("CLIENT_A", Event("LINKSERVER_HOST", "to client: grüße"), out result));
                Assert.True(Has(clientreceived, "to client: grüße"));
                // a host name with no link gives false rather than an exception.
                Assert.False(server.SendEventToHost("NOBODY", Event("LINKSERVER_HOST", "lost"), out result));
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void BroadcastReachesEveryLinkedClient()
        {
            List<string> serverreceived = new List<string>(), areceived = new List<string>(), breceived = new List<string>();
            XmlRemotingHost server = Server(47812, serverreceived);
            XmlRemotingHost clienta = Client("CLIENT_A", 47812, serverreceived);
            XmlRemotingHost clientb = Client("CLIENT_B", 47812, serverreceived);
            try
            {
                Record(clienta, areceived);
                Record(clientb, breceived);
                // a single broadcast call must reach both linked clients; each client has its own
                // list, so one client's delivery cannot satisfy the other's check.
                server.SendBroadcastEvent(Event("LINKSERVER_HOST", "to all"));
                Assert.True(Has(areceived, "to all"));
                Assert.True(Has(breceived, "to all"));
            }
            finally
            {
                clienta.Stop();
                clientb.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void AskComesBackAsTheRepFilledByTheClient()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47813, serverreceived);
            XmlRemotingHost client = Client("CLIENT_A", 47813, serverreceived);
            try
            {
                client.RepPackage += delegate(ref XElement package) { package.Add(new XElement("Answer", "pong")); };
                XElement ask = Event("LINKSERVER_HOST", "ping");
                // the same package shape becomes a question by changing Type to ASK; the Id has to
                // come back unchanged in the reply.
                ask.Element("Type").Value = "ASK";
                ask.Add(new XElement("Id", 7));
                XElement result;
                // unlike the EVENT sends, result is checked as soon as the call returns, so an ASK
                // send waits for the client's REP. That REP carries the Id and the Answer added by
                // RepPackage.
                Assert.True(server.SendEventToHost("CLIENT_A", ask, out result));
                Assert.NotNull(result);
                Assert.Equal("REP", (string)result.Element("Type"));
                Assert.Equal("7", (string)result.Element("Id"));
                Assert.Equal("pong", (string)result.Element("Answer"));
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void PackageNotRemovedByItsHandlerStaysQueued()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47814, serverreceived);
            XmlRemotingHost client = Client("CLIENT_A", 47814, serverreceived);
            try
            {
                List<string> handled = new List<string>();
                client.EventReceived += delegate(XElement xmlevent, out bool remove)
                {
                    // only "drop me" is removed; "keep me" is handled but stays queued.
                    remove = (string)xmlevent.Element("Text") == "drop me";
                    lock (handled) { handled.Add((string)xmlevent.Element("Text")); }
                };
                XElement result;
                Assert.True(server.SendEventToHost("CLIENT_A", Event("LINKSERVER_HOST", "keep me"), out result));
                Assert.True(server.SendEventToHost("CLIENT_A", Event("LINKSERVER_HOST", "drop me"), out result));
                // the wait is on the second event only; the queue check below relies on "keep me"
                // having been handled before it.
                Assert.True(Has(handled, "drop me"));
                // the queue itself is the lock object, so it is held while the queue is
                // enumerated.
                lock (client.ReceivedPackagesQueue) { Assert.Equal(new[] { "keep me" }, client.ReceivedPackagesQueue.Select(p => (string)p.Element("Text"))); }
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void RemovedLinkTakesNoMoreEvents()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47815, serverreceived);
            XmlRemotingHost client = Client("CLIENT_A", 47815, serverreceived);
            try
            {
                XElement result;
                // removal returns true for an existing link and false for an unknown name.
                Assert.True(client.RemoveConnectionToHost("LINKSERVER_HOST"));
                Assert.False(client.SendEventToHost("LINKSERVER_HOST", Event("CLIENT_A", "gone"), out result));
                Assert.False(client.RemoveConnectionToHost("NOBODY"));
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void ProcessingDialogClosesWithTheReceivedEvent()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47816, serverreceived);
            XmlRemotingHost client = Client("CLIENT_A", 47816, serverreceived);
            try
            {
                frmProcessing form = new frmProcessing(client, "DONE");
                XElement result, done = Event("LINKSERVER_HOST", "done");
                done.Add(new XElement("Cmd", "DONE"));
                form.Shown += delegate
                {
                    // the unrelated "other" event goes first, so the dialog must stay open until
                    // the event carrying Cmd DONE arrives.
                    server.SendEventToHost("CLIENT_A", Event("LINKSERVER_HOST", "other"), out result);
                    server.SendEventToHost("CLIENT_A", done, out result);
                };
                // if DONE never arrives, the timer closes the form after 10 s. Closing a modal
                // form that way gives a result other than OK, so the test fails instead of
                // hanging.
                System.Windows.Forms.Timer timeout = new System.Windows.Forms.Timer { Interval = 10000 };
                timeout.Tick += delegate { form.Close(); };
                timeout.Start();
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                timeout.Stop();
                Assert.Equal("done", (string)form.Result.Element("Text"));
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void ClientThatStopsWhenUnlinkedLinksAtOnce()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47817, serverreceived);
            XmlRemotingHost client = new XmlRemotingHost("CLIENT_A");
            TcpClient slowpeer = null;
            try
            {
                // a peer that sends its HOST package late holds the server's handshake, so the client's waits too
                Assert.True(WaitFor(() => { try { slowpeer = new TcpClient("127.0.0.1", 47817); return true; } catch (SocketException) { return false; } }));
                client.AppendConnectionToHost("LINKSERVER_HOST", "127.0.0.1", 47817);
                client.Start(true);
                // the 300 ms pause gives the client time to connect and queue up behind the slow
                // peer before that peer sends its HOST package.
                Thread.Sleep(300);
                // GetHOSTPackage builds the bytes a peer sends first to name itself; the server
                // answers with its own HOST package, checked below.
                slowpeer.Client.Send(XmlRemotingHost.GetHOSTPackage("SLOW_PEER"));
                byte[] buffer = null;
                // Poll takes microseconds, so 5000000 waits up to five seconds for the server's
                // reply.
                Assert.True(slowpeer.Client.Poll(5000000, SelectMode.SelectRead));
                Assert.Equal("LINKSERVER_HOST", (string)XmlRemotingHost.ReadPackage(slowpeer.Client, ref buffer).Element("HOST"));
                XElement result;
                Assert.True(client.SendEventToHost("LINKSERVER_HOST", Event("CLIENT_A", "linked"), out result));
                Assert.True(Has(serverreceived, "linked"));
                // once the slow handshake has finished, the client reports itself connected.
                Assert.True(client.IsConnected);
            }
            finally
            {
                if (slowpeer != null) { slowpeer.Close(); }
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void PackagesArrivingTogetherAllReachTheServerInOrder()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47818, serverreceived);
            XmlRemotingHost clienta = Client("CLIENT_A", 47818, serverreceived);
            XmlRemotingHost clientb = Client("CLIENT_B", 47818, serverreceived);
            TcpClient splitpeer = null;
            try
            {
                // twenty numbered texts, "event 0" to "event 19", all sent back to back on one
                // link.
                List<string> sent = Enumerable.Range(0, 20).Select(i => "event " + i).ToList();
                XElement result;
                foreach (string text in sent)
                {
                    Assert.True(clienta.SendEventToHost("LINKSERVER_HOST", Event("CLIENT_A", text), out result));
                }
                // only texts starting with "event " are counted, which leaves out the hello texts
                // of both clients.
                Assert.True(WaitFor(() => { lock (serverreceived) { return serverreceived.Count(t => t.StartsWith("event ")) == 20; } }));
                // sequence equality checks arrival order as well as completeness.
                Assert.Equal(sent, serverreceived.Where(t => t.StartsWith("event ")));
                // a package that arrives in two segments is read whole
                splitpeer = new TcpClient("127.0.0.1", 47818);
                splitpeer.Client.Send(XmlRemotingHost.GetHOSTPackage("SPLIT_PEER"));
                byte[] buffer = null;
                Assert.True(splitpeer.Client.Poll(5000000, SelectMode.SelectRead));
                Assert.NotNull(XmlRemotingHost.ReadPackage(splitpeer.Client, ref buffer));
                // the raw package is UTF-8 XML followed by a zero char, the same framing the
                // helper methods produce for the hosts.
                byte[] split = Encoding.UTF8.GetBytes(Event("SPLIT_PEER", "split").ToString() + (char)0);
                // the first 10 bytes, a 100 ms pause, then the rest, so the server gets the
                // package in two separate reads and must join them.
                splitpeer.Client.Send(split, 0, 10, SocketFlags.None);
                Thread.Sleep(100);
                splitpeer.Client.Send(split, 10, split.Length - 10, SocketFlags.None);
                Assert.True(Has(serverreceived, "split"));
            }
            finally
            {
                if (splitpeer != null) { splitpeer.Close(); }
                clienta.Stop();
                clientb.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void StoppedServerStopsListeningAndStartsAgain()
        {
            List<string> serverreceived = new List<string>();
            XmlRemotingHost server = Server(47819, serverreceived);
            XmlRemotingHost clienta = Client("CLIENT_A", 47819, serverreceived);
            XmlRemotingHost clientb = null;
            try
            {
                clienta.Stop();
                server.Stop();
                // connecting to the stopped port throws SocketException, which shows that Stop
                // closed the listener.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 47819).Close());
                // Start reuses the same address and port, and a fresh client must link as usual.
                server.Start("127.0.0.1", 47819, false);
                clientb = Client("CLIENT_B", 47819, serverreceived);
            }
            finally
            {
                if (clientb != null) { clientb.Stop(); }
                server.Stop();
            }
        }
    }
}
