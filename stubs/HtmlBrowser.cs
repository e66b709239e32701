// Stand-in for the web browser control behind BiaoShuInfoConfirm.webBrowser1. Mono's WebBrowser has
// no engine here (it stays Uninitialized with no Document); this one renders nothing: setting Url
// loads the page with HtmlAgilityPack and it is Complete at once.
using System;
using System.Windows.Forms;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace Stubs
{
    public class HtmlBrowser : Control
    {
        private Uri url;

        public WebBrowserReadyState ReadyState { get; private set; }

        public HtmlDocument Document { get; private set; }

        public Uri Url
        {
            get { return url; }
            set
            {
                url = value;
                Document = new HtmlDocument();
                Document.Load(value.LocalPath);
                ReadyState = WebBrowserReadyState.Complete;
            }
        }
    }
}
