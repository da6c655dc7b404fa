// Stand-in for the embedded Internet Explorer control (AxSHDocVw.AxWebBrowser), an ActiveX control
// that cannot run here. Navigate raises BeforeNavigate2; a page (.htm/.html file) that is not
// cancelled is shown as its links, each a clickable label that navigates to its address; any other
// address raises FileDownload, and nothing more is done with it.
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AxSHDocVw
{
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);

    public delegate void DWebBrowserEvents2_FileDownloadEventHandler(object sender, DWebBrowserEvents2_FileDownloadEvent e);

    public class DWebBrowserEvents2_BeforeNavigate2Event
    {
        public object uRL;
        public bool cancel;

        public DWebBrowserEvents2_BeforeNavigate2Event(object uRL)
        {
            this.uRL = uRL;
        }
    }

    public class DWebBrowserEvents2_FileDownloadEvent
    {
        public bool cancel;
    }

    public class AxWebBrowser : Control
    {
        public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;

        public event DWebBrowserEvents2_FileDownloadEventHandler FileDownload;

        public void Navigate(string url)
        {
            var navigation = new DWebBrowserEvents2_BeforeNavigate2Event(url);
            BeforeNavigate2?.Invoke(this, navigation);
            if (navigation.cancel)
            {
                return;
            }

            string extension = Path.GetExtension(url).ToLowerInvariant();
            if (extension != ".htm" && extension != ".html")
            {
                FileDownload?.Invoke(this, new DWebBrowserEvents2_FileDownloadEvent());
                return;
            }

            Controls.Clear();
            foreach (Match link in Regex.Matches(File.ReadAllText(url), "<a\\s+href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string address = link.Groups[1].Value;
                var label = new LinkLabel { Text = link.Groups[2].Value, AutoSize = true, Top = 10 + Controls.Count * 25, Left = 10 };
                label.LinkClicked += (sender, e) => Navigate(address);
                Controls.Add(label);
            }
        }
    }
}
