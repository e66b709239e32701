/*
 * Base form for a bill node: it shows a read-only grid with three bound columns and a toolbar
 * whose one button runs the subclass's import. On load it looks up the node's file by OpenNodeName
 * and FileCatalog and passes the path to the subclass's InitDataGrid. Any exception from that
 * lookup or fill appears as an error box, so the form still opens, with an empty grid. ClearGenPDF
 * lets subclasses remove the PDF made from the node's file, both on disk and in its TBFiles
 * record.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using AlvorioWinLib.Common;
using TorveRex_PlugIn;

namespace TorveRex_UI.QDManage
{
    /// <summary>The bill node: the projects of the imported bill, and 导入 to import one.</summary>
    public abstract class frmXMLQD : TBForm
    {
        protected string filePath;
        protected DataTable dt;
        /// <summary>
        /// Columns bind by DataPropertyName, so a table bound here needs XH, BH and Name columns to
        /// fill them. With adding rows disabled there is no blank new row, so Rows.Count equals the
        /// number of data rows.
        /// </summary>
        protected readonly DataGridView dgvList = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        protected readonly ToolStripButton toolAdd = new ToolStripButton("导入");

        protected frmXMLQD()
        {
            dgvList.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "XH", HeaderText = "序号" });
            dgvList.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "BH", HeaderText = "项目编号", Width = 200 });
            dgvList.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "项目名称", Width = 300 });
            toolAdd.Click += toolAdd_Click;
            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Items.Add(toolAdd);
            // The filled grid is added before the strip, so the strip docks first and the grid
            // fills only the space left below it.
            Controls.Add(dgvList);
            Controls.Add(toolStrip);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                InitDataGrid(TBContext.ProjectFileInfo.GetFile(OpenNodeName, FileCatalog, false));
            }
            catch (Exception ex)
            {
                // The error is shown but not rethrown, so a bad or missing file leaves an open
                // form with an empty grid.
                MsgBox.ShowError(ex.Message);
            }
        }

        protected abstract void toolAdd_Click(object sender, EventArgs e);

        /// <summary>
        /// The parameter hides the filePath field, so storing the path in the field is left to the
        /// override.
        /// </summary>
        protected abstract void InitDataGrid(string filePath);

        /// <summary>Removes the PDF made from the node's file, in saveData and in TBFiles.</summary>
        protected void ClearGenPDF()
        {
            // Each matching row's FileGuid names a folder under TemplateSavaPath, and that folder
            // holds the PDF named after the node. FileOpi.Delete skips a file that is missing.
            DataView dv = TBContext.ProjectFileInfo.ExecuteDataView("select FileGuid from TBFiles where RealName=? and FileCatalog=?", OpenNodeName, FileCatalog);
            foreach (DataRowView row in dv)
                FileOpi.Delete(Path.Combine(TBContext.TemplateSavaPath, row["FileGuid"].ToString(), OpenNodeName + ".pdf"));
            // The same rows then lose their PDFFile reference, so the record no longer points at
            // the deleted file.
            TBContext.ProjectFileInfo.ExecuteNonQuery("update TBFiles set PDFFile=null where RealName=? and FileCatalog=?", OpenNodeName, FileCatalog);
        }
    }
}
