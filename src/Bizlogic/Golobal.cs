using System;
using System.Diagnostics;
using System.Linq;
using log4net;
using log4net.Config;

namespace TorveRex.Bizlogic
{
    public static class Golobal
    {
        public static readonly ILog Log = CreateLog();

        private static ILog CreateLog()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Golobal).Assembly));
            return LogManager.GetLogger(typeof(Golobal));
        }
    }

    public static class ComFunction
    {
        /// <summary>The value of the page's element of that id: an input's value, else its text.</summary>
        public static string GetHtmlValue(HtmlAgilityPack.HtmlDocument document, string id)
        {
            HtmlAgilityPack.HtmlNode node = document.GetElementbyId(id);
            if (node == null) return "";
            if (node.Name == "input") return node.GetAttributeValue("value", "");
            return HtmlAgilityPack.HtmlEntity.DeEntitize(node.InnerText).Trim();
        }

        public static void CallAppExRun(string app, string args)
        {
            try
            {
                Process.Start(app, args);
            }
            catch (Exception ex)
            {
                Golobal.Log.Error("启动" + app + "失败", ex);
            }
        }
    }

    /// <summary>
    /// Registers a UI class for an id (a node's DisplayType, -100, or a form name such as M_NewFile);
    /// a regional class (isDQ) takes the place of a general one of the same id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TBUIAttribute : Attribute
    {
        public string ID;
        public bool IsDQ;

        public TBUIAttribute(string id, bool isDQ)
        {
            ID = id;
            IsDQ = isDQ;
        }

        /// <summary>The class registered for id; null when none.</summary>
        public static Type GetUIType(string id)
        {
            return typeof(TBUIAttribute).Assembly.GetTypes()
                .Select(t => new { Type = t, UI = (TBUIAttribute)GetCustomAttribute(t, typeof(TBUIAttribute), false) })
                .Where(t => t.UI != null && t.UI.ID == id)
                .OrderByDescending(t => t.UI.IsDQ)
                .Select(t => t.Type).FirstOrDefault();
        }
    }
}

namespace TorveRex.Bizlogic.ProcessEventArgs
{
    /// <summary>How a progress is shown.</summary>
    public enum SowType { Bar, Dialog }
}
