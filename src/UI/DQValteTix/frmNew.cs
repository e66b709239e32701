/*
 * Finishes new-project creation. CreateFinish moves itself onto the UI thread, closes this form
 * with OK, calls InsertQDZBFile, detaches the progress handlers and opens the main form for the
 * new file. When CanExpQD is set and a bill can be found, it also offers to save that bill to disk
 * under the project's name.
 */
using System;
using System.Data;
using System.Xml;
using System.IO;
using System.Windows.Forms;

using TorveRex.Bizlogic.@global;

using TorveRex.Bizlogic;
using TorveRex_PlugIn;
using AlvorioWinLib.Common;

namespace TorveRex.UI.DQValteTix
{
    [TBUIAttribute("M_NewFile", true)]
    public class frmNew : TorveRex_PlugIn.frmNew
    {
        protected override void CreateFinish(string FileName)
        {
            // When called from another thread, the method re-invokes itself on the UI thread and
            // returns, so its body runs once, on the UI thread.
            if (this.InvokeRequired)
            {
                dlgCreateFinish d = new dlgCreateFinish(this.CreateFinish);
                this.Invoke(d,new object[]{FileName});
                return;
            }
            this.DialogResult = DialogResult.OK;
            InsertQDZBFile();            
            //删除事件监听
            this.TBContext.InitProcessBar -= new TBContext.ProcessHandler(this.TBContext_InitProcessBar);
            this.TBContext.DoProcess -= new TBContext.ProcessHandler(this.TBContext_DoProcess);

            MainForm mainForm = new TorveRex_PlugIn.MainForm(FileName);
            mainForm.TBContext = this.TBContext;
            mainForm.frmHomeBase = this.frmHomeBase;
            // If MainForm declines to open, the bill export is skipped as well.
            if (mainForm.OnPrepareOpen() == false)
            {
                return;
            }
            this.OpenNewFrm(mainForm, "");

            if (this.TBContext.CanExpQD)
            {
                string file = "工程量清单.zip";
                byte[] content = null;
                // The newest type-12 row named 工程量清单.zip is tried first, and is used only when its
                // blob is not null.
                DataView dv = this.TBContext.ProjectFileInfo.ExecuteDataView("select BinFile,RealName from TBFiles where FileType=12 and RealName ='" + file + "' order by ZBDYTimes desc");
                if (dv.Count != 0 && dv[0]["BinFile"] != DBNull.Value)
                {
                    content = dv[0]["BinFile"] as byte[];
                    #region  转化文件内容格式
                    MemoryStream ms = new MemoryStream(content);
                    //文档
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(ms);

                    //转换文档根节点名
                    doc.InnerXml = doc.InnerXml.Replace("JingJiBiao", "浙江省建设工程计价成果文件数据标准");

                    ms = new MemoryStream();
                    doc.Save(ms);
                    ms.Position = 0;
                    content = new byte[ms.Length];
                    ms.Read(content, 0, content.Length);
                    #endregion
                }
                else
                {
                    // The fallback tries type "911" as stored. Only when that is null does it try
                    // type "99", which gets the same renaming. The out parameter returns the
                    // stored file name.
                    content = this.TBContext.ProjectFileInfo.GetFileByFileType("911", out file,0);
                    if (content == null)
                    {
                        content = this.TBContext.ProjectFileInfo.GetFileByFileType("99", out file, 0);
                        if (content != null)
                        {
                            #region  转化文件内容格式
                            MemoryStream ms = new MemoryStream(content);
                            //文档
                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.Load(ms);

                            //转换文档根节点名
                            doc.InnerXml = doc.InnerXml.Replace("JingJiBiao", "浙江省建设工程计价成果文件数据标准");

                            ms = new MemoryStream();
                            doc.Save(ms);
                            ms.Position = 0;
                            content = new byte[ms.Length];
                            ms.Read(content, 0, content.Length);
                            #endregion
                        }
                    }

                }
                
               

                if (content != null && content.Length > 0)
                {
                    if (MsgBox.ShowQuestionYesNo("是否需要导出工程量清单?"))
                    {
                        string filter = this.TBContext.BasicDB.EconZBFileFilter;
                        // The stored name's extension is swapped for the regional tender file
                        // filter, so the saved file carries the expected extension.
                        file = Path.ChangeExtension(file, filter);
                        //根据项目名称确定保存文件名
                        SaveFileDialog dlg = new SaveFileDialog();
                        // The default name is the project name joined directly to the stored name,
                        // for example "项目A" plus "b.ext" gives "项目Ab.ext".
                        dlg.FileName = this.TBContext.ProjectFileInfo.CurrentProject.XiangMuMC + file;
                        dlg.Filter = "工程量清单|*." + filter;
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            File.WriteAllBytes(dlg.FileName, content);
                            // Opens Explorer with the saved file selected.
                            ComFunction.CallAppExRun("Explorer", "/select," + dlg.FileName);
                        }
                    }
                }
            }        
           
        }
    }
}
