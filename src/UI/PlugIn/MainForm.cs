/*
 * Hosts an open project. OnPrepareOpen must succeed before Show: it opens the file through
 * ProjectFileInfo, sets the title, and binds the node list to TBFileForm rows plus a 生成投标文件 row.
 * Rows whose DisplayType has no registered UI class are dropped. Choosing a node creates the
 * registered TBForm and embeds it in the right panel in place of the previous one. The home window
 * is hidden on load and shown again on close, after the project has been packed back.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using AlvorioWinLib.Common;
using TorveRex.Bizlogic;

namespace TorveRex_PlugIn
{
    /// <summary>
    /// The main window of an open project: the nodes on the left (the TBFileForm rows whose
    /// DisplayType has a registered class, and 生成投标文件), the chosen node's class on the right.
    /// Closing it saves the project back into its file and brings the home window back.
    /// </summary>
    public class MainForm : TBForm
    {
        private readonly string fileName;
        private readonly ListBox lstNode = new ListBox { Dock = DockStyle.Left, Width = 220 };
        private readonly Panel pnlNode = new Panel { Dock = DockStyle.Fill };

        public MainForm(string FileName)
        {
            fileName = FileName;
            Size = new Size(1000, 700);
            Controls.Add(pnlNode);
            Controls.Add(lstNode);
            lstNode.SelectedIndexChanged += (s, e) => ShowNode();
        }

        public bool OnPrepareOpen()
        {
            try
            {
                // On false or an exception, frmHome disposes this window without showing it.
                if (!TBContext.ProjectFileInfo.OpenProject(fileName)) return false;
            }
            catch (Exception ex)
            {
                Golobal.Log.Error("打开工程出错", ex);
                MsgBox.ShowError("打开工程出错:" + ex.Message);
                return false;
            }
            Text = TBContext.ProjectFileInfo.CurrentProject.XiangMuMC + " - " + fileName;
            DataTable nodes = TBContext.ProjectFileInfo.ExecuteDataView("select FileName,FileCatalog,DisplayType from TBFileForm").Table;
            // DisplayType -100 is matched against the string "-100", so this row stays only if a
            // class is registered for that id.
            nodes.Rows.Add("生成投标文件", "", -100);
            // Select returns a snapshot array, so deleting rows does not disturb the loop. Deleted
            // rows drop out of the list's default view.
            foreach (DataRow row in nodes.Select())
                if (TBUIAttribute.GetUIType(row["DisplayType"].ToString()) == null) row.Delete();
            lstNode.DisplayMember = "FileName";
            lstNode.DataSource = nodes;
            return true;
        }

        private void ShowNode()
        {
            DataRowView node = lstNode.SelectedItem as DataRowView;
            if (node == null) return;
            // Cannot be null here, because rows without a registered class were removed in
            // OnPrepareOpen.
            TBForm frm = (TBForm)Activator.CreateInstance(TBUIAttribute.GetUIType(node["DisplayType"].ToString()));
            // The context and node are set before Show, so the node form's Load handler can use
            // them.
            frm.TBContext = TBContext;
            frm.OpenNodeName = node["FileName"].ToString();
            frm.FileCatalog = node["FileCatalog"].ToString();
            // A Form must stop being top-level before it can go into a panel's Controls, or
            // Windows Forms throws.
            frm.TopLevel = false;
            frm.FormBorderStyle = FormBorderStyle.None;
            frm.Dock = DockStyle.Fill;
            while (pnlNode.Controls.Count > 0) pnlNode.Controls[0].Dispose();
            // The previous node form was disposed just above, so the panel holds one node at a
            // time.
            pnlNode.Controls.Add(frm);
            frm.Show();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (frmHomeBase != null) frmHomeBase.Hide();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try
            {
                // The guard skips packing when no project is open. A save failure is reported, but
                // the home window still comes back.
                if (TBContext.IsOpened) TBContext.CloseProject();
            }
            catch (Exception ex)
            {
                Golobal.Log.Error("保存工程出错", ex);
                MsgBox.ShowError("保存工程出错:" + ex.Message);
            }
            if (frmHomeBase != null) frmHomeBase.Show();
        }
    }
}
