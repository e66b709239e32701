/*
 * Overrides two steps of bid-file generation. ShowConvertFrm gathers bid options from a
 * confirmation dialog. CheckBS validates an unencrypted bid file: it splits the file into a fresh
 * scratch folder, compares its bill with the tender bill for certain projects, imports it into a
 * temporary database and runs CheckBSExtern. CheckBS reports problems by returning a message
 * instead of throwing, and an empty string means the file passed.
 */
using System;
using System.Data;
using TorveRex.Bizlogic;
using TorveRex.Bizlogic.@global;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using TorveRex.Bizlogic.@global.BiaoShuManage;
using TorveRex.Bizlogic.Common;
using AlvorioWinLib.Common;
using TorveRex.UI.GenBiaoShu;
using TorveRex.Bizlogic.ProcessEventArgs;

namespace TorveRex.UI.DQValteTix
{
    [TBUIAttribute("-100", true)]
    public partial class GenTouBiaoFile :TorveRex.UI.GenBiaoShu.GenTouBiaoFile
    {        
                
        /// <summary>
        /// Every ref output is reset first. Cancelling therefore returns false with all of them
        /// cleared, and OK copies them from the dialog.
        /// </summary>
        protected override bool ShowConvertFrm(ref bool IsRegistCert, ref DataTable KBYLB, ref bool IsNeedCheckBS, ref bool IsLimitBS, List<string> lstPdfLinks)
        {
            IsRegistCert = false;
            IsNeedCheckBS = false;
            IsLimitBS = false;
            KBYLB = null;
                    
            BiaoShuInfoConfirm frm = new BiaoShuInfoConfirm();
            frm.TopMost = true;
            frm.TBContext = this.TBContext;
            frm.lstPdfLinks = lstPdfLinks;
            if (frm.ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            KBYLB = frm.KBYLB;
            IsRegistCert = frm.IsRegistCert;
            IsNeedCheckBS = frm.IsNeedCheckBS;
            IsLimitBS = frm.IsLimitBS;           
            return true;
        }
   

        protected override string CheckBS(string UnJMFile, GenType TBFileType)
        {
            // The scratch database is "123.mdb", or "123.db3" when IsSpliteQB is set. It is
            // deleted before use, with errors ignored, and deleted again in the finally block.
            string TestFile = TBContext.TemplateTmpPath + "123.mdb";
            try
            {
                if (BasicDB.Instance.IsSpliteQB)
                {
                    TestFile = TBContext.TemplateTmpPath + "123.db3";
                }

                FileOpi.Delete(TestFile);
            }
            catch { }
            try
            {
                TBContext.FireInitProcessBar("准备校验标书", 0, 100, SowType.Dialog);

                string KBDir = TBContext.TemplateTmpKBPath;
                // The split folder is recreated empty on every call, so files from an earlier
                // check cannot mix in.
                if (Directory.Exists(KBDir)) Directory.Delete(KBDir, true);
                Directory.CreateDirectory(KBDir);
                KaiBiaoManage kbManage = new KaiBiaoManage(this.TBContext);
                //拆分标书
                string KBBSFile, KBYBBDir, KBYBBGuid, BSXSDXPath;
                try
                {
                    kbManage.SeparateBS(UnJMFile, KBDir, out KBBSFile, out KBYBBDir, out KBYBBGuid, out BSXSDXPath);
                    // For gtb, the check fails if the project holds any type-330 file but the
                    // split produced no bill file. The outer catch logs that specific message and
                    // replaces it with a generic one.
                    if (TBFileType == GenType.gtb)
                    {
                        string fileQDSql = "select BinFile,RealName,FileGuid,FileCatalog from TBFiles where FileType=330 ";//投标清单
                        DataView dvQD = this.TBContext.ProjectFileInfo.ExecuteDataView(fileQDSql);
                        if (dvQD.Count > 0 && !File.Exists(KBBSFile))
                        {
                            throw new Exception("标书文件存在问题:投标清单不存在，请重新生成标书！");
                        }
                    }

                }
                catch (Exception ex)
                {
                    Golobal.Log.Error("拆分标书出错", ex);
                    throw new Exception("标书文件存在问题!");
                }

                //校验投标清单与招标清单
                try
                {
                    // The bill comparison runs only when XMType and BiaoDuanType are both "1" and
                    // the bill file exists.
                    if (this.TBContext.ProjectFileInfo.CurrentProject.XMType == "1" && this.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType == "1" && File.Exists(KBBSFile))
                    {
                        CheckBSForm checkForm = new CheckBSForm();
                        checkForm.TBContext = this.TBContext;
                        string zbQDFile = TBContext.TemplateTmpPath + "招标工程量清单.xml";
                        int times = this.TBContext.ProjectFileInfo.ExecuteToInt("select max(ZBDYTimes) from TBFiles");
                        // The tender bill is the newest ZBDYTimes file of type "911", falling back
                        // to "99". It is written to a fixed temp name, replacing any earlier copy.
                        byte[] qdContent = this.TBContext.ProjectFileInfo.GetFileByFileType("911", times);
                        if (qdContent == null || qdContent.Length == 0)
                        {
                            qdContent = this.TBContext.ProjectFileInfo.GetFileByFileType("99", times);
                        }
                        if (File.Exists(zbQDFile)) File.Delete(zbQDFile);
                        File.WriteAllBytes(zbQDFile, qdContent);
                        checkForm.CheckBS(KBBSFile, zbQDFile, false, true, this.TBContext.DQInfo, "");
                    }
                }
                catch (Exception ex)
                {
                    Golobal.Log.Error("导入清单出错", ex);
                    throw new Exception("清单文件中存在问题!");
                }

                //导入标书基本信息和报价信息
                try
                {
                    kbManage.ImportBiaoShu(KBYBBDir, KBYBBGuid, TestFile);
                }
                catch (Exception ex)
                {
                    Golobal.Log.Error("导入标书出错", ex);
                    throw new Exception("标书文件中存在问题!");
                }

                // A non-empty message from CheckBSExtern is returned as the result unchanged.
                string BWMsg = CheckBSExtern(TestFile);
                if (!string.IsNullOrEmpty(BWMsg)) return BWMsg;

                return "";
            }
            catch (Exception ex)
            {
                // Every failure, including the wrapped ones above, becomes the returned message.
                return ex.Message;
            }
            finally
            {
                TBContext.FireProcessEnd();
                try { if (File.Exists(TestFile)) File.Delete(TestFile); }
                catch { }
            }
        }
    }
}
