/*
 * Thin wrappers over MessageBox, Directory and File. Each MsgBox method shows a modal box with a
 * fixed caption and icon for its kind. DirectoryOpi clears, ensures and recursively copies
 * folders. FileOpi checks, deletes and moves single files.
 */
using System.IO;
using System.Windows.Forms;

namespace AlvorioWinLib.Common
{
    public static class MsgBox
    {
        public static void ShowInformation(string text)
        {
            MessageBox.Show(text, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool ShowQuestionYesNo(string text)
        {
            // Any answer other than Yes, including No, gives false.
            return MessageBox.Show(text, "询问", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public static void ShowError(string text)
        {
            MessageBox.Show(text, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowWarning(string text)
        {
            MessageBox.Show(text, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    public static class DirectoryOpi
    {
        /// <summary>Deletes the folder with its content; keep makes it again, empty.</summary>
        public static void TruncateDirPath(string dir, bool keep)
        {
            // The delete is recursive and is skipped when the folder is missing. With keep, the
            // folder is made again, empty.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (keep) Directory.CreateDirectory(dir);
        }

        public static bool Exists(string dir, bool create)
        {
            // With create false this is only a check. Otherwise the folder is made if missing, and
            // the result is read again afterwards.
            if (create && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Directory.Exists(dir);
        }

        /// <summary>Copies the folder with its content into toParent.</summary>
        public static void Copy(string dir, string toParent, bool overwrite)
        {
            // Separators become the platform's, and a trailing one is trimmed so that GetFileName
            // returns the last folder. For example, "a\b\" becomes "a/b" on Unix, gets the name
            // "b", and is copied to toParent/b.
            dir = dir.Replace('\\', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            string to = Path.Combine(toParent.Replace('\\', Path.DirectorySeparatorChar), Path.GetFileName(dir));
            Directory.CreateDirectory(to);
            // Only this level's files are copied here. With overwrite false, File.Copy throws if
            // the target file exists. Subfolders recurse with the new folder as their parent.
            foreach (string file in Directory.GetFiles(dir)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite);
            foreach (string sub in Directory.GetDirectories(dir)) Copy(sub, to, overwrite);
        }
    }

    public static class FileOpi
    {
        public static bool Exists(string file)
        {
            return File.Exists(file);
        }

        public static void Delete(string file)
        {
            // A missing file is not an error.
            if (File.Exists(file)) File.Delete(file);
        }

        public static void Move(string from, string to)
        {
            // File.Move throws when the target already exists.
            File.Move(from, to);
        }
    }
}
