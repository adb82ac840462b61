using System;
using System.Windows.Forms;

namespace RalveLor
{
    /// <summary>
    /// Main window: the port to listen on, the help text while waiting and the progress of a
    /// transfer. The texts set in the designer are ids of the language table.
    /// </summary>
    public partial class frmMain : Form
    {
        internal ClassLanguage language = new ClassLanguage();
        internal ClassResults results = new ClassResults();
        internal ClassSerialCom serialCom = new ClassSerialCom();

        public frmMain()
        {
            InitializeComponent();
            language.Load_xml();
            Text = language.tr(Text);
            labelPort.Text = language.tr(labelPort.Text);
            labelHelp.Text = language.tr(labelHelp.Text);
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The polling thread invokes on the window at once, so it starts once the handle exists.
            serialCom.init(ComboPort, results, this);
        }

        private void ComboPort_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (!serialCom.ChangeComPortName(((ClassSerialCom.SerDevice)ComboPort.SelectedItem).DeviceName))
            {
                // Mono moves the list's binding position to 0 on the first -1, which selects the
                // first entry; the second -1 clears the selection.
                ComboPort.SelectedIndex = -1;
                ComboPort.SelectedIndex = -1;
            }
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            serialCom.CloseDispose_port();
        }
    }
}
