using System.Windows.Forms;
using CrystalDecisions.Windows.Forms;

namespace WFRptViewer
{
    /// <summary>The maker's WFRptViewer: the window that shows a Crystal report (RepLib.Exhibitor fills its Viewer).</summary>
    public class CRViewer : Form
    {
        public CRViewer()
        {
            // Opens at 1000 by 720 pixels, centred on screen. The viewer fills the whole client
            // area.
            Width = 1000;
            Height = 720;
            StartPosition = FormStartPosition.CenterScreen;
            Viewer = new CrystalReportViewer { Dock = DockStyle.Fill };
            Controls.Add(Viewer);
        }

        /// <summary>
        /// Set once in the constructor. Callers fill this viewer rather than replace it.
        /// </summary>
        public CrystalReportViewer Viewer { get; private set; }
    }
}
