using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Stubs;
using TorveRex_PlugIn;

namespace TorveRex.UI.GenBiaoShu
{
    /// <summary>
    /// Confirms the opening table KBYLB (key, value, unit) before the bid file is made; OK closes
    /// only when CompareTBBJ finds the values agree with the bid letter and the bill.
    /// </summary>
    public abstract class BiaoShuInfoConfirm : TBForm
    {
        public DataTable KBYLB;
        public List<string> lstPdfLinks;
        public bool IsRegistCert, IsNeedCheckBS, IsLimitBS;
        protected readonly HtmlBrowser webBrowser1 = new HtmlBrowser { Visible = false };
        protected readonly DataGridView dataGridView1 = new DataGridView { Dock = DockStyle.Top, Height = 200, AllowUserToAddRows = false, RowHeadersVisible = false };
        private readonly CheckBox chkCheckBS = new CheckBox { Text = "校验标书", Checked = true, Location = new Point(10, 218) };

        protected BiaoShuInfoConfirm()
        {
            Text = "投标信息确认";
            ClientSize = new Size(350, 260);
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "key", HeaderText = "名称", ReadOnly = true });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "value", HeaderText = "值", ReadOnly = true, Width = 150 });
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "keyExt", HeaderText = "单位", ReadOnly = true, Width = 60 });
            Button btnOK = new Button { Text = "确定", Location = new Point(180, 225) };
            Button btnCancel = new Button { Text = "取消", Location = new Point(265, 225), DialogResult = DialogResult.Cancel };
            btnOK.Click += (s, e) =>
            {
                dataGridView1.EndEdit();
                IsNeedCheckBS = chkCheckBS.Checked;
                if (CompareTBBJ()) DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { dataGridView1, chkCheckBS, btnOK, btnCancel, webBrowser1 });
            Load += BiaoShuInfoConfirm_Load;
        }

        protected abstract Dictionary<string, string[]> GetQDHashTable();

        public abstract bool CompareTBBJ();

        protected abstract Dictionary<string, string> GetDictionary();

        protected abstract void BiaoShuInfoConfirm_Load(object sender, System.EventArgs e);

        /// <summary>The bid letter's field for a key; "" when the key is not mapped.</summary>
        protected string GetHtmlAttribute(string key)
        {
            string attribute;
            return GetDictionary().TryGetValue(key, out attribute) ? attribute : "";
        }

        /// <summary>The bill's value for a key: the attribute path[1] of the node path[0].</summary>
        protected string GetQDAttributeValue(string key, XmlDocument doc, string[] path)
        {
            XmlNode node = doc.SelectSingleNode(path[0] + "/@" + path[1]);
            return node == null ? "" : node.Value;
        }
    }
}
