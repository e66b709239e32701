/*
 * UI tests that drive MainForm through bill import and bid-file generation. Each test builds a
 * fresh context and packed project from Fixture and opens it with no message expected. It then
 * picks a node in the form's ListBox and presses buttons while UI.Run answers the modal windows.
 * Finally it checks the message texts, the grid's row count and the TBFiles rows stored. Generate
 * wraps the confirm dialog and the save dialog for the bid-file tests.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorveRex.Bizlogic.@global;
using TorveRex_PlugIn;
using Xunit;

namespace TorveRex.Tests
{
    public class BillAndBidFileTests
    {
        private static MainForm Open(TBContext ctx, string file)
        {
            MainForm main = new MainForm(file) { TBContext = ctx };
            // Opening must return true and show no message box. The form is shown only after that.
            Assert.Empty(UI.Run(() => Assert.True(main.OnPrepareOpen())));
            main.Show();
            return main;
        }

        private static void Choose(MainForm main, string node)
        {
            ListBox nodes = UI.All(main).OfType<ListBox>().Single();
            // The node is matched by its exact item text. Single throws on no match or on two
            // matches, so a renamed or duplicated node fails the test.
            nodes.SelectedIndex = Enumerable.Range(0, nodes.Items.Count).Single(i => nodes.GetItemText(nodes.Items[i]) == node);
        }

        private static System.Collections.Generic.List<string> Import(MainForm main, string bill)
        {
            Choose(main, "投标工程量清单");
            // The first item of the only ToolStrip is the import button. The bill path passed to
            // Run answers the file dialog its click opens.
            ToolStripItem add = UI.All(main).OfType<ToolStrip>().Single().Items[0];
            return UI.Run(add.PerformClick, bill);
        }

        private static int GridRows(MainForm main)
        {
            return UI.All(main).OfType<DataGridView>().Single().Rows.Count;
        }

        [Fact]
        public void AZlibBidBillFillsTheGridAndIsStoredWithTheProject()
        {
            TBContext ctx = Fixture.Context();
            string file = Fixture.Project(ctx, "dqyiwu"), bill = Fixture.Bill("2.0"), zlib = bill + ".z";
            // The bill is written through a zlib deflater into a ".z" file, so the import has to
            // decompress it before reading.
            using (var output = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(File.Create(zlib)))
                output.Write(File.ReadAllBytes(bill), 0, (int)new FileInfo(bill).Length);
            MainForm main = Open(ctx, file);

            Assert.Empty(Import(main, zlib));
            Assert.Equal(1, GridRows(main));
            // Two TBFiles rows of FileType 0 or 330 in this catalogue are expected after one
            // import.
            Assert.Equal(2, ctx.ProjectFileInfo.ExecuteToInt("select count(*) from TBFiles where FileType in (0,330) and FileCatalog='经济标'"));

            main.Close();
            // Reopening from the packed file shows the import was saved with the project, not only
            // held in the open form.
            main = Open(ctx, file);
            Choose(main, "投标工程量清单");
            Assert.Equal(1, GridRows(main));
            main.Close();
        }

        [Fact]
        public void ABidBillOfAnotherVersionFillsAndStoresNothing()
        {
            TBContext ctx = Fixture.Context();
            MainForm main = Open(ctx, Fixture.Project(ctx, "dqyiwu"));
            // The project's tender bill has version 2.0, so a 1.0 bid bill gives these two
            // messages in this order. The grid stays empty and nothing is stored.
            Assert.Equal(new[] { "请导入和招标对应的清单！！！", "请导入正确清单:导入清单失败，请联系系统管理员！" }, Import(main, Fixture.Bill("1.0")));
            Assert.Equal(0, GridRows(main));
            Assert.Equal(0, ctx.ProjectFileInfo.ExecuteToInt("select count(*) from TBFiles where FileType in (0,330) and FileCatalog='经济标'"));
            main.Close();
        }

        /// <summary>Generates the bid file from its node: the confirm dialog is checked by confirm, then OK, then the save dialog.</summary>
        private static System.Collections.Generic.List<string> Generate(TBContext ctx, string letter, string bidBill, string saveTo, System.Action<DataTable> confirm = null, System.Action prepare = null)
        {
            MainForm main = Open(ctx, Fixture.Project(ctx, "dqyiwu", letter, bidBill));
            // Runs after the project is open but before the node is chosen, so it can change the
            // open project's data.
            if (prepare != null) prepare();
            Choose(main, "生成投标文件");
            System.Action<Form> ok = dialog =>
            {
                if (confirm != null) confirm(((TorveRex.UI.GenBiaoShu.BiaoShuInfoConfirm)dialog).KBYLB);
                UI.Click(dialog, "确定");
                // When the dialog is still open after OK, because a check failed, Cancel closes it
                // so that Run can return.
                if (dialog.DialogResult == DialogResult.None) UI.Click(dialog, "取消");
            };
            // Answers go to modal windows in order: ok to the confirm dialog, then saveTo. With
            // saveTo null, a message box takes it as OK and a save dialog is cancelled.
            var messages = UI.Run(() => UI.Click(main, "生成投标文件"), ok, saveTo);
            main.Close();
            return messages;
        }

        [Fact]
        public void AgreeingValuesMakeACheckedBidFile()
        {
            TBContext ctx = Fixture.Context();
            string bidFile = Path.Combine(Fixture.NewDir(), "投标文件.zip");
            string[] rows = null;
            var messages = Generate(ctx, Fixture.Letter("1000", "365", "张三"), Fixture.Bill("2.0"), bidFile,
                kbylb => rows = kbylb.Rows.Cast<DataRow>().Select(r => r["key"] + "=" + r["value"] + r["keyExt"]).ToArray());
            Assert.Equal(new[] { "投标总价=1000元", "工期=365天", "项目经理=张三" }, rows);
            Assert.Equal(new[] { "投标文件已生成!" }, messages);
            Assert.True(File.Exists(bidFile));
        }

        [Fact]
        public void ALetterPriceThatDiffersFromTheBillIsShownAndTheDialogStays()
        {
            TBContext ctx = Fixture.Context();
            // The letter's price 999 differs from the bill's total of 1000, so only the mismatch
            // message is shown.
            var messages = Generate(ctx, Fixture.Letter("999", "365", "张三"), Fixture.Bill("2.0"), null);
            Assert.Equal(new[] { "投标总价与投标函中的不一致\r\n" }, messages);
        }

        [Fact]
        public void ABidBillWithoutTheBidPriceTableLeavesThePriceEmptyToBeChecked()
        {
            // The bill's root is not the standard root, and the test expects the same mismatch as
            // a differing price.
            var messages = Generate(Fixture.Context(), Fixture.Letter("1000", "365", "张三"), Fixture.Bill("2.0", root: "JingJiBiao"), null);
            Assert.Equal(new[] { "投标总价与投标函中的不一致\r\n" }, messages);
        }

        [Fact]
        public void WithoutABidBillASavedValueThatDiffersFromTheLetterIsStillShown()
        {
            TBContext ctx = Fixture.Context();
            var messages = Generate(ctx, Fixture.Letter("1000", "365", "张三"), null, null, prepare: () =>
            {
                // With no bid bill, the saved value 999 in TBYiLanBiao is compared with the
                // letter's 1000.
                ctx.ProjectFileInfo.CurrentProject.IsZGYS = 1;
                ctx.ProjectFileInfo.ExecuteNonQuery("insert into TBYiLanBiao (mc,Type,value,dw) values ('投标总价',0,'999','元')");
            });
            Assert.Equal(new[] { "投标总价与投标函中的不一致\r\n" }, messages);
        }

        [Fact]
        public void ABidBillOfAnotherProjectFailsTheCheck()
        {
            // The bill's project number YW-999 does not match the project's YW-001.
            var messages = Generate(Fixture.Context(), Fixture.Letter("1000", "365", "张三"), Fixture.Bill("2.0", "YW-999"), null);
            Assert.Equal(new[] { "清单文件中存在问题!" }, messages);
        }

        [Fact]
        public void AnEmptyOpeningTableValueStopsTheGeneration()
        {
            // An empty manager span in the letter stops generation with a single message.
            var messages = Generate(Fixture.Context(), Fixture.Letter("1000", "365", ""), Fixture.Bill("2.0"), null);
            Assert.Equal(new[] { "开标一览表中项目经理未填写!\r\n" }, messages);
        }
    }
}
