/*
 * UI tests of the form registered under "M_NewFile", which creates a project from a tender bill.
 * Each test fills the form's plain text boxes, clicks 新建 inside UI.Run, and checks the prompts,
 * the opened context and the files written. Together the tests cover a normal create with export,
 * a create from an empty tender file, and a refused create.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using TorveRex.Bizlogic;
using TorveRex.Bizlogic.@global;
using TorveRex_PlugIn;
using Xunit;

namespace TorveRex.Tests
{
    public class NewProjectTests
    {
        private static TBForm NewForm(TBContext ctx, params string[] texts)
        {
            // The form type is found by its key and built through its parameterless constructor.
            TBForm frm = (TBForm)Activator.CreateInstance(TBUIAttribute.GetUIType("M_NewFile"));
            frm.TBContext = ctx;
            frm.Show();
            // Only boxes of exactly TextBox type are taken, in tree order. The tests pass the
            // tender bill path, project name, project number and target file in that order.
            TextBox[] boxes = UI.All(frm).OfType<TextBox>().Where(t => t.GetType() == typeof(TextBox)).ToArray();
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            return frm;
        }

        [Fact]
        public void CreateOpensTheProjectAndExportsTheTenderBillWithTheRootRenamed()
        {
            TBContext ctx = Fixture.Context();
            string file = Path.Combine(Fixture.NewDir(), "新工程.tbp"), export = Path.Combine(Fixture.NewDir(), "导出.xml");
            TBForm frm = NewForm(ctx, Fixture.Bill("2.0", root: "JingJiBiao"), "义乌新工程", "YW-002", file);

            // Yes answers the export question, and the export path answers the save dialog that
            // follows.
            var messages = UI.Run(() => UI.Click(frm, "新建"), DialogResult.Yes, export);
            Assert.Equal(new[] { "是否需要导出工程量清单?" }, messages);
            XmlDocument doc = new XmlDocument();
            doc.Load(export);
            // The input bill's root was JingJiBiao, yet the export's root is the standard one.
            Assert.Equal("浙江省建设工程计价成果文件数据标准", doc.DocumentElement.Name);
            Assert.True(ctx.IsOpened);
            Assert.Equal("义乌新工程", ctx.ProjectFileInfo.CurrentProject.XiangMuMC);
            Assert.Equal("dqyiwu", ctx.DQInfo);

            // The main form opened by the create is closed, and the new file is reopened to check
            // that the tender bill (type "99") was stored in it.
            Application.OpenForms.OfType<MainForm>().Single().Close();
            MainForm main = new MainForm(file) { TBContext = ctx };
            Assert.Empty(UI.Run(() => Assert.True(main.OnPrepareOpen())));
            Assert.NotNull(ctx.ProjectFileInfo.GetFileByFileType("99", 0));
            main.Show();
            main.Close();
        }

        [Fact]
        public void CreateFromAnEmptyTenderBillOpensTheProjectWithoutTheExportOffer()
        {
            TBContext ctx = Fixture.Context();
            string zb = Path.Combine(Fixture.NewDir(), "招标.xml");
            File.WriteAllText(zb, "");
            TBForm frm = NewForm(ctx, zb, "义乌新工程", "YW-002", Path.Combine(Fixture.NewDir(), "新工程.tbp"));
            // The test switches the first combo box to its second entry. Then no message at all is
            // expected, not even the export offer.
            UI.All(frm).OfType<ComboBox>().First().SelectedIndex = 1;
            Assert.Empty(UI.Run(() => UI.Click(frm, "新建")));
            Assert.True(ctx.IsOpened);
            Application.OpenForms.OfType<MainForm>().Single().Close();
        }

        [Fact]
        public void CreateWithAnEmptyFieldIsRefused()
        {
            TBContext ctx = Fixture.Context();
            string file = Path.Combine(Fixture.NewDir(), "新工程.tbp");
            // With the second field empty the create is refused with one message, and no project
            // file is written.
            TBForm frm = NewForm(ctx, Fixture.Bill("2.0"), "", "YW-002", file);
            var messages = UI.Run(() => UI.Click(frm, "新建"));
            Assert.StartsWith("请选择招标工程量清单", Assert.Single(messages));
            Assert.False(File.Exists(file));
            frm.Close();
        }
    }
}
