using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using AxSHDocVw;
using Microsoft.VisualC;
using Microsoft.Win32;
using Dravorix;

internal class Launcher : Form
{
    private int close;
    private int counter;
    private string project;

    private void ReleaseResources()
    {
    }

    private string get_config(XmlDocument doc, string name, string value)
    {
        // name is an XPath expression. When it matches no node, the default value is returned
        // unchanged.
        XmlNode xmlNode = doc.SelectSingleNode(name);
        if (xmlNode == null)
        {
            return value;
        }

        // InnerXml keeps any markup and entity escapes in the node's content, so "&amp;" comes
        // back as written, not as "&".
        return xmlNode.InnerXml;
    }

    private unsafe void get_string(sbyte* dest, string src, int size)
    {
        int num = 0;
        char[] array = null;
        Module1.memset(dest, 0, (uint)size);
        array = src.ToCharArray();
        // Each char is cut down to one byte, so text outside single-byte ASCII is garbled.
        for (num = 0; num < array.Length && num < size; num++)
        {
            dest[num] = (sbyte)array[num];
        }

        // The last byte is forced to zero so the buffer is always terminated. With size 8, at most
        // 7 characters survive. A size of 0 or less would write before the buffer.
        dest[size - 1] = 0;
    }

    private void download_handler(object sender, DWebBrowserEvents2_FileDownloadEvent E)
    {
        // Cancels every file download started from the embedded page.
        E.cancel = true;
    }

    protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            try
            {
                ReleaseResources();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
}
