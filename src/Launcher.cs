/*
 * Shows a window that hosts a web browser control on a local page, and turns links of the form
 * "run:..." into a start of the native engine. The constructor reads launcher.xml for the window
 * title and the page, falling back to defaults, and wires the browser's download and navigation
 * events. navigate_handler builds a C-style argv and calls Module1.dt while the engine field is
 * null. ReleaseResources, reached from Dispose, calls Module1.du and clears that field.
 */
using System;
using System.IO;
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

    // Engine version passed to dt, and the size of each native string buffer handed to it.
    private const int EngineVersion = 1;
    private const int StringSize = 260;

    private AxWebBrowser browser;
    private unsafe Engine* engine;

    public Launcher()
    {
        XmlDocument doc = new XmlDocument();
        // Load throws if launcher.xml is missing or malformed; main builds the Launcher inside its
        // try, so the error ends up in its message box.
        doc.Load("launcher.xml");
        // The project name serves both as the window title and as the home string handed to the
        // engine.
        project = get_config(doc, "/launcher/project", "Launcher");
        Text = project;
        string page = get_config(doc, "/launcher/page", "launcher.html");
        browser = new AxWebBrowser();
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);
        browser.FileDownload += download_handler;
        browser.BeforeNavigate2 += navigate_handler;
        browser.Navigate(Path.GetFullPath(page));
    }

    private unsafe void ReleaseResources()
    {
        // engine stays null until a run: address has reached dt, so du is only called for a
        // started engine.
        if (engine != null)
        {
            Module1.du();
            engine = null;
        }
    }

    private string get_config(XmlDocument doc, string name, string value)
    {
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
        // Zeroing first and writing 0 at size - 1 keep the result terminated. With size 260, a
        // 300-character string keeps its first 259 characters, and an empty string leaves all
        // zeros. Each char is cut to its low 8 bits.
        Module1.memset(dest, 0, (uint)size);
        array = src.ToCharArray();
        for (num = 0; num < array.Length && num < size; num++)
        {
            dest[num] = (sbyte)array[num];
        }

        dest[size - 1] = 0;
    }

    private void download_handler(object sender, DWebBrowserEvents2_FileDownloadEvent E)
    {
        // Every file download the page starts is cancelled.
        E.cancel = true;
    }

    private unsafe void navigate_handler(object sender, DWebBrowserEvents2_BeforeNavigate2Event E)
    {
        // An address "run:word word ..." starts the engine with the words as its arguments.
        string url = E.uRL.ToString();
        if (!url.StartsWith("run:"))
        {
            return;
        }

        // Cancelling before the engine check means a run: address never navigates, even when it is
        // ignored because an engine already exists.
        E.cancel = true;
        if (engine != null)
        {
            return;
        }

        // For "run:-a  -b" the double space gives no empty word, so words is ["-a", "-b"] and argc
        // is 3, with argv[0] holding the executable path.
        string[] words = url.Substring(4).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int argc = words.Length + 1;
        // One block holds all the fixed-size strings, and argv[num] points at slot num of it.
        sbyte* buffers = stackalloc sbyte[argc * StringSize];
        sbyte** argv = stackalloc sbyte*[argc];
        for (int num = 0; num < argc; num++)
        {
            argv[num] = buffers + num * StringSize;
            get_string(argv[num], num == 0 ? Application.ExecutablePath : words[num - 1], StringSize);
        }

        sbyte* home = stackalloc sbyte[StringSize];
        get_string(home, project, StringSize);
        engine = Module1.dt(EngineVersion, argc, argv, home, null);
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
                // The finally lets base disposal run even if du throws; the finalizer path leaves
                // the engine alone.
                base.Dispose(true);
            }
        }
        else
        {
            base.Dispose(false);
        }
    }
}
