/*
 * Holds the open project's database path and file library and gives callers query helpers and file
 * lookups over them. Each query opens a fresh connection on ProjectFile through Run and closes it
 * afterwards, so ProjectFile and context must be set before any helper is used. A file is a
 * TBFiles row whose content is either its BinFile blob or a file named RealName in a folder named
 * by FileGuid under context.TemplateSavaPath. SaveFile reuses a matching row's guid or inserts a
 * new row, then copies the file into that folder.
 */
using System;
using System.Data;
using System.IO;
using Alvorio.Data;
using TorveRex.Bizlogic.Entities;

namespace TorveRex.Bizlogic.@global
{
    /// <summary>
    /// The open project: its database in the working folder and its file library in saveData.
    /// Each region opens projects with its own subclass.
    /// </summary>
    public abstract class ProjectFileInfo
    {
        public TBContext context;
        /// <summary>
        /// Path of the database that every helper below opens on each call.
        /// </summary>
        public string ProjectFile;
        protected ProjectInfor m_currentProject;

        public ProjectInfor CurrentProject { get { return m_currentProject; } }

        public abstract bool OpenProject(string FileName);

        public void CheckDBVersion(string file, int version)
        {
            // Only a newer file is refused: a file version of 5 with software version 4 throws,
            // while equal or older versions pass.
            if (version > context.BasicDB.DBVersion)
                throw new Exception("工程文件" + Path.GetFileName(file) + "的版本高于软件的版本，请升级软件后再打开!");
        }

        private T Run<T>(Func<DB, T> action)
        {
            DB db = new DB(ProjectFile);
            // The connection is closed in finally, so it is released even when the action throws.
            try { return action(db); }
            finally { db.CloseConn(); }
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            return Run(db => db.ExecuteNonQuery(sql, values));
        }

        public DataView ExecuteDataView(string sql, params object[] values)
        {
            return Run(db => db.ExecuteDataView(sql, values));
        }

        public int ExecuteToInt(string sql, params object[] values)
        {
            return Run(db => db.ExecuteToInt(sql, values));
        }

        public byte[] GetFileByFileType(string fileType, int times)
        {
            string fileName;
            return GetFileByFileType(fileType, out fileName, times);
        }

        /// <summary>The content of the file of that type and tender issue, from its blob or from saveData; null when none.</summary>
        public byte[] GetFileByFileType(string fileType, out string fileName, int times)
        {
            fileName = "";
            // If several rows share a type and issue, only the first returned is used.
            DataView dv = ExecuteDataView("select BinFile,RealName,FileGuid from TBFiles where FileType=? and ZBDYTimes=?", fileType, times);
            if (dv.Count == 0) return null;
            fileName = dv[0]["RealName"].ToString();
            byte[] content = dv[0]["BinFile"] as byte[];
            // An empty blob, such as one cleared after extraction, falls back to the saveData
            // copy.
            if (content != null && content.Length > 0) return content;
            // For example, guid ab12 and name bill.xml give TemplateSavaPath\ab12\bill.xml.
            string path = Path.Combine(context.TemplateSavaPath, dv[0]["FileGuid"].ToString(), fileName);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>The path of a form's file in saveData, or of its copy in TemplateTmpPath; "" when none.</summary>
        public string GetFile(string fileName, string fileCatalog, bool copyToTmp)
        {
            // When several rows match a name and catalog, the first in FileType order wins.
            DataView dv = ExecuteDataView("select FileGuid from TBFiles where RealName=? and FileCatalog=? order by FileType", fileName, fileCatalog);
            if (dv.Count == 0) return "";
            string path = Path.Combine(context.TemplateSavaPath, dv[0]["FileGuid"].ToString(), fileName);
            if (!File.Exists(path)) return "";
            if (!copyToTmp) return path;
            Directory.CreateDirectory(context.TemplateTmpPath);
            // TemplateTmpPath is joined by plain concatenation, so it must end with a separator;
            // an earlier copy is overwritten.
            File.Copy(path, context.TemplateTmpPath + fileName, true);
            return context.TemplateTmpPath + fileName;
        }

        /// <summary>Stores a file in saveData under the TBFiles row of that name, catalog and type.</summary>
        public void SaveFile(string fileName, string fileCatalog, string path, string fileType, string fileGuid)
        {
            DataView dv = ExecuteDataView("select FileGuid from TBFiles where RealName=? and FileCatalog=? and FileType=?", fileName, fileCatalog, fileType);
            if (dv.Count > 0)
            {
                // An existing row's guid overrides the one passed in, and no new row is added.
                fileGuid = dv[0]["FileGuid"].ToString();
            }
            else
            {
                if (string.IsNullOrEmpty(fileGuid)) fileGuid = Guid.NewGuid().ToString();
                // New rows use fileName as both FileName and RealName and tender issue 0.
                ExecuteNonQuery("insert into TBFiles (FileName,RealName,FileGuid,FileType,FileCatalog,ZBDYTimes) values (?,?,?,?,?,0)",
                    fileName, fileName, fileGuid, fileType, fileCatalog);
            }
            string dir = Path.Combine(context.TemplateSavaPath, fileGuid);
            Directory.CreateDirectory(dir);
            File.Copy(path, Path.Combine(dir, fileName), true);
        }

        public void SaveProjectExInfor(string key, string value)
        {
            // In SQLite, the old row is replaced only when Key has a unique constraint.
            ExecuteNonQuery("insert or replace into ProjectInforEx (Key,Value) values (?,?)", key, value);
        }

        public string GetProjectInforEx(string key)
        {
            DataView dv = ExecuteDataView("select Value from ProjectInforEx where Key=?", key);
            // A missing key and a stored empty value both give "".
            return dv.Count == 0 ? "" : dv[0][0].ToString();
        }

        /// <summary>The form table of xmlFile with each row's bin filled from its file (column FileName) in the library folder.</summary>
        public DataTable GetLHTTable(string libPath, string xmlFile)
        {
            DataTable table = new DataTable();
            table.ReadXml(xmlFile);
            foreach (DataRow row in table.Rows)
            {
                string file = Path.Combine(libPath, row["FileName"].ToString());
                // The table must have a bin column or this assignment throws; rows whose file is
                // missing keep their bin unchanged.
                if (File.Exists(file)) row["bin"] = Convert.ToBase64String(File.ReadAllBytes(file));
            }
            return table;
        }
    }
}
