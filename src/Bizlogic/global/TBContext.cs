/*
 * Holds the session state that every TBForm shares: working paths derived from a root, the open
 * project's path, the BasicDB singleton, a region-specific ProjectFileInfo created by reflection,
 * and two progress events. PackProject writes the project database and a zip of saveData into one
 * password-protected zip. CloseProject packs the working copy under TemplatePath back into
 * ProjectFilePathName before clearing it. ZipManage wraps SharpZipLib's FastZip and treats a ""
 * password as none.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using AlvorioWinLib.Common;
using TorveRex.Bizlogic.Common;
using TorveRex.Bizlogic.ProcessEventArgs;
using Stubs;

namespace TorveRex.Bizlogic.@global
{
    /// <summary>
    /// The running program's session: working folders, the open project, its region class and
    /// the progress events.
    /// </summary>
    public class TBContext
    {
        public enum OCType { TB, Exchange }
        /// <summary>
        /// DoProcess always passes 0 and 100 as the range, so the value acts as a percentage.
        /// </summary>
        public delegate void ProcessHandler(string title, int min, int max, int value);
        public event ProcessHandler InitProcessBar;
        public event ProcessHandler DoProcess;

        public readonly string ProjectFilter = "投标工程文件(*.tbp)|*.tbp";
        public string FileTmpPath, TemplatePath, TemplateSavaPath, TemplateTmpPath, TemplateTmpKBPath;
        public string ProjectFilePathName;
        public ZipManage ZipFile = new ZipManage();
        public BasicDB BasicDB = BasicDB.Instance;
        public ProjectFileInfo ProjectFileInfo;
        public OCType OpenModel = OCType.TB;
        public AlvorioAllOneContext AlvorioAllOneContext = new AlvorioAllOneContext();
        public bool IsOpened, IsNoZGYS, CanExpQD;

        /// <param name="root">the folder holding the working folder and the unpack folder</param>
        public TBContext(string root)
        {
            FileTmpPath = Path.Combine(root, "unpack");
            TemplatePath = Path.Combine(root, "Template");
            TemplateSavaPath = Path.Combine(TemplatePath, "saveData");
            // The trailing separator is needed because callers append file names with +; for root
            // C:\r this gives C:\r\Template\tmp\, and GenBiaoShu appends 投标文件.zip to it.
            TemplateTmpPath = Path.Combine(TemplatePath, "tmp") + Path.DirectorySeparatorChar;
            TemplateTmpKBPath = Path.Combine(TemplateTmpPath, "KB");
            // Field initializers run before this body, so BasicDB is already set when Area reads
            // it. An Area of X loads TorveRex.Bizlogic.X.ProjectFileInfo. If Type.GetType cannot
            // find that type it returns null, and CreateInstance then throws.
            ProjectFileInfo = (ProjectFileInfo)Activator.CreateInstance(Type.GetType("TorveRex.Bizlogic." + Area + ".ProjectFileInfo"));
            ProjectFileInfo.context = this;
        }

        public string Area { get { return BasicDB.Area; } }

        /// <summary>
        /// Returns "" while no project is loaded.
        /// </summary>
        public string DQInfo { get { return ProjectFileInfo.CurrentProject == null ? "" : ProjectFileInfo.CurrentProject.DQInfo; } }

        public void FireInitProcessBar(string title, int min, int max, SowType type = SowType.Bar)
        {
            // The bar starts at min.
            if (InitProcessBar != null) InitProcessBar(title, min, max, min);
        }

        public void FireDoProcess(string title, int value)
        {
            if (DoProcess != null) DoProcess(title, 0, 100, value);
        }

        public void FireProcessEnd()
        {
            FireDoProcess("", 100);
        }

        /// <summary>Copies the style sheets shipped beside the program into TemplateTmpPath for the HTML pages.</summary>
        public void CopyTempCtyle()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Style");
            DirectoryOpi.Exists(TemplateTmpPath, true);
            // The file name is joined by concatenation, which relies on TemplateTmpPath's trailing
            // separator.
            foreach (string file in Directory.GetFiles(dir))
                File.Copy(file, TemplateTmpPath + Path.GetFileName(file), true);
        }

        /// <summary>Writes a project file in the format OpenProject reads: the database and a zip of saveData in the password archive.</summary>
        public void PackProject(string fileName, string dbFile, string saveDataDir)
        {
            // Builds the package in a scratch folder under FileTmpPath. The folder is deleted once
            // the outer zip is written.
            string dir = Path.Combine(FileTmpPath, "pack");
            DirectoryOpi.TruncateDirPath(dir, true);
            // The database is always stored under the fixed name Project.db3, whatever the source
            // file is called.
            File.Copy(dbFile, Path.Combine(dir, "Project.db3"));
            DirectoryOpi.Exists(saveDataDir, true);
            // saveData is zipped without a password first; that zip and Project.db3 then go into
            // the outer zip under the fixed password.
            ZipFile.ZipDir(saveDataDir, Path.Combine(dir, "saveData.zip"), "");
            ZipFile.ZipDir(dir, fileName, "AlvorioTB");
            Directory.Delete(dir, true);
        }

        /// <summary>Saves the open project back into its file and empties the working folder.</summary>
        public void CloseProject()
        {
            // Packing happens before the working folder is cleared, so the project's data is
            // already in the file. If packing throws, IsOpened stays true.
            PackProject(ProjectFilePathName, Path.Combine(TemplatePath, "Project.db3"), TemplateSavaPath);
            DirectoryOpi.TruncateDirPath(TemplatePath, true);
            IsOpened = false;
        }
    }

    public class ZipManage
    {
        public void UnZipFile(string zipFile, string dir, string password)
        {
            // A null password makes FastZip read the archive unencrypted, and the null filter
            // extracts every entry.
            new FastZip { Password = password == "" ? null : password }.ExtractZip(zipFile, dir, null);
        }

        public void ZipDir(string dir, string zipFile, string password)
        {
            // Recurses into subfolders, keeps empty folders such as an empty saveData, and stores
            // names as Unicode so Chinese file names survive.
            new FastZip { Password = password == "" ? null : password, CreateEmptyDirectories = true, UseUnicode = true }.CreateZip(zipFile, dir, true, null);
        }
    }
}
