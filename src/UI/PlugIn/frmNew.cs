/*
 * Collects the tender bill, project name and number, project and section types, and the target
 * file. Create validates these and builds a fresh Project.db3 under FileTmpPath\new from the
 * shipped Project.sql. It inserts the ProjectInfor row, then hands off to the subclass's
 * CreateFinish. InsertQDZBFile stores the bill's bytes as a TBFiles record and packs the database
 * and saveData into the chosen file. It uses the paths set by Create, so it must run after Create.
 * The progress bar follows the context's progress events during Create.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Alvorio.Data;
using AlvorioWinLib.Common;
using TorveRex.Bizlogic;
using TorveRex.Bizlogic.Common;

namespace TorveRex_PlugIn
{
    /// <summary>
    /// The new-project form: the tender bill, the project's name, number and types, and the
    /// project file. 新建 writes the project file and hands it to the region's CreateFinish.
    /// </summary>
    public abstract class frmNew : TBForm
    {
        protected delegate void dlgCreateFinish(string FileName);

        protected readonly TextBox txtZBFile, txtXiangMuMC, txtGCBH, txtFile;
        protected readonly ComboBox cboXMType, cboBiaoDuanType;
        protected readonly ProgressBar progressBar = new ProgressBar { Location = new Point(12, 200), Size = new Size(456, 20) };
        protected readonly Button btnCreate = new Button { Text = "新建", Location = new Point(290, 230) };
        private string newDBFile, newSaveData;

        protected frmNew()
        {
            Text = "新建工程";
            ClientSize = new Size(480, 265);
            StartPosition = FormStartPosition.CenterScreen;
            // TBContext is still null while the constructor runs, so the filter is read inside the
            // lambda when Browse is clicked; EconZBFileFilter xml gives 招标工程量清单(*.xml)|*.xml.
            txtZBFile = AddTextBox("招标工程量清单", 0, () => ChooseFile(txtZBFile, new OpenFileDialog { Filter = "招标工程量清单(*." + TBContext.BasicDB.EconZBFileFilter + ")|*." + TBContext.BasicDB.EconZBFileFilter }));
            txtXiangMuMC = AddTextBox("项目名称", 1, null);
            txtGCBH = AddTextBox("项目编号", 2, null);
            // The chosen item's text, "1" to "4", is stored as ProjectInfor.XMType.
            cboXMType = AddComboBox("项目类型", 3, "1", "2", "3", "4");
            cboBiaoDuanType = AddComboBox("标段类型", 4, "1", "2", "3");
            txtFile = AddTextBox("工程文件", 5, () => ChooseFile(txtFile, new SaveFileDialog { Filter = TBContext.ProjectFilter }));
            Button btnCancel = new Button { Text = "取消", Location = new Point(380, 230), DialogResult = DialogResult.Cancel };
            btnCreate.Click += (s, e) => Create();
            Controls.AddRange(new Control[] { progressBar, btnCreate, btnCancel });
        }

        private Control AddRow(string label, int row, Control input, Action browse)
        {
            // Rows are 30 pixels apart, so row 3's label sits at y 105.
            Controls.Add(new Label { Text = label, Location = new Point(12, 15 + row * 30), AutoSize = true });
            input.Location = new Point(120, 12 + row * 30);
            // A 290-wide box ends at x 410, leaving room for the browse button at 415; without a
            // button the box spans 348.
            input.Width = browse == null ? 348 : 290;
            Controls.Add(input);
            if (browse != null)
            {
                Button btn = new Button { Text = "浏览", Location = new Point(415, 11 + row * 30), Width = 53 };
                btn.Click += (s, e) => browse();
                Controls.Add(btn);
            }
            return input;
        }

        private TextBox AddTextBox(string label, int row, Action browse)
        {
            return (TextBox)AddRow(label, row, new TextBox(), browse);
        }

        private ComboBox AddComboBox(string label, int row, params object[] items)
        {
            ComboBox cbo = (ComboBox)AddRow(label, row, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, null);
            cbo.Items.AddRange(items);
            // Selecting the first item means Text is never empty when inserted.
            cbo.SelectedIndex = 0;
            return cbo;
        }

        private void ChooseFile(TextBox txt, FileDialog dlg)
        {
            // Cancelling the dialog leaves the current text unchanged.
            if (dlg.ShowDialog() == DialogResult.OK) txt.Text = dlg.FileName;
        }

        /// <summary>Creates the project database from the shipped schema and calls CreateFinish, whose InsertQDZBFile writes the project file.</summary>
        private void Create()
        {
            // Only the tender bill's existence and non-empty fields are checked; the project file
            // path itself is not tested.
            if (!File.Exists(txtZBFile.Text) || txtXiangMuMC.Text == "" || txtGCBH.Text == "" || txtFile.Text == "")
            {
                MsgBox.ShowWarning("请选择招标工程量清单，填写项目名称和项目编号，并选择工程文件的保存位置!");
                return;
            }
            // The handlers are attached before the first Fire call, so the bar gets its initial
            // range.
            TBContext.InitProcessBar += TBContext_InitProcessBar;
            TBContext.DoProcess += TBContext_DoProcess;
            try
            {
                TBContext.FireInitProcessBar("新建工程", 0, 100);
                string dir = Path.Combine(TBContext.FileTmpPath, "new");
                DirectoryOpi.TruncateDirPath(dir, true);
                newSaveData = Path.Combine(dir, "saveData");
                // Create keeps these paths so that InsertQDZBFile, reached later through
                // CreateFinish, works on the same files.
                newDBFile = Path.Combine(dir, "Project.db3");
                DB db = new DB(newDBFile);
                try
                {
                    // The whole shipped script is passed as a single command text.
                    db.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Project.sql")));
                    // ID is always 1, IsZGYS is 0 and UseZBTempCode is ''. DQInfo is the area's
                    // region code, or "" when the area is not in AreaList.
                    db.ExecuteNonQuery("insert into ProjectInfor (ID,GCBH,XiangMuMC,XMType,BiaoDuanType,IsZGYS,UseZBTempCode,DBVersion,DQInfo) values (1,?,?,?,?,0,'',?,?)",
                        txtGCBH.Text, txtXiangMuMC.Text, cboXMType.Text, cboBiaoDuanType.Text, TBContext.BasicDB.DBVersion,
                        BasicDB.GetSoftWareArea(TBContext.Area, BasicDB.GetdvAreaSouse()));
                }
                finally
                {
                    // The connection closes before CreateFinish, so later code can reopen or copy
                    // the file.
                    db.CloseConn();
                }
                TBContext.FireDoProcess("新建工程", 100);
                CreateFinish(txtFile.Text);
            }
            catch (Exception ex)
            {
                // On failure the handlers are detached so later progress events do not reach this
                // form.
                TBContext.InitProcessBar -= TBContext_InitProcessBar;
                TBContext.DoProcess -= TBContext_DoProcess;
                Golobal.Log.Error("新建工程出错", ex);
                MsgBox.ShowError("新建工程出错:" + ex.Message);
            }
        }

        protected abstract void CreateFinish(string FileName);

        /// <summary>Puts the chosen tender bill into the new project as its FileType 99 record and writes the project file.</summary>
        protected void InsertQDZBFile()
        {
            // The bill's file name serves as both FileName and RealName.
            string name = Path.GetFileName(txtZBFile.Text);
            DB db = new DB(newDBFile);
            try
            {
                // FileType is 99 and ZBDYTimes is 0; the bill's bytes bind as the last ? value.
                db.ExecuteNonQuery("insert into TBFiles (FileName,RealName,FileGuid,FileType,FileCatalog,ZBDYTimes,BinFile) values (?,?,?,99,'',0,?)",
                    name, name, Guid.NewGuid().ToString(), File.ReadAllBytes(txtZBFile.Text));
            }
            finally
            {
                db.CloseConn();
            }
            // Packs the new database and saveData into the project file the user chose.
            TBContext.PackProject(txtFile.Text, newDBFile, newSaveData);
        }

        protected void OpenNewFrm(Form frm, string text)
        {
            // A null or empty text keeps the form's own title.
            if (!string.IsNullOrEmpty(text)) frm.Text = text;
            frm.Show();
        }

        protected void TBContext_InitProcessBar(string title, int min, int max, int value)
        {
            progressBar.Minimum = min;
            progressBar.Maximum = max;
            // Value must lie between Minimum and Maximum or ProgressBar throws; FireInitProcessBar
            // passes min, which fits.
            progressBar.Value = value;
        }

        protected void TBContext_DoProcess(string title, int min, int max, int value)
        {
            // Values above Maximum are clamped, so 120 shows as 100 when Maximum is 100.
            progressBar.Value = Math.Min(value, progressBar.Maximum);
        }
    }
}
