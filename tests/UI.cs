/*
 * Test helpers. UI.Run starts a 100 ms WinForms timer and then runs the action. While the action
 * sits in a modal loop, that loop pumps the timer. Each tick finds every newly shown modal form
 * and answers it with the next queued answer. Fixture writes fresh temp folders, XML bills, HTML
 * letters and packed project files. Parallel tests are turned off because Run scans
 * Application.OpenForms, which all tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Alvorio.Data;
using TorveRex.Bizlogic.@global;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveRex.Tests
{
    /// <summary>Answers the modal windows that open while an action runs, as a user would.</summary>
    static class UI
    {
        /// <summary>
        /// Each modal window takes the next answer: a message box a DialogResult (OK when none is
        /// left), a file dialog a path (cancelled when none), another window an Action&lt;Form&gt;.
        /// Returns the texts of the message boxes.
        /// </summary>
        public static List<string> Run(Action action, params object[] answers)
        {
            List<string> messages = new List<string>();
            // A form stays open across several ticks, so the set makes sure each one is answered
            // only once.
            HashSet<Form> seen = new HashSet<Form>();
            int next = 0;
            // A WinForms timer ticks on the UI thread only while messages are pumped, that is,
            // inside a modal loop opened by the action.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The list is copied because answering can close forms and change OpenForms during
                // the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Modal || !form.Visible || !seen.Add(form)) continue;
                    // Every modal window uses up one answer, message boxes included. For example,
                    // with answers (ok, path), the first window takes ok and the second takes
                    // path.
                    object answer = next < answers.Length ? answers[next++] : null;
                    // A form with a private msgbox_text field counts as a message box, and its
                    // text is recorded.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        messages.Add((string)text.GetValue(form));
                        // Setting DialogResult closes the modal box. An answer that is not a
                        // DialogResult, such as a path or null, becomes OK.
                        form.DialogResult = answer as DialogResult? ?? DialogResult.OK;
                    }
                    else if (answer is string path)
                    {
                        // A file dialog gets the path in its first plain editable ComboBox. The
                        // Open or Save click is posted so it runs after this tick returns.
                        All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = path;
                        Button button = All(form).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save");
                        form.BeginInvoke((Action)button.PerformClick);
                    }
                    else if (answer is Action<Form> act)
                    {
                        // The action is posted as well, so it runs on the UI thread outside the
                        // timer handler.
                        form.BeginInvoke(act, form);
                    }
                    else
                    {
                        // A window with no answer left, or with an answer of another kind, is
                        // cancelled.
                        form.DialogResult = DialogResult.Cancel;
                    }
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Disposing in finally keeps a failed action from leaving a timer that answers the
                // windows of later tests.
                timer.Dispose();
            }
            return messages;
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                // Depth-first, with each parent before its children.
                foreach (Control child in All(control)) yield return child;
            }
        }

        public static void Click(Control parent, string text)
        {
            // First throws when no button has that text.
            All(parent).OfType<Button>().First(b => b.Text == text).PerformClick();
        }
    }

    /// <summary>Bills, bid letters and project files made by hand in a folder of a test's own.</summary>
    static class Fixture
    {
        public static string NewDir()
        {
            // Each call makes a new unique folder under temp/tbtest, so tests never share files.
            string dir = Path.Combine(Path.GetTempPath(), "tbtest", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static TBContext Context()
        {
            return new TBContext(NewDir());
        }

        public static string Bill(string version, string bh = "YW-001", string total = "1000", string root = "浙江省建设工程计价成果文件数据标准")
        {
            string file = Path.Combine(NewDir(), "清单.xml");
            // The root holds a project info element with number, name and interface version, and a
            // bid price element with the total. Defaults are YW-001, a total of 1000 and the
            // standard root.
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><" + root + "><建设项目信息表 项目编号=\"" + bh + "\" 项目名称=\"义乌测试工程\" 接口版本=\"" + version
                + "\" /><建设项目投标报价信息表 投标总价=\"" + total + "\" /></" + root + ">");
            return file;
        }

        /// <summary>A project file as a user's saved one: the tender bill (99) and the bid letter (a blob with a FileGuid) in the database, other files in the saveData zip.</summary>
        public static string Project(TBContext ctx, string dq, string letter = null, string bidBill = null)
        {
            string dir = NewDir(), saveData = Path.Combine(dir, "saveData"), db3 = Path.Combine(dir, "Project.db3");
            Directory.CreateDirectory(saveData);
            DB db = new DB(db3);
            // The schema comes from Project.sql next to the test assembly, and a single
            // ProjectInfor row carries the region dq.
            db.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Project.sql")));
            db.ExecuteNonQuery("insert into ProjectInfor (ID,GCBH,XiangMuMC,XMType,BiaoDuanType,IsZGYS,UseZBTempCode,DBVersion,DQInfo) values (1,'YW-001','义乌测试工程','1','1',0,'',1,?)", dq);
            db.ExecuteNonQuery("insert into TBFiles (FileName,RealName,FileGuid,FileType,FileCatalog,ZBDYTimes,BinFile) values ('招标清单.xml','招标清单.xml','',99,'',0,?)", File.ReadAllBytes(Bill("2.0")));
            db.ExecuteNonQuery("insert into TBFileForm values ('投标函.html','商务标',1,1)");
            db.ExecuteNonQuery("insert into TBFiles (FileName,RealName,FileGuid,FileType,FileCatalog,ZBDYTimes,BinFile) values ('投标函.html','投标函.html','letter',0,'商务标',0,?)",
                System.Text.Encoding.UTF8.GetBytes(letter ?? Letter("1000", "365", "张三")));
            // A bid bill gets a content-less TBFiles row (type 330). Its file is placed under
            // saveData in a folder named by its FileGuid, "bill".
            if (bidBill != null)
            {
                db.ExecuteNonQuery("insert into TBFiles (FileName,RealName,FileGuid,FileType,FileCatalog,ZBDYTimes) values ('投标原始清单','投标原始清单','bill',330,'经济标',0)");
                Directory.CreateDirectory(Path.Combine(saveData, "bill"));
                File.Copy(bidBill, Path.Combine(saveData, "bill", "投标原始清单"));
            }
            // The connection is closed before the database file is packed with saveData into the
            // project file.
            db.CloseConn();
            string file = Path.Combine(dir, "工程.tbp");
            ctx.PackProject(file, db3, saveData);
            return file;
        }

        public static string Letter(string price, string days, string manager)
        {
            // Price and duration are value attributes of inputs, and the manager is the text of a
            // span.
            return "<html><body><input id=\"EP_投标报价\" value=\"" + price + "\"/><input id=\"EP_工期\" value=\"" + days + "\"/><span id=\"EP_项目经理\">" + manager + "</span></body></html>";
        }
    }
}
