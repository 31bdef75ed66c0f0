/*
 * Links a client host to a server host on local port 47800 and sends each argument to the server
 * as an event. It then sends the client an ASK and prints its REP, and shows a processing dialog
 * while the server broadcasts a DONE command.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using GalroTor;
using GalroTor.XMLRemoting;

namespace XMLRemotingExample
{
    class Program
    {
        /// <summary>
        /// links a client host to a server host on 127.0.0.1, sends the arguments as events,
        /// asks the client for a REP and waits for a broadcast event with frmProcessing
        /// </summary>
        static void Main(string[] args)
        {
            int port = 47800;
            XmlRemotingHost server = new XmlRemotingHost("LINKSERVER_HOST");
            server.EventReceived += delegate(XElement xmlevent, out bool remove)
            {
                // remove = true drops the printed event; the tests show that an unremoved package
                // stays in the host's ReceivedPackagesQueue.
                remove = true;
                Console.WriteLine("server received: " + xmlevent.ToString(SaveOptions.DisableFormatting));
            };
            server.Start("127.0.0.1", port, false);

            XmlRemotingHost client = new XmlRemotingHost("CLIENT_HOST");
            client.RepPackage += delegate(ref XElement package) { package.Add(new XElement("Answer", "pong")); };
            client.AppendConnectionToHost("LINKSERVER_HOST", "127.0.0.1", port);
            client.Start(false);

            XElement result;
            foreach (string arg in args)
            {
                client.SendEventToHost("LINKSERVER_HOST", Package("EVENT", "CLIENT_HOST", arg), out result);
            }

            XElement ask = Package("ASK", "LINKSERVER_HOST", "ping");
            ask.Add(new XElement("Id", 1));
            result = null;
            // the link may not be up right after Start, so the ASK is retried up to 50 times, 100
            // ms apart (about five seconds), until a send succeeds.
            for (int i = 0; (i < 50) && !server.SendEventToHost("CLIENT_HOST", ask, out result); i++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("REP: " + (result == null ? "none" : result.ToString(SaveOptions.DisableFormatting)));

            frmProcessing form = new frmProcessing(client, "DONE");
            XElement done = Package("EVENT", "LINKSERVER_HOST", "broadcast");
            done.Add(new XElement("Cmd", "DONE"));
            // the broadcast goes out from Shown, so it is sent only once ShowDialog has the dialog
            // on screen.
            form.Shown += delegate { server.SendBroadcastEvent(done); };
            DialogResult dialogresult = form.ShowDialog();
            Console.WriteLine("dialog: " + dialogresult + " " + (form.Result == null ? "none" : form.Result.ToString(SaveOptions.DisableFormatting)));

            // clients are stopped before the server, the same order the tests use.
            client.Stop();
            server.Stop();
        }

        /// <summary>
        /// to compose an event package
        /// </summary>
        static XElement Package(string type, string src, string text)
        {
            return new XElement("root", new XElement("Type", type), new XElement("Src", src), new XElement("Text", text));
        }
    }
}
