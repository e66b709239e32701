/*
 * Imports a user's bill of quantities into the current node. toolAdd_Click lets the user pick a
 * file with an extension chosen by XMType, tries to decompress it, copies it to a node-named temp
 * XML, and lists its project entries through InitDataGrid. Only then does it store both the node
 * file and the input file as project files. For XMType "1", InitDataGrid also requires the bill's
 * interface version to equal the one recorded when the project was opened, and it sets
 * XSDCheckArea to match.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Xml;
using TorveRex.Bizlogic;
using DelSole.DotZLibCompressor;
using TorveRex.Bizlogic.@global;
using AlvorioWinLib.Common;

namespace TorveRex.UI.DQValteTix
{
    [TBUIAttribute("3", true)]
    public class frmXMLQD : TorveRex_UI.QDManage.frmXMLQD
    {
        protected override void toolAdd_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "导入工程量清单";
            string fileFilter = "";
            // XMType "2" uses sltb, "3" uses gltb, and any other value uses the region's
            // EconTBFileFilter.
            switch (this.TBContext.ProjectFileInfo.CurrentProject.XMType)
            {
                case "2":
                    fileFilter = "sltb";
                    break;
                case "3":
                    fileFilter = "gltb";
                    break;
                default:
                    fileFilter = this.TBContext.BasicDB.EconTBFileFilter;
                    break;
            }
            ofd.Filter = "清单文件(*." + fileFilter + ")|*." + fileFilter;
            ofd.Multiselect = false;
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                filePath = ofd.FileName;   
                try
                {
                    //解密DMF 解压转换为 XML 处理                  
                    string decompressFileName = this.TBContext.TemplateTmpPath + "解密清单.xml";
                    // Decompression is tried on every file. On success, filePath points at the
                    // decompressed temp XML, so the copy saved below as "投标原始清单" is that
                    // decompressed content. On failure, the chosen file is used as it is.
                    try
                    {
                        DotZLib.Decompress(filePath, decompressFileName);
                        filePath = decompressFileName;
                    }
                    catch
                    {
                        //执行出错，非DMF格式跳过
                        
                    }

                    //用户工程量清单
                    string nodeFile = this.TBContext.TemplateTmpPath + this.OpenNodeName + ".xml";
                    if (File.Exists(filePath))
                    {
                        // The copy overwrites any earlier node file.
                        File.Copy(filePath, nodeFile, true);
                    }

                    // This runs before both SaveFile calls, so an exception here skips both saves
                    // and ClearGenPDF.
                    InitDataGrid(nodeFile);

                    this.TBContext.ProjectFileInfo.SaveFile(this.OpenNodeName,this.FileCatalog,nodeFile,"0","");
                    this.TBContext.ProjectFileInfo.SaveFile("投标原始清单", this.FileCatalog, filePath, "330", "");

                    ClearGenPDF();

                }
                catch (Exception ex)
                {
                    // On failure filePath is cleared. The user sees InitDataGrid's generic
                    // message, because InitDataGrid wraps every error.
                    filePath = "";
                    Golobal.Log.Error("接受清单出错", ex);
                    MsgBox.ShowError("请导入正确清单:"+ex.Message);
                }
            }

        }

        protected override void InitDataGrid(string filePath)
        {       
            // A missing file is not an error: the grid is cleared and the method returns.
            if (!File.Exists(filePath))
            {
                dgvList.DataSource = null;
                dgvList.ClearSelection();
                return;
            }
            try
            {


                string version="";

                // The table is created once and reused, and its rows are cleared on each later
                // load.
                if (dt== null)
                {
                    dt = new DataTable("List");
                    dt.Columns.Add(new DataColumn("XH"));
                    dt.Columns.Add(new DataColumn("BH"));
                    dt.Columns.Add(new DataColumn("Name"));
                }
                else
                {
                    dt.Clear();
                }                
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(filePath);

                if (this.TBContext.ProjectFileInfo.CurrentProject.XMType == "1")
                {
                    // At least one 建设项目信息表 node under the root element is required.
                    if (doc.SelectNodes("浙江省建设工程计价成果文件数据标准/建设项目信息表").Count == 0)
                    {
                        throw new Exception("导入清单存在问题，请确认后重新导入！");
                    }
                    else
                    {
                        XmlNode jsxmNode;
                        try
                        {
                            jsxmNode = doc.SelectSingleNode("浙江省建设工程计价成果文件数据标准/建设项目信息表");
                            if (jsxmNode != null)
                            {
                                // A node without the attribute throws here, and the catch turns
                                // that into version "".
                                version = jsxmNode.Attributes["接口版本"].Value;
                            }
                        }
                        catch (Exception ex)
                        {
                            version = "";
                        }

                        // The imported bill must carry the same interface version recorded from
                        // the tender when the project was opened; otherwise the grid is left empty,
                        // nothing is filled and the import fails, so the bill is not stored.
                        string zbtbversion = this.TBContext.ProjectFileInfo.GetProjectInforEx("招标清单版本");
                        if (zbtbversion != version)
                        {                           
                            MsgBox.ShowWarning("请导入和招标对应的清单！！！");
                            throw new Exception("请导入和招标对应的清单！！！");
                        }

                        // This uses the same mapping as project open: "2.0" selects "198", and
                        // anything else selects "64".
                        if (version != "2.0")
                        {
                            this.TBContext.BasicDB.XSDCheckArea = "64";
                        }
                        else
                        {
                            this.TBContext.BasicDB.XSDCheckArea = "198";
                        }


                    }

                    int xh=0;
                    // Rows are numbered from 1 in document order. Both attributes are required,
                    // and a missing one fails the whole import.
                    foreach (XmlNode xmNode in doc.SelectNodes("浙江省建设工程计价成果文件数据标准/建设项目信息表"))
                    {
                        xh++;
                        DataRow dr = dt.NewRow();
                        dr["XH"] = xh.ToString();
                        dr["BH"] = xmNode.Attributes["项目编号"].Value;
                        dr["Name"] = xmNode.Attributes["项目名称"].Value;
                        dt.Rows.Add(dr);
                    }
                }
                
                // For XMType other than "1", the grid is bound to the emptied table.
                dgvList.AutoGenerateColumns = false;
                dgvList.DataSource = dt;
                dgvList.ClearSelection();                
            }
            catch (Exception ex)
            {
                Golobal.Log.Error("导入清单失败：" + ex.Message, ex);
                // Every failure, including a version mismatch, is rethrown with this fixed text.
                // The original error survives only in the log.
                throw new Exception("导入清单失败，请联系系统管理员！");
            }
        }

        
    }
}
