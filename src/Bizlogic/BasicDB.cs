using System;
using System.Data;
using System.IO;

namespace TorveRex.Bizlogic.Common
{
    /// <summary>
    /// The basic data shipped beside the program (BasicData.xml): the software's area, the areas,
    /// the regions it opens, each region's settings and the opening-table definitions.
    /// </summary>
    public class BasicDB
    {
        private static readonly string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BasicData.xml");
        private static readonly DataSet data = Load();
        public static readonly BasicDB Instance = new BasicDB();

        public string Area, AreaAliasName, XSDCheckArea, EconZBFileFilter, EconTBFileFilter;
        public int DBVersion;
        public bool IsSpliteQB;

        private static DataSet Load()
        {
            DataSet ds = new DataSet();
            ds.ReadXml(dataFile);
            if (!ds.Tables.Contains("OpenRecord"))
                ds.Tables.Add("OpenRecord").Columns.AddRange(new[] { new DataColumn("GCBH"), new DataColumn("FileName"), new DataColumn("OpenTime") });
            return ds;
        }

        private BasicDB()
        {
            DataRow setting = data.Tables["Setting"].Rows[0];
            Area = setting["Area"].ToString();
            AreaAliasName = setting["AreaAliasName"].ToString();
            DBVersion = int.Parse(setting["DBVersion"].ToString());
            ReloadBasinInfo(GetSoftWareArea(Area, GetdvAreaSouse()));
        }

        public static DataView GetdvAreaSouse()
        {
            return new DataView(data.Tables["AreaList"]);
        }

        /// <summary>The region code of an area name; "" when the area is not listed.</summary>
        public static string GetSoftWareArea(string area, DataView dvArea)
        {
            foreach (DataRowView row in dvArea)
                if (row["AreaName"].ToString() == area) return row["SoftWareArea"].ToString();
            return "";
        }

        /// <summary>The regions whose projects this software opens.</summary>
        public DataView GetSoftWares()
        {
            return new DataView(data.Tables["SoftWareList"]);
        }

        public void RecordOpenProjectInfo(string gcbh, string fileName)
        {
            DataTable record = data.Tables["OpenRecord"];
            foreach (DataRow row in record.Select()) if (row["FileName"].ToString() == fileName) row.Delete();
            record.Rows.Add(gcbh, fileName, DateTime.Now.ToString("s"));
            data.WriteXml(dataFile);
        }

        /// <summary>Loads the settings of region dq.</summary>
        public void ReloadBasinInfo(string dq)
        {
            foreach (DataRow row in data.Tables["DQSetting"].Rows)
            {
                if (row["DQ"].ToString() != dq) continue;
                XSDCheckArea = row["XSDCheckArea"].ToString();
                IsSpliteQB = row["IsSpliteQB"].ToString() == "true";
                EconZBFileFilter = row["EconZBFileFilter"].ToString();
                EconTBFileFilter = row["EconTBFileFilter"].ToString();
            }
        }

        /// <summary>A copy of the opening-table definition rows of that area, region, section type and project type.</summary>
        public DataView GetKaiBiaoInfo(string area, string dq, string biaoDuanType, string xmType)
        {
            DataView dv = new DataView(data.Tables["KaiBiaoInfo"]);
            dv.RowFilter = string.Format("Area='{0}' and DQ='{1}' and BiaoDuanType='{2}' and XMType='{3}'", area, dq, biaoDuanType, xmType);
            return dv.ToTable().DefaultView;
        }
    }
}
