/*
 * Holds one ProjectInfor row; when CommonDataRow2 fills it by column name, a NULL string column
 * keeps its "" default.
 */
namespace TorveRex.Bizlogic.Entities
{
    /// <summary>The row of the project database's ProjectInfor table.</summary>
    public class ProjectInfor
    {
        public string GCBH { get; set; } = "";
        public string XiangMuMC { get; set; } = "";
        public string XMType { get; set; } = "";
        public string BiaoDuanType { get; set; } = "";
        public int IsZGYS { get; set; }
        public string UseZBTempCode { get; set; } = "";
        public int DBVersion { get; set; }
        public string DQInfo { get; set; } = "";
    }
}
