/*
 * Opens a packed project file. It extracts the file into the temporary folder, takes a working
 * copy of the project database, and refuses the file when its region does not match this
 * installation. It then moves the database and its saveData attachments into the template folder,
 * or keeps the ones left from the last session if the user chooses. Next it checks the database
 * version, writes attachment blobs held in TBFiles out under saveData and clears those columns,
 * and rewrites form XML files that carry a "bin" column. Finally it updates context flags and
 * records, and for XMType "1" it stores the tender bill's interface version, which the bill import
 * later compares against.
 */
using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using TorveRex.Bizlogic;
using TorveRex.Bizlogic.@global;
using TorveRex.Bizlogic.ECON;
using TorveRex.Bizlogic.Common;
using Alvorio.Data;
using TorveRex.Bizlogic.Entities;
using AlvorioWinLib.Common;

namespace TorveRex.Bizlogic.义乌
{
    /// <summary>
    /// Overrides only OpenProject. context, m_currentProject and ProjectFile are not declared here
    /// and come from the base ProjectFileInfo.
    /// </summary>
    public class ProjectFileInfo : TorveRex.Bizlogic.@global.ProjectFileInfo
    {        
        /// <summary>
        /// Returns false only when the region check fails, true when every step finishes, and
        /// otherwise lets the exception propagate. FileName is stored in the context before
        /// anything is extracted.
        /// </summary>
        public override bool OpenProject(string FileName)
        {
            try
            {
                this.context.FireInitProcessBar("打开工程", 0, 100);
                this.context.ProjectFilePathName = FileName;

                string SavaPath = this.context.FileTmpPath;
                // The scan below takes every top-level file in this folder, so the folder is reset
                // before extraction.
                DirectoryOpi.TruncateDirPath(SavaPath, true);
                try
                {
                    this.context.ZipFile.UnZipFile(FileName, SavaPath, "AlvorioTB");
                }
                catch (Exception ex)
                {
                    // Any extraction failure surfaces as a damaged-file message, with the real
                    // cause kept as the inner exception.
                    throw new Exception("文件已经损坏!", ex);
                }
                string ZipFile = "";
                string[] filenames = Directory.GetFiles(SavaPath);
                // A name containing ".zip" becomes the attachment archive, and a .db3 or .accdb
                // name becomes the project database. If several files match, the last one
                // enumerated wins.
                foreach (string name in filenames)
                {
                    int i = name.ToLower().IndexOf(".zip");
                    if (i > 0)
                    {
                        ZipFile = name;
                    }
                    else if (name.ToLower().EndsWith(".db3"))
                    {
                        ProjectFile = name;
                    }
                    else if (name.ToLower().EndsWith(".accdb"))
                    {
                        ProjectFile = name;
                    }
                }

                //修改文件名称，目的为了防止打开文件之前保存于该文件目录的数据被覆盖
                if (File.Exists(ProjectFile))
                {
                    // The copy gets a new GUID as its name and keeps the original extension, for
                    // example "<guid>.db3". From here on only the copy is used.
                    string newPrjFile = Path.Combine(Path.GetDirectoryName(ProjectFile), Guid.NewGuid().ToString() + Path.GetExtension(ProjectFile));
                    File.Copy(ProjectFile,newPrjFile);
                    ProjectFile = newPrjFile;
                }

                if (string.IsNullOrEmpty(ZipFile))
                {
                    // With no archive found, the path falls back to a saveData folder, which the
                    // directory branch further down copies.
                    ZipFile = SavaPath + "\\saveData";
                }


                // Reads the ProjectInfor row from the working copy. Its DBVersion, IsZGYS, GCBH
                // and XMType drive the later steps.
                CommonDataRow2<ProjectInfor> proRow = new ProjectDB2<ProjectInfor>(ProjectFile).GetCommonDataRow("ProjectInfor", new DataField("ID", typeof(string), 1));
                proRow.Init();
                this.m_currentProject = proRow.POCO_Entity;

                //验证区域匹配
                DataView dvArea = BasicDB.GetdvAreaSouse();
                string fileSofeArea = this.context.DQInfo;                      
                string cAreaName = BasicDB.GetSoftWareArea(this.context.Area, dvArea);
                string cAliasName = BasicDB.GetSoftWareArea(this.context.BasicDB.AreaAliasName, dvArea);
                DataView dvSoftware = this.context.BasicDB.GetSoftWares();
                dvSoftware.RowFilter = "SoftWare ='" + fileSofeArea + "'";
                // The file is refused only when DQInfo matches neither the area name nor the alias
                // name (ignoring case) and no SoftWare row carries that name.
                if (fileSofeArea.ToUpper() != cAreaName.ToUpper() && fileSofeArea.ToUpper() != cAliasName.ToUpper() && dvSoftware.Count <= 0)
                {                    
                    Golobal.Log.Error("此投标文件制作软件不能打开此文件，请选择对应的投标文件制作软件!");
                    string dqName = this.context.BasicDB.AreaAliasName;
                    // The message names the alias, or the Area when the alias is empty.
                    if (string.IsNullOrEmpty(dqName))
                    {
                        dqName = this.context.Area;
                    }
                    MsgBox.ShowInformation("此投标文件制作软件不能打开此文件，请选择【" + dqName + "】投标文件制作软件!");
                    this.context.FireDoProcess("", 100);
                    return false;
                }

                // From here SavaPath means the template folder, not the extraction folder.
                SavaPath = this.context.TemplatePath;
                DirectoryOpi.Exists(this.context.TemplateSavaPath, true);
                DirectoryOpi.Exists(this.context.TemplateTmpPath, true);

                // The target name is "Project" plus the database's extension, for example
                // "Project.db3".
                string toFile = "Project" + System.IO.Path.GetExtension(ProjectFile);
                this.context.FireDoProcess("打开工程", 40);
                // The template contents are replaced when no Project file exists there, or when
                // one exists and the user answers No. Answering Yes keeps the previous session's
                // database and attachments as they are.
                if (!File.Exists(SavaPath + "\\" + toFile) || (File.Exists(SavaPath + "\\" + toFile) && !MsgBox.ShowQuestionYesNo("系统非法关闭，是否打开上次的文件")))
                {

                    // The template folder is reset before the new database is moved in.
                    DirectoryOpi.TruncateDirPath(SavaPath, true);
                    File.Move(ProjectFile, SavaPath + "\\" + toFile);

                    // The archive is moved in as saveDate.zip, extracted into the saveData
                    // subfolder, and the zip is then deleted.
                    if (!string.IsNullOrEmpty(ZipFile) && ZipFile.ToLower().IndexOf(".zip") > 0)
                    {
                        if (FileOpi.Exists(ZipFile))
                        {
                            FileOpi.Delete(SavaPath + "\\" + "saveDate.zip");
                            File.Move(ZipFile, SavaPath + "\\" + "saveDate.zip");
                            try
                            {
                                this.context.ZipFile.UnZipFile(SavaPath + "\\saveDate.zip", SavaPath + "\\" + "saveData", "");

                                Application.DoEvents();
                                File.Delete(SavaPath + "\\" + "saveDate.zip");
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                        }
                    }
                    else if (Directory.Exists(ZipFile))
                    {
                        // With no archive, a saveData folder taken from the extraction is copied
                        // into the template folder instead.
                        DirectoryOpi.TruncateDirPath(SavaPath + "\\" + "saveData", false);
                        DirectoryOpi.Copy(ZipFile, SavaPath, true);
                    }
                }
                // In the Yes branch the working copy was never moved, so it is removed here.
                FileOpi.Delete(ProjectFile);


                this.context.FireDoProcess("检查工程文件版本", 60);
                // The path now points at the template copy, whether it was just moved in or kept
                // from the last session.
                ProjectFile = this.context.TemplatePath + "\\" + toFile;



                // The version read from the working copy is checked against the template file,
                // which in the Yes branch is the earlier session's database.
                CheckDBVersion(ProjectFile, m_currentProject.DBVersion);

                Alvorio.Data.DB db = new ProjectDB(ProjectFile).GetProjectDB();

                //创建子目录
                DirectoryOpi.Exists(this.context.TemplatePath + "\\" + "tmp", true);
                DirectoryOpi.Exists(this.context.TemplatePath + "\\" + "saveData" + "\\Tech", true);
                DirectoryOpi.Exists(this.context.TemplatePath + "\\" + "saveData" + "\\BIM", true);


                this.context.FireDoProcess("打开工程", 80);
                string sourceFilePath = SavaPath+"\\"+"saveData";
                // Rows come newest ZBDYTimes first.
                DataView dv = db.ExecuteDataView("select ID,FileName,RealName,FileGuid,BinFile,PDFFile from TBFiles order by ZBDYTimes desc");
                foreach (DataRowView dr in dv)
                {
                    // The target is saveData\<FileGuid>, or saveData itself when FileGuid is
                    // empty.
                    string fileToPath = string.IsNullOrEmpty(dr["FileGuid"].ToString()) ? sourceFilePath : sourceFilePath + "\\" + dr["FileGuid"].ToString();
                    // A row is skipped entirely when its folder or either RealName path resolves
                    // outside saveData. For example, a RealName of "..\a.txt" resolves one level
                    // up, so IsInDir returns false.
                    if (!IsInDir(sourceFilePath, fileToPath)
                        || !IsInDir(sourceFilePath, fileToPath + "\\" + dr["RealName"])
                        || !IsInDir(sourceFilePath, sourceFilePath + "\\" + dr["RealName"]))
                    {
                        continue;
                    }
                    DirectoryOpi.Exists(fileToPath, true);                    

                    // After a blob is written out, its column is set to null. On the next open
                    // that row then falls to the move branch or to nothing.
                    byte[] file = dr["BinFile"] as byte[];
                    //保存文件库中的文件
                    if (file != null && file.Length > 0)
                    {
                        string filename = fileToPath + "\\" + dr["RealName"];
                        File.WriteAllBytes(filename, file);
                        //清空文件记录的内容
                        ExecuteNonQuery("update TBFiles set BinFile=null where ID=" + dr["ID"]);
                    }
                    else if (!string.IsNullOrEmpty(dr["FileGuid"].ToString()) && !File.Exists(fileToPath + "\\" + dr["RealName"]) && File.Exists(sourceFilePath + "\\" + dr["RealName"]))
                    {
                        //1、因导入Excel工程量清单时文件位置放在saveData下面 ，需要转移至guid的目录下
                        FileOpi.Move(sourceFilePath + "\\" + dr["RealName"], fileToPath + "\\" + dr["RealName"]);
                    }


                    file = dr["PDFFile"] as byte[];
                    //保存文件库PDF文件
                    if (file != null && file.Length > 0)
                    {
                        // The PDF is saved beside the file with ".pdf" appended, so "a.docx" gives
                        // "a.docx.pdf".
                        string filename = fileToPath + "\\" + dr["RealName"] + ".pdf";
                        File.WriteAllBytes(filename, file);
                        //清空文件记录的内容
                        ExecuteNonQuery("update TBFiles set PDFFile=null where ID=" + dr["ID"]);
                    } 
                }

                #region 转换含二进制内容的表单文件
                dv = db.ExecuteDataView("select * from TBFileForm where DisplayType=11");
                foreach (DataRowView row in dv)
                {
                    string fileName = row["FileName"].ToString();
                    string fileCatalog = row["FileCatalog"].ToString();
                    // Single quotes are doubled, so names containing apostrophes still match
                    // literally.
                    int count = db.ExecuteToInt("select count(*) from TBFiles where RealName='" + fileName.Replace("'", "''") + "' and FileCatalog='" + fileCatalog.Replace("'", "''") + "'");
                    // A form is converted only when TBFiles has a matching row and both the
                    // catalog file path and the "<name>库" library folder stay under saveData.
                    if (count != 0
                        && IsInDir(sourceFilePath, sourceFilePath + "\\" + fileCatalog + "\\" + fileName)
                        && IsInDir(sourceFilePath, sourceFilePath + "\\" + fileName + "库"))
                    {
                        string libPath = sourceFilePath + "\\" + fileName + "库";
                        DirectoryOpi.Exists(libPath, true);
                        string xmlFile = sourceFilePath + "\\" + fileCatalog + "\\" + fileName;
                        if (!File.Exists(xmlFile))
                        {
                            // When the file is not in its catalog subfolder, the copy directly
                            // under saveData is used.
                            xmlFile = sourceFilePath + "\\" + fileName;
                        }
                        if (File.Exists(xmlFile))
                        {
                            try
                            {
                                DataTable table = new DataTable();
                                table.ReadXml(xmlFile);
                                // Only tables with a "bin" column are rebuilt. The result is
                                // written with its schema over the same XML file.
                                if (table.Columns.Contains("bin"))
                                {
                                    DataTable lhtTable = GetLHTTable(libPath, xmlFile);
                                    MemoryStream ms = new MemoryStream();
                                    lhtTable.WriteXml(ms, XmlWriteMode.WriteSchema);
                                    ms.Position = 0;
                                    byte[] content = new byte[ms.Length];
                                    ms.Read(content, 0, content.Length);
                                    File.WriteAllBytes(xmlFile, content);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                #endregion

                System.Threading.Thread.Sleep(2000);
                db.CloseConn();

                //更新汇总文件目录
                if (this.context.OpenModel == TorveRex.Bizlogic.@global.TBContext.OCType.Exchange)
                {
                    this.context.AlvorioAllOneContext.PushTBPrjPath(this.m_currentProject);
                    this.context.OpenModel = TBContext.OCType.TB;
                }
                //更新工程打开记录
                this.context.BasicDB.RecordOpenProjectInfo(this.m_currentProject.GCBH, FileName);

                //加载区域相关配置
                this.context.BasicDB.ReloadBasinInfo(this.context.DQInfo);

                this.context.IsOpened = true;
                //是否重新计费
                if (m_currentProject.IsZGYS == 1)
                    this.context.IsNoZGYS = false;
                else
                    this.context.IsNoZGYS = true;

                this.context.CanExpQD = true;
                #region 加载个性化报表
                this.context.CopyTempCtyle();
                if (context.ProjectFileInfo.CurrentProject.XMType == "1")
                {
                    // The tender bill is the newest ZBDYTimes file of type "911", or of type "99"
                    // when that one is empty.
                    int times = context.ProjectFileInfo.ExecuteToInt("select max(ZBDYTimes) from TBFiles");
                    byte[] file = context.ProjectFileInfo.GetFileByFileType("911", times);
                    if (file == null || file.Length == 0)
                    {
                        file = context.ProjectFileInfo.GetFileByFileType("99", times);
                    }
                    MemoryStream ms = new MemoryStream(file);
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(ms);
                    XmlNode jsxmNode = doc.SelectSingleNode("浙江省建设工程计价成果文件数据标准/建设项目信息表");
                    string version = "";
                    try
                    {
                        // A missing node or attribute leaves the version as "".
                        version = jsxmNode.Attributes["接口版本"].Value;
                    }
                    catch (Exception ex)
                    {
                        version = "";
                    }                   

                    // Any version other than "2.0", including "", selects area "64", and "2.0"
                    // selects "198". Either way the version is stored, and frmXMLQD later requires
                    // an imported bill to match it.
                    if (version != "2.0")
                    {                      
                        context.BasicDB.XSDCheckArea = "64";
                        context.ProjectFileInfo.SaveProjectExInfor("招标清单版本", version);
                    }
                    else
                    {
                        context.BasicDB.XSDCheckArea = "198";   
                        context.ProjectFileInfo.SaveProjectExInfor("招标清单版本", version);
                    }

                }
                #endregion
                this.context.FireDoProcess("打开成功", 100);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on every path, including the false return and thrown exceptions, so the
                // progress display always ends.
                this.context.FireProcessEnd();
            }
        }

        /// <summary>
        /// Both paths are resolved to full form and stripped of trailing separators. The result is
        /// true when they are equal or the path starts with the root plus a separator, ignoring
        /// case. For example, C:\t\saveData2\x is rejected under root C:\t\saveData because the
        /// separator must follow directly.
        /// </summary>
        private static bool IsInDir(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
