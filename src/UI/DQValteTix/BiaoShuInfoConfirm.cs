/*
 * Lets the user confirm the values that summarise a bid for this regional variant, and checks them
 * against the source documents. The load handler fills the shared KBYLB table in one of two ways:
 * from rows saved in TBYiLanBiao, or from definitions whose values are read from the bid letter
 * page in webBrowser1 or from the type "330" bill XML. It then shows the table in a grid.
 * CompareTBBJ later reads the same two sources again and reports every key whose KBYLB value
 * differs, using the Attribute column that the load handler adds. GetQDHashTable and GetDictionary
 * supply per-project key mappings chosen by XMType, BiaoDuanType, DQInfo and UseZBTempCode.
 */
namespace TorveRex.UI.DQValteTix
{
    using TorveRex.Bizlogic;
    using TorveRex.UI.GenBiaoShu;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;

    public class BiaoShuInfoConfirm : TorveRex.UI.GenBiaoShu.BiaoShuInfoConfirm
    {
        /// <summary>
        /// Maps a key label to a two-element array holding a location in the bill XML and a field
        /// name; CompareTBBJ passes that array to GetQDAttributeValue. Only the three XMType values
        /// "1", "2" and "3" combined with BiaoDuanType "1" add entries. Any other combination
        /// returns an empty dictionary, so CompareTBBJ checks no row against the bill.
        /// </summary>
        protected override Dictionary<string, string[]> GetQDHashTable()
        {
            Dictionary<string, string[]> dictionary = new Dictionary<string, string[]>();
            if ((this.TBContext.ProjectFileInfo.CurrentProject.XMType == "1") && (this.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType == "1"))
            {
                // When DQInfo lowercases to "dqyiwu", the locations start at the Chinese root
                // element name instead of "JingJiBiao"; the field names are the same in both cases
                // except "投标总价" in this XMType "1" branch.
                if (this.TBContext.DQInfo.ToLower() == "dqyiwu")
                {
                    dictionary.Add("投标总价", new string[] { "浙江省建设工程计价成果文件数据标准/建设项目投标报价信息表", "投标总价" });
                }
                else
                {
                    dictionary.Add("投标总价", new string[] { "JingJiBiao/TouBiaoXx", "Tbzj" });
                }
            }
            else if ((this.TBContext.ProjectFileInfo.CurrentProject.XMType == "2") && (this.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType == "1"))
            {
                if (this.TBContext.DQInfo.ToLower() == "dqyiwu")
                {
                    dictionary.Add("投标总价", new string[] { "浙江省建设工程计价成果文件数据标准", "Tbzj" });
                    dictionary.Add("工期", new string[] { "浙江省建设工程计价成果文件数据标准", "Gq" });
                    dictionary.Add("项目经理", new string[] { "浙江省建设工程计价成果文件数据标准", "Xmjl" });
                    dictionary.Add("投标保证金", new string[] { "浙江省建设工程计价成果文件数据标准", "Tbbzj" });
                }
                else
                {
                    dictionary.Add("投标总价", new string[] { "JingJiBiao", "Tbzj" });
                    dictionary.Add("工期", new string[] { "JingJiBiao", "Gq" });
                    dictionary.Add("项目经理", new string[] { "JingJiBiao", "Xmjl" });
                    dictionary.Add("投标保证金", new string[] { "JingJiBiao", "Tbbzj" });
                }
            }
            else if ((this.TBContext.ProjectFileInfo.CurrentProject.XMType == "3") && (this.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType == "1"))
            {
                // XMType "3" adds "质量承诺" and reads the bond from "Bzj", where XMType "2" uses
                // "Tbbzj".
                if (this.TBContext.DQInfo.ToLower() == "dqyiwu")
                {
                    dictionary.Add("投标总价", new string[] { "浙江省建设工程计价成果文件数据标准/建设项目投标报价信息表", "Tbzj" });
                    dictionary.Add("工期", new string[] { "浙江省建设工程计价成果文件数据标准/建设项目投标报价信息表", "Gq" });
                    dictionary.Add("项目经理", new string[] { "浙江省建设工程计价成果文件数据标准/建设项目投标报价信息表", "Xmjl" });
                    dictionary.Add("质量承诺", new string[] { "浙江省建设工程计价成果文件数据标准/建设项目投标报价信息表", "Zlcn" });
                    dictionary.Add("投标保证金", new string[] { "浙江省建设工程计价成果文件数据标准/建设项目投标报价信息表", "Bzj" });
                }
                else
                {
                    dictionary.Add("投标总价", new string[] { "JingJiBiao/TouBiaoXx", "Tbzj" });
                    dictionary.Add("工期", new string[] { "JingJiBiao/TouBiaoXx", "Gq" });
                    dictionary.Add("项目经理", new string[] { "JingJiBiao/TouBiaoXx", "Xmjl" });
                    dictionary.Add("质量承诺", new string[] { "JingJiBiao/TouBiaoXx", "Zlcn" });
                    dictionary.Add("投标保证金", new string[] { "JingJiBiao/TouBiaoXx", "Bzj" });
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Returns false and shows one message listing every mismatch, or true when nothing
        /// differs. Each KBYLB row goes to one of two branches by its Attribute. An empty
        /// Attribute, or one without "EP" or "SYS_" in upper case (for example "Text28"), is
        /// compared with the letter page. Anything else, for example "EP_工期", "Ept_Tbzj" or
        /// "sys_TBDW", is compared with the bill XML.
        /// </summary>
        public override bool CompareTBBJ()
        {
            // browser only marks that the letter page has been loaded; the page itself is shown in
            // base.webBrowser1.
            WebBrowser browser = null;
            XmlDocument document = null;
            string docValue = "";
            string msg = "";
            Dictionary<string, string[]> qdHashTable = this.GetQDHashTable();
            foreach (DataRowView row in base.KBYLB.DefaultView)
            {
                string attribute = row["Attribute"].ToString();
                string value = row["value"].ToString();
                string key = row["Key"].ToString();
                // The test is done in upper case, so "Ept_" and "sys_" attributes also go to the
                // bill branch.
                if (string.IsNullOrEmpty(attribute) || (!attribute.ToUpper().Contains("EP") && !attribute.ToUpper().Contains("SYS_")))
                {
                    if (browser == null)
                    {
                        // Looks for the letter form first by FileLX = 1, then by name. The name
                        // pattern here is narrower than the one the load handler uses.
                        DataView letterForms = base.TBContext.ProjectFileInfo.ExecuteDataView("Select FileName,FileCatalog,DisplayType From TBFileForm Where FileLX = 1");
                        if (letterForms.Count == 0)
                        {
                            letterForms = base.TBContext.ProjectFileInfo.ExecuteDataView("Select FileName,FileCatalog,DisplayType From TBFileForm Where FileName like '%投标函及投标函附录（有报价）%'");
                        }
                        // With no letter form, or a first form whose DisplayType is "25", the
                        // whole check passes at once, even if earlier rows differed.
                        if ((letterForms.Count == 0) || (letterForms[0][2].ToString() == "25"))
                        {
                            return true;
                        }
                        // GetFile is called with true as its last argument; an empty result leaves
                        // browser null, so this lookup runs again for the next letter-branch row.
                        string htmlfilepath = base.TBContext.ProjectFileInfo.GetFile(letterForms[0][0].ToString(), letterForms[0][1].ToString(), true);
                        if (!string.IsNullOrEmpty(htmlfilepath))
                        {
                            base.TBContext.CopyTempCtyle();
                            browser = new WebBrowser();
                            base.webBrowser1.Url = new Uri(htmlfilepath);
                            // Sleep and DoEvents are both needed here: the control loads on the UI
                            // thread, so without pumping messages ReadyState would never reach
                            // Complete.
                            while (base.webBrowser1.ReadyState != WebBrowserReadyState.Complete)
                            {
                                Thread.Sleep(100);
                                Application.DoEvents();
                            }
                        }
                    }
                    // Reset for each row so that a value from an earlier row is never compared.
                    docValue = "";
                    if (base.webBrowser1.Document != null)
                    {
                        // Rows that GetHtmlAttribute cannot map to an HTML attribute are skipped,
                        // not reported.
                        string htmlAttribute = base.GetHtmlAttribute(key);
                        if (string.IsNullOrEmpty(htmlAttribute))
                        {
                            continue;
                        }
                        docValue = ComFunction.GetHtmlValue(base.webBrowser1.Document, htmlAttribute);
                    }
                    // When the browser has no document, the row is compared against "".
                    if (docValue != value)
                    {
                        // Mismatches build up one line per key, so a single dialog can list
                        // several keys.
                        msg = msg + key + "与投标函中的不一致\r\n";
                    }
                }
                else
                {
                    if (document == null)
                    {
                        string fileName = "";
                        byte[] bill = base.TBContext.ProjectFileInfo.GetFileByFileType("330", out fileName, 0);
                        // With no bill file the dialog is closed with OK and the check passes,
                        // unless earlier rows already collected mismatches; those are shown.
                        if (bill == null)
                        {
                            // break leaves the loop, so the collected messages are still shown and
                            // false is returned.
                            if (!string.IsNullOrEmpty(msg)) break;
                            base.DialogResult = DialogResult.OK;
                            return true;
                        }
                        string path = base.TBContext.TemplateTmpPath;
                        // Any earlier copy at the same temp path is deleted before the bytes are
                        // written.
                        if (File.Exists(path + @"\" + fileName))
                        {
                            File.Delete(path + @"\" + fileName);
                        }
                        File.WriteAllBytes(path + @"\" + fileName, bill);
                        document = new XmlDocument();
                        // With no resolver, Load fetches no external DTDs or entities that the
                        // bill file refers to.
                        document.XmlResolver = null;
                        document.Load(path + @"\" + fileName);
                    }
                    // This test is case-sensitive, so a "sys_" row has already loaded the bill but
                    // is not compared. Only keys that GetQDHashTable knows for the current project
                    // are checked.
                    if (!attribute.Contains("sys_") && qdHashTable.ContainsKey(key))
                    {
                        docValue = base.GetQDAttributeValue(key, document, qdHashTable[key]);
                        if (docValue != value)
                        {
                            msg = msg + key + "与清单中的不一致\r\n";
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a key label to the name of a page attribute. The first matching rule wins: XMType
        /// "4" with BiaoDuanType "3" gives one entry, with BiaoDuanType "2" two entries, then
        /// template code "YWTYFB" gives five entries. The default gives five "EP_" entries. For
        /// example, XMType "4" with BiaoDuanType "2" yields only "投标总价" and "质保期", whatever the
        /// template code is.
        /// </summary>
        protected override Dictionary<string, string> GetDictionary()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if ((this.TBContext.ProjectFileInfo.CurrentProject.XMType == "4") && (this.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType == "3"))
            {
                dictionary.Add("投标总价", "EP_投标报价");
                return dictionary;
            }
            if ((this.TBContext.ProjectFileInfo.CurrentProject.XMType == "4") && (this.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType == "2"))
            {
                dictionary.Add("投标总价", "EP_投标报价");
                dictionary.Add("质保期", "EP_工期");
                return dictionary;
            }
            if (this.TBContext.ProjectFileInfo.CurrentProject.UseZBTempCode == "YWTYFB")
            {
                dictionary.Add("投标人名称", "sys_TBDW");
                dictionary.Add("投标总价", "Ept_Tbzj");
                dictionary.Add("工期", "Ept_Gq");
                dictionary.Add("质量承诺", "Ept_Zlcn");
                dictionary.Add("项目负责人", "Text28");
                return dictionary;
            }
            dictionary.Add("投标总价", "EP_投标报价");
            dictionary.Add("工期", "EP_工期");
            dictionary.Add("投标保证金", "EP_保证金");
            dictionary.Add("质量承诺", "EP_质量要求");
            dictionary.Add("项目经理", "EP_项目经理");
            return dictionary;
        }

        /// <summary>
        /// Builds KBYLB and shows the grid, or closes with OK when there is nothing to confirm.
        /// Each definition row names a key, an optional XML path and an optional attribute; these
        /// decide where its value is read from.
        /// </summary>
        protected override void BiaoShuInfoConfirm_Load(object sender, EventArgs e)
        {
            DataRow row2;
            // Skipped in the designer, so that opening the form there runs no database or file
            // work.
            if (!base.DesignMode)
            {
                DataView definitions = base.TBContext.BasicDB.GetKaiBiaoInfo(base.TBContext.Area, base.TBContext.DQInfo, base.TBContext.ProjectFileInfo.CurrentProject.BiaoDuanType, base.TBContext.ProjectFileInfo.CurrentProject.XMType);
                // Saved rows are read under the alias "key". The Attribute column is added
                // afterwards, so these rows start with an empty Attribute.
                base.KBYLB = base.TBContext.ProjectFileInfo.ExecuteDataView("select  mc as [key],[Type],[value],AttributeBeiZhu,dw as keyExt from TBYiLanBiao where mc is not null and mc<>''").Table;
                base.KBYLB.Columns.Add("Attribute");
                // When saved rows exist, or the template code is "YWJYZBFB", the definitions are
                // dropped and only the saved rows are shown.
                if ((base.KBYLB.Rows.Count > 0) || (base.TBContext.ProjectFileInfo.CurrentProject.UseZBTempCode == "YWJYZBFB"))
                {
                    definitions.Table.Rows.Clear();
                }
                // For IsZGYS == 1 the only definition is the bidder-name row with attribute
                // "sys_TBDW", and it replaces any other definitions.
                if (base.TBContext.ProjectFileInfo.CurrentProject.IsZGYS == 1)
                {
                    definitions.Table.Rows.Clear();
                    row2 = definitions.Table.NewRow();
                    row2["KeyName"] = "投标人名称";
                    row2["Attribute"] = "sys_TBDW";
                    definitions.Table.Rows.Add(row2);
                }
                XmlDocument document = null;
                WebBrowser browser = null;
                // A single saved row with an empty first column (the key) counts as no saved rows.
                if ((base.KBYLB.Rows.Count == 1) && string.IsNullOrEmpty(base.KBYLB.Rows[0][0].ToString()))
                {
                    base.KBYLB.Rows.Clear();
                }

                foreach (DataRowView definition in definitions)
                {
                    string strKey = definition["KeyName"].ToString();
                    string keyExt = definition["keyExt"].ToString();
                    string attr = definition["Attribute"].ToString();
                    string path = definition["AtrrPath"].ToString();
                    string keyType = "";
                    // The KeyType column is optional in the definitions; when it is absent,
                    // keyType stays "".
                    if (definition.Row.Table.Columns.Contains("KeyType"))
                    {
                        keyType = definition["KeyType"].ToString();
                    }
                    string val = "";
                    if (string.IsNullOrEmpty(path))
                    {
                        if (string.IsNullOrEmpty(attr))
                        {
                            // A definition with neither a path nor an attribute gets the fixed
                            // value "r".
                            val = "r";
                        }
                        else
                        {
                            if (browser == null)
                            {
                                DataView letterForms = base.TBContext.ProjectFileInfo.ExecuteDataView("Select FileName,FileCatalog,DisplayType From TBFileForm Where FileLX = 1");
                                if (letterForms.Count == 0)
                                {
                                    // This name fallback matches any form whose name contains
                                    // "投标函", which is wider than the pattern in CompareTBBJ.
                                    letterForms = base.TBContext.ProjectFileInfo.ExecuteDataView("Select FileName,FileCatalog,DisplayType From TBFileForm Where FileName like '%投标函%'");
                                }
                                // Unlike CompareTBBJ, a missing letter here ends loading with a
                                // message and leaves the form open without a grid.
                                if ((letterForms.Count == 0) || (letterForms[0][2].ToString() == "25"))
                                {
                                    MessageBox.Show("未找到投标函");
                                    return;
                                }

                                String htmlfilepath = base.TBContext.ProjectFileInfo.GetFile(letterForms[0][0].ToString(), letterForms[0][1].ToString(), true);
                                if (!string.IsNullOrEmpty(htmlfilepath))
                                {
                                    base.TBContext.CopyTempCtyle();
                                    browser = new WebBrowser();
                                    base.webBrowser1.Url = new Uri(htmlfilepath);
                                    while (base.webBrowser1.ReadyState != WebBrowserReadyState.Complete)
                                    {
                                        Thread.Sleep(100);
                                        Application.DoEvents();
                                    }
                                }
                            }
                            if (base.webBrowser1.Document != null)
                            {
                                val = ComFunction.GetHtmlValue(base.webBrowser1.Document, attr);
                            }
                        }
                    }
                    else
                    {
                        if (document == null)
                        {
                            string fileName = "";
                            byte[] bill = base.TBContext.ProjectFileInfo.GetFileByFileType("330", out fileName, 0);
                            // With no bill file the form closes with OK, and rows added so far are
                            // never shown.
                            if (bill == null)
                            {
                                base.DialogResult = DialogResult.OK;
                                return;
                            }
                            string tmpPath = base.TBContext.TemplateTmpPath;
                            if (File.Exists(tmpPath + @"\" + fileName))
                            {
                                File.Delete(tmpPath + @"\" + fileName);
                            }
                            File.WriteAllBytes(tmpPath + @"\" + fileName, bill);
                            document = new XmlDocument();
                            document.XmlResolver = null;
                            document.Load(tmpPath + @"\" + fileName);
                        }
                        // A path that matches nothing leaves the value empty.
                        XmlNode node = document.SelectSingleNode(path);
                        if (node == null)
                        {
                            val = "";
                        }
                        else if (string.IsNullOrEmpty(attr))
                        {
                            val = node.InnerText;
                        }
                        else
                        {
                            // When an attribute is named it must exist on the node; otherwise the
                            // value is "".
                            val = (node.Attributes[attr] == null) ? "" : node.Attributes[attr].Value;
                        }
                    }
                    DataRow row = base.KBYLB.NewRow();
                    row["key"] = strKey;
                    row["Attribute"] = attr;
                    row["value"] = val;
                    row["keyExt"] = keyExt;
                    // Type is 1 when the definition has no keyExt, and 0 otherwise.
                    row["Type"] = string.IsNullOrEmpty(keyExt) ? 1 : 0;
                    if (row.Table.Columns.Contains("AttributeBeiZhu"))
                    {
                        // The definition's KeyType is stored in AttributeBeiZhu.
                        row["AttributeBeiZhu"] = keyType;
                    }
                    base.KBYLB.Rows.Add(row);
                }
                if (base.KBYLB.Rows.Count == 0)
                {
                    // Setting DialogResult on a form shown modally closes it, so an empty table
                    // shows nothing.
                    base.DialogResult = DialogResult.OK;
                }
                else
                {
                    base.Visible = true;
                    Rectangle workingArea = Screen.GetWorkingArea(this);
                    // The form is centred on a fixed size: 175 is half of 350 wide and 150
                    // is half of 300 high. On a 1920×1040 working area this gives (785, 370).
                    base.Location = new Point((workingArea.Width / 2) - 175, (workingArea.Height / 2) - 150);
                    base.dataGridView1.AutoGenerateColumns = false;
                    base.dataGridView1.DataSource = base.KBYLB;
                    // Counts forms with DisplayType 19 or 9. Exactly one such form keeps the cells
                    // below read-only.
                    int formCount = base.TBContext.ProjectFileInfo.ExecuteToInt("select count(*) from TBFileForm where DisplayType in (19,9)");
                    for (int i = 0; i < base.dataGridView1.Rows.Count; i++)
                    {
                        row2 = ((DataRowView) base.dataGridView1.Rows[i].DataBoundItem).Row;
                        // A row gets an editable text cell only when its grid value in column 1 is
                        // empty and its Attribute starts with neither "EP_" nor "sys_TBDW". Saved
                        // rows, whose Attribute is empty, also qualify when their value is blank.
                        if (!row2["Attribute"].ToString().StartsWith("EP_") && !row2["Attribute"].ToString().StartsWith("sys_TBDW") && string.IsNullOrEmpty(base.dataGridView1[1, i].Value.ToString()))
                        {
                            // Replacing the cell gives a plain text box in place of whatever cell
                            // type the column defines.
                            base.dataGridView1.Rows[i].Cells[1] = new DataGridViewTextBoxCell();
                            if (formCount != 1)
                            {
                                base.dataGridView1.Rows[i].Cells[1].ReadOnly = false;
                                // The yellow background marks the cells the user is expected to
                                // fill in.
                                base.dataGridView1.Rows[i].Cells[1].Style.BackColor = Color.FromArgb(255, 251, 166);
                            }
                        }
                    }
                }
            }
        }

    }
}
