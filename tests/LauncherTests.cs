/*
 * Tests Launcher by building it with a chosen current directory, because it reads launcher.xml
 * from there when constructed. Private members such as the browser field and get_string are
 * reached through reflection. Engine output is captured at file descriptor 1, since native code
 * writes there directly and bypasses Console. Parallel test runs are turned off because the tests
 * change process-wide state, namely the current directory and standard output.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using AxSHDocVw;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class LauncherTests
{
    /// <summary>
    /// This is the folder of the test assembly, which holds the launcher.xml and launcher.html that
    /// the tests load.
    /// </summary>
    internal static readonly string Output = Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location);

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern int dup2(int fd, int fd2);

    [DllImport("libc")]
    private static extern int close(int fd);

    // What native code writes on standard output while action runs.
    private static string NativeOutput(Action action)
    {
        string path = Path.GetTempFileName();
        using (FileStream file = File.OpenWrite(path))
        {
            // The real standard output is kept in a duplicate descriptor so it can be restored
            // afterwards.
            int saved = dup(1);
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
            try
            {
                action();
            }
            finally
            {
                // The restore runs even when the action throws, so later output still reaches the
                // console; the saved copy is then closed so it does not leak.
                dup2(saved, 1);
                close(saved);
            }
        }

        // The file is read only after the using block has closed the stream.
        return File.ReadAllText(path);
    }

    private static object Field(Launcher launcher, string name)
    {
        return typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher);
    }

    /// <summary>
    /// The directory is restored in finally, so a constructor that throws, as with a missing
    /// launcher.xml, cannot leave later tests in the wrong folder.
    /// </summary>
    private static Launcher InFolder(string folder)
    {
        string current = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            return new Launcher();
        }
        finally
        {
            Environment.CurrentDirectory = current;
        }
    }

    [Fact]
    public void Settings_give_the_title_or_its_default_and_a_missing_file_throws()
    {
        using (Launcher launcher = InFolder(Output))
        {
            Assert.Equal("Sample", launcher.Text);
        }

        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Assert.Throws<FileNotFoundException>(() => InFolder(folder));
        // These settings give a page but no title, so the title falls back to "Launcher".
        File.WriteAllText(Path.Combine(folder, "launcher.xml"), $"<launcher><page>{Path.Combine(Output, "launcher.html")}</page></launcher>");
        using (Launcher launcher = InFolder(folder))
        {
            Assert.Equal("Launcher", launcher.Text);
        }
    }

    [Fact]
    public void A_file_that_is_not_a_page_is_not_downloaded()
    {
        using (Launcher launcher = InFolder(Output))
        {
            var browser = (AxWebBrowser)Field(launcher, "browser");
            // The value stays null unless FileDownload fires, and Assert.True fails on null, so
            // the event must be raised and the Launcher's handler must set cancel.
            bool? cancelled = null;
            browser.FileDownload += (sender, e) => cancelled = e.cancel;
            browser.Navigate(Path.Combine(Output, "launcher.xml"));
            Assert.True(cancelled);
        }
    }

    [Fact]
    public void Run_starts_the_engine_once_with_its_words_and_Dispose_shuts_it_down()
    {
        Launcher launcher = InFolder(Output);
        var browser = (AxWebBrowser)Field(launcher, "browser");
        // The double space checks that empty words are dropped: only argv[1] and argv[2] may
        // appear.
        string started = NativeOutput(() => browser.Navigate("run:-window  -debug"));
        Assert.Contains("argv[1] -window\n", started);
        Assert.Contains("argv[2] -debug\n", started);
        Assert.DoesNotContain("argv[3]", started);
        Assert.Contains("home Sample\n", started);
        // A second run prints nothing, which shows the engine starts only once.
        Assert.Equal("", NativeOutput(() => browser.Navigate("run:-other")));
        // Dispose is called through NativeOutput, which is why the launcher is not in a using
        // block.
        Assert.Contains("shut down", NativeOutput(launcher.Dispose));
    }

    [Fact]
    public void get_string_keeps_at_most_size_less_one_characters_and_ends_with_zero()
    {
        using (Launcher launcher = InFolder(Output))
        {
            // The index-8 byte is a sentinel; with size 8, seven characters and a zero fill
            // indexes 0 to 7 and leave the sentinel at 42.
            sbyte* buffer = stackalloc sbyte[9];
            buffer[8] = 42;
            typeof(Launcher).GetMethod("get_string", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(launcher, new object[] { (IntPtr)buffer, "abcdefghij", 8 });
            Assert.Equal("abcdefg", new string(buffer));
            Assert.Equal(42, buffer[8]);
        }
    }
}
