using System.Data;
using System.IO;
using System.Linq;
using Alvorio.Data;

namespace TorveRex.Bizlogic.@global.BiaoShuManage
{
    /// <summary>Reads an un-encrypted bid file: a zip of the bid bill and a {guid} folder holding the opening table KBYLB.xml.</summary>
    public class KaiBiaoManage
    {
        private readonly TBContext context;

        public KaiBiaoManage(TBContext context)
        {
            this.context = context;
        }

        /// <summary>Unpacks the bid file into dir; bsFile is "" when it holds no bill. The bid file holds no schema, so xsdPath is "".</summary>
        public void SeparateBS(string file, string dir, out string bsFile, out string kbDir, out string kbGuid, out string xsdPath)
        {
            context.ZipFile.UnZipFile(file, dir, "");
            bsFile = Directory.GetFiles(dir).FirstOrDefault() ?? "";
            kbDir = Directory.GetDirectories(dir).Single();
            kbGuid = Path.GetFileName(kbDir);
            xsdPath = "";
        }

        /// <summary>Imports the opening table of the {guid} folder into a new SQLite file.</summary>
        public void ImportBiaoShu(string kbDir, string kbGuid, string testFile)
        {
            DataTable table = new DataTable();
            table.ReadXml(Path.Combine(kbDir, "KBYLB.xml"));
            DB db = new DB(testFile);
            try
            {
                db.ExecuteNonQuery("create table KBYLB ([key] text, value text, keyExt text)");
                foreach (DataRow row in table.Rows)
                    db.ExecuteNonQuery("insert into KBYLB ([key],value,keyExt) values (?,?,?)", row["key"], row["value"], row["keyExt"]);
            }
            finally
            {
                db.CloseConn();
            }
        }
    }
}
