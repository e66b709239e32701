/*
 * Holds the entry point and the form base class. Main creates one TBContext under the user's local
 * app data folder TorveRex and runs frmHome with it. Other forms get that same context and the
 * home window through TBForm fields set after construction, so those fields are null inside
 * constructors. frmHome's New shows the registered M_NewFile class modally. Open shows a MainForm
 * only if it prepares successfully.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TorveRex.Bizlogic;
using TorveRex.Bizlogic.@global;

namespace TorveRex_PlugIn
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorveRex");
            // The TBContext constructor reads BasicDB and creates the region's ProjectFileInfo, so
            // a missing BasicData.xml or an unknown area fails here, before any window appears.
            Application.Run(new frmHome { TBContext = new TBContext(root) });
        }
    }

    /// <summary>A window of the program: the session, the home window, and the node it shows.</summary>
    public class TBForm : Form
    {
        public TBContext TBContext;
        public Form frmHomeBase;
        public string OpenNodeName, FileCatalog;
    }

    /// <summary>The home window: 新建 and 打开.</summary>
    public class frmHome : TBForm
    {
        public frmHome()
        {
            Text = "投标文件制作";
            ClientSize = new Size(320, 120);
            Button btnNew = new Button { Text = "新建", Location = new Point(40, 40), Size = new Size(100, 36) };
            Button btnOpen = new Button { Text = "打开", Location = new Point(180, 40), Size = new Size(100, 36) };
            btnNew.Click += (s, e) => NewProject();
            btnOpen.Click += (s, e) => OpenProject();
            Controls.AddRange(new Control[] { btnNew, btnOpen });
        }

        private void NewProject()
        {
            // A regional (isDQ) class is preferred over a general one. The registered class must
            // derive from frmNew, or the cast throws.
            frmNew frm = (frmNew)Activator.CreateInstance(TBUIAttribute.GetUIType("M_NewFile"));
            frm.TBContext = TBContext;
            frm.frmHomeBase = this;
            frm.ShowDialog(this);
        }

        private void OpenProject()
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = TBContext.ProjectFilter };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            MainForm mainForm = new MainForm(dlg.FileName) { TBContext = TBContext, frmHomeBase = this };
            // Shown modeless; MainForm hides the home window itself when it loads.
            if (mainForm.OnPrepareOpen()) mainForm.Show();
            else mainForm.Dispose();
        }
    }
}
