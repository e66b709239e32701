/*
 * Tests of MainForm.OnPrepareOpen on a packed project. The first opens, checks the unpacked files
 * and values, closes, then reopens to show the close saved the project back. The second checks
 * that a project of another region is refused with one message.
 */
using System.IO;
using TorveRex.Bizlogic.@global;
using TorveRex_PlugIn;
using Xunit;

namespace TorveRex.Tests
{
    public class OpenProjectTests
    {
        private static bool Open(TBContext ctx, string file, out MainForm main)
        {
            main = new MainForm(file) { TBContext = ctx };
            // The form is returned through main so the caller can show and close it after a
            // successful open.
            return main.OnPrepareOpen();
        }

        [Fact]
        public void OpenWritesTheLibraryReadsTheTenderVersionAndCloseSavesBack()
        {
            TBContext ctx = Fixture.Context();
            string file = Fixture.Project(ctx, "dqyiwu");
            MainForm main = null;
            Assert.Empty(UI.Run(() => Assert.True(Open(ctx, file, out main))));

            // The letter's blob is written to a folder named by its FileGuid, "letter", and after
            // this no TBFiles row keeps a BinFile.
            string letter = Path.Combine(ctx.TemplateSavaPath, "letter", "投标函.html");
            Assert.Contains("EP_投标报价", File.ReadAllText(letter));
            Assert.Equal(0, ctx.ProjectFileInfo.ExecuteToInt("select count(*) from TBFiles where BinFile is not null"));
            Assert.Equal("2.0", ctx.ProjectFileInfo.GetProjectInforEx("招标清单版本"));
            Assert.Equal("198", ctx.BasicDB.XSDCheckArea);

            main.Show();
            main.Close();
            // Close removes the working Project.db3. Reopening still brings back the letter, so
            // the close packed it back into the file.
            Assert.False(File.Exists(Path.Combine(ctx.TemplatePath, "Project.db3")));
            Assert.Empty(UI.Run(() => Assert.True(Open(ctx, file, out main))));
            Assert.True(File.Exists(letter));
            Assert.Equal("2.0", ctx.ProjectFileInfo.GetProjectInforEx("招标清单版本"));
        }

        [Fact]
        public void AProjectOfAnotherRegionIsRefused()
        {
            TBContext ctx = Fixture.Context();
            string file = Fixture.Project(ctx, "dqhangzhou");
            MainForm main = null;
            var messages = UI.Run(() => Assert.False(Open(ctx, file, out main)));
            // A project of region dqhangzhou returns false with exactly one message.
            Assert.StartsWith("此投标文件制作软件不能打开此文件，请选择【义乌】", Assert.Single(messages));
        }
    }
}
