/*
 * Builds the bid file from a node form. The subclass's ShowConvertFrm returns the confirmed
 * opening table. GenBiaoShu then writes that table into TBYiLanBiao and lays out a BS folder
 * holding the bill (file type "330") and a new-guid folder with KBYLB.xml. It zips that folder
 * without a password, optionally runs the subclass's CheckBS, and copies the zip to where the user
 * saves. The layout is what KaiBiaoManage.SeparateBS reads back: its first file as the bill and
 * its only folder as the guid. CheckBSForm compares the project number and name of two XML bills.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Alvorio.Data;
using AlvorioWinLib.Common;
using TorveRex_PlugIn;

namespace TorveRex.UI.GenBiaoShu
{
    public enum GenType { gtb }

    /// <summary>
    /// The 生成投标文件 node: confirms the opening table, packs the bid file (the bid bill and a
    /// {guid} folder holding KBYLB.xml), checks it and saves it where the user chooses.
    /// </summary>
    public abstract partial class GenTouBiaoFile : TBForm
    {
        protected GenTouBiaoFile()
        {
            Button btnGen = new Button { Text = "生成投标文件", Location = new Point(20, 20), Size = new Size(140, 36) };
            btnGen.Click += (s, e) => GenBiaoShu();
            Controls.Add(btnGen);
        }

        /// <summary>
        /// When this returns false, GenBiaoShu stops before touching the project.
        /// </summary>
        protected abstract bool ShowConvertFrm(ref bool IsRegistCert, ref DataTable KBYLB, ref bool IsNeedCheckBS, ref bool IsLimitBS, List<string> lstPdfLinks);

        protected abstract string CheckBS(string UnJMFile, GenType TBFileType);

        /// <summary>Names each row of the imported opening table whose value is empty; "" when none.</summary>
        protected virtual string CheckBSExtern(string testFile)
        {
            string msg = "";
            DB db = new DB(testFile);
            try
            {
                // A NULL value's ToString is "", so NULL and empty both count; an empty 投标总价 adds
                // "开标一览表中投标总价未填写!".
                foreach (DataRowView row in db.ExecuteDataView("select [key],value from KBYLB"))
                    if (string.IsNullOrEmpty(row["value"].ToString())) msg += "开标一览表中" + row["key"] + "未填写!\r\n";
            }
            finally
            {
                db.CloseConn();
            }
            return msg;
        }

        public void GenBiaoShu()
        {
            bool isRegistCert = false, isNeedCheckBS = false, isLimitBS = false;
            DataTable kbylb = null;
            // kbylb stays null unless ShowConvertFrm supplies it; the PDF link list passed in
            // starts empty.
            if (!ShowConvertFrm(ref isRegistCert, ref kbylb, ref isNeedCheckBS, ref isLimitBS, new List<string>())) return;
            try
            {
                // Old rows are removed first, so the table holds exactly the confirmed rows. kbylb
                // must have the columns key, Type, value, AttributeBeiZhu and keyExt, or the
                // lookup throws into the catch below.
                TBContext.ProjectFileInfo.ExecuteNonQuery("delete from TBYiLanBiao");
                foreach (DataRow row in kbylb.Rows)
                    TBContext.ProjectFileInfo.ExecuteNonQuery("insert into TBYiLanBiao (mc,Type,value,AttributeBeiZhu,dw) values (?,?,?,?,?)",
                        row["key"], row["Type"], row["value"], row["AttributeBeiZhu"], row["keyExt"]);

                string dir = Path.Combine(TBContext.TemplateTmpPath, "BS");
                DirectoryOpi.TruncateDirPath(dir, true);
                string billName;
                // When no bill is returned, the zip holds only the guid folder, and SeparateBS
                // later yields "" as the bill.
                byte[] bill = TBContext.ProjectFileInfo.GetFileByFileType("330", out billName, 0);
                if (bill != null) File.WriteAllBytes(Path.Combine(dir, billName), bill);
                // A fresh guid each run names the one folder that SeparateBS takes as kbGuid;
                // SeparateBS calls Single, so there must be exactly one folder.
                string kbDir = Path.Combine(dir, Guid.NewGuid().ToString());
                Directory.CreateDirectory(kbDir);
                // The table name sets the XML element names, and WriteSchema embeds the columns so
                // ImportBiaoShu's ReadXml can restore them.
                kbylb.TableName = "KBYLB";
                kbylb.WriteXml(Path.Combine(kbDir, "KBYLB.xml"), XmlWriteMode.WriteSchema);
                string unJMFile = TBContext.TemplateTmpPath + "投标文件.zip";
                FileOpi.Delete(unJMFile);
                TBContext.ZipFile.ZipDir(dir, unJMFile, "");

                // The check runs on the unencrypted zip before the user sees it; any message
                // aborts and leaves the zip in the temp folder.
                if (isNeedCheckBS)
                {
                    string msg = CheckBS(unJMFile, GenType.gtb);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        MsgBox.ShowError(msg);
                        return;
                    }
                }
                // The default file name is the project name followed by 投标文件.zip.
                SaveFileDialog dlg = new SaveFileDialog { Filter = "投标文件(*.zip)|*.zip", FileName = TBContext.ProjectFileInfo.CurrentProject.XiangMuMC + "投标文件.zip" };
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    File.Copy(unJMFile, dlg.FileName, true);
                    MsgBox.ShowInformation("投标文件已生成!");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown, including failures after the TBYiLanBiao rows
                // were already replaced.
                TorveRex.Bizlogic.Golobal.Log.Error("生成投标文件出错", ex);
                MsgBox.ShowError("生成投标文件出错:" + ex.Message);
            }
        }
    }

    /// <summary>Checks the bid bill against the tender bill.</summary>
    public class CheckBSForm : TBForm
    {
        /// <summary>Throws when the bid bill's project information (项目编号, 项目名称) differs from the tender bill's.</summary>
        public void CheckBS(string tbFile, string zbFile, bool isShowForm, bool isThrow, string dq, string xsdPath)
        {
            // Each attribute is read with the XPath node/@attribute under this element.
            const string node = "浙江省建设工程计价成果文件数据标准/建设项目信息表";
            // With a null resolver, loading does not fetch external DTDs or entities.
            XmlDocument tb = new XmlDocument { XmlResolver = null }, zb = new XmlDocument { XmlResolver = null };
            tb.Load(tbFile);
            zb.Load(zbFile);
            // With ?., a missing attribute reads as null, so an attribute absent from both bills
            // counts as equal.
            foreach (string attr in new[] { "项目编号", "项目名称" })
                if (tb.SelectSingleNode(node + "/@" + attr)?.Value != zb.SelectSingleNode(node + "/@" + attr)?.Value)
                    throw new Exception("投标清单的" + attr + "与招标清单不一致!");
        }
    }
}
