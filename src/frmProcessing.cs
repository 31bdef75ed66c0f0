/*
 * Wait dialog that closes with OK once the host delivers an event whose Cmd matches the command
 * given to the constructor, and exposes that event as Result. It subscribes to EventReceived when
 * created and unsubscribes when closed.
 */
using System.Windows.Forms;

using GalroTor.XMLRemoting;
using System.Xml.Linq;


namespace GalroTor
{
    public partial class frmProcessing : Form
    {
        private XmlRemotingHost _clientHost;
        private string _wait_rec_command;
        private XElement _result = null;

        public frmProcessing(XmlRemotingHost clientHost, string wait_rec_command)
        {
            InitializeComponent();
            _wait_rec_command = wait_rec_command;
            _clientHost = clientHost;
            _clientHost.EventReceived += clientHost_EventReceived;
        }

        void clientHost_EventReceived(XElement xmlevent, out bool remove)
        {
            // A missing Cmd element casts to null. Setting remove keeps the matched package out of
            // the host's received queue.
            remove = (string)xmlevent.Element("Cmd") == _wait_rec_command;
            if (remove)
            {
                _result = xmlevent;
                // The event is raised on the host's exchange thread, so closing is marshaled to
                // the UI thread; Invoke blocks the exchange thread until the form has handled it.
                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(delegate { this.DialogResult = DialogResult.OK; this.Close(); }));
                    return;
                }

                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        public XElement Result { get { return _result; } }

        private void frmProcessing_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (_clientHost != null)
            {
                _clientHost.EventReceived -= clientHost_EventReceived;
            }
        }
    }
}
