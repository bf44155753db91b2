/*
 * Drives the program's window end to end: each test writes config files into its own temporary
 * folder, points environment variables at the stub directory, log and programs, starts the
 * program's Main on a thread of its own and then works its dialogs from the test thread. Every
 * control is reached through Invoke or BeginInvoke on its form's thread, and results are read from
 * the list box, the stub log, the registry and the file system. Settle compares the window
 * thread's stack depth with the depth recorded at Start, so Start must run first and every check
 * that follows a dialog's handler waits on it. Dispose closes the window and deletes the temporary
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Aditus.Tests;

/// <summary>
/// Each menu item and button, used through the window of a start with its own config folder and the stand-ins.
/// </summary>
public sealed class WindowTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test binaries' folder, the stubs folder that holds directory.txt and
    /// the bin folder put first on PATH.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/"));
    const string Servers = "OU=Servers,DC=corp", Web = "OU=Web," + Servers, Workstations = "OU=Workstations,DC=corp", Hints = @"Software\Microsoft\Terminal Server Client\Servers\";
    /// <summary>
    /// A fresh GUID folder for each test instance, so runs share no config; Dispose deletes that
    /// GUID folder with everything in it, including the log beside the config folder.
    /// </summary>
    readonly string Config = Path.GetTempPath() + Guid.NewGuid() + "/Aditus";
    Form Window;
    Thread main;
    int depth;

    // No standalone names is a first start.
    void Start(string standAlone, string ous = null)
    {
        // Writing StandAlone.Conf is what creates the config folder, so an OU file can only be
        // given along with standalone names.
        if (standAlone != null)
            File.WriteAllText(Directory.CreateDirectory(Config).FullName + "/StandAlone.Conf", standAlone);
        if (ous != null)
            File.WriteAllText(Config + "/OU.Conf", ous);
        // HOMEDRIVE is the config folder's parent, so the program finds its config under it;
        // AD_DIRECTORY feeds the directory lookups, STUBS_LOG is where programs from stubs/bin
        // record their command lines, and that bin folder goes ahead of PATH.
        foreach (var (name, value) in new[] { ("HOMEDRIVE", Path.GetDirectoryName(Config)), ("AD_DIRECTORY", Stubs + "directory.txt"), ("STUBS_LOG", Config + ".log"), ("PATH", Stubs + "bin:" + Environment.GetEnvironmentVariable("PATH")) })
            Environment.SetEnvironmentVariable(name, value);
        // Main is private, so reflection finds it; the one-element array passes null for its args.
        main = new Thread(() => Type.GetType("Aditus.Program, Aditus").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[1]));
        main.Start();
        // A first start shows a welcome dialog before the window, which must be confirmed first.
        if (standAlone == null)
            Press("Getting Started Aditus", "OK");
        Window = Find("Aditus");
        // The window thread's stack depth measured inside an Invoke while no handler runs, the
        // baseline Settle compares against.
        depth = On(Window, () => new StackTrace().FrameCount);
    }

    string Log => File.ReadAllText(Config + ".log");

    /// <summary>
    /// Null, so an Equal check fails, when a handler is still running after the 15 seconds Until
    /// waits.
    /// </summary>
    string Listed => Settle() ? Items(Window) : null;

    bool Ended => main.Join(10000);

    static bool Until(Func<bool> done)
    {
        // At most 300 polls 50 ms apart, about 15 seconds, then one last check whose result is
        // returned.
        for (int i = 0; i < 300 && !done(); i++)
            Thread.Sleep(50);
        return done();
    }

    // A dialog's handler has ended once the window's thread is back in the window's own loop.
    bool Settle() => Until(() => On(Window, () => new StackTrace().FrameCount) <= depth);

    static Form Find(string title)
    {
        Form found = null;
        // Of the visible forms with this title, the one opened last; none within the wait throws a
        // TimeoutException naming the title.
        return Until(() => (found = Application.OpenForms.Cast<Form>().ToArray().LastOrDefault(f => f.Text == title && f.Visible)) != null) ? found : throw new TimeoutException(title);
    }

    /// <summary>
    /// Runs act on the control's own thread and waits for its result.
    /// </summary>
    static T On<T>(Control control, Func<T> act) => (T)control.Invoke(act);

    static string Items(Form form) => On(form, () => string.Join(" ", form.Controls.OfType<ListBox>().Single().Items.Cast<object>()));

    static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    /// <summary>
    /// Texts fill the form's text boxes in control order; extras on either side are left alone.
    /// </summary>
    static void Press(string title, string button, params string[] texts) => Press(title, button, form => texts.Zip(form.Controls.OfType<TextBox>(), (text, box) => box.Text = text).ToList());

    static void Press(string title, string button, Action<Form> fill)
    {
        var form = Find(title);
        On(form, () =>
        {
            fill(form);
            form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            return 0;
        });
        // Lest the next dialog of the same title be taken for this one.
        Until(() => !form.Visible);
    }

    /// <summary>
    /// The folder dialog's tree view keeps its dialog in the private field parentDialog; setting
    /// SelectedPath there picks the folder without browsing.
    /// </summary>
    static void Choose(string folder) => Press("Browse For Folder", "OK", form => ((FolderBrowserDialog)Field(form.Controls.OfType<TreeView>().Single(), "parentDialog")).SelectedPath = folder);

    // Later, as the dialogs they open hold the window's thread.
    void Menu(string item) => Window.BeginInvoke((Action)((ToolStripMenuItem)Window.Controls.OfType<MenuStrip>().Single().Items[0]).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick);

    void Click(string button) => Window.BeginInvoke((Action)Window.Controls.OfType<Button>().First(b => b.Text == button).PerformClick);

    void Search(string text) => On(Window, () => Window.Controls.OfType<TextBox>().Single().Text = text);

    public void Dispose()
    {
        // A test that already ended the program, such as the RDP one, needs no close.
        if (main.IsAlive)
            Window.BeginInvoke((Action)Window.Close);
        main.Join(10000);
        // Config ends in /Aditus, so its parent is the GUID folder with the log and any saved
        // config folders.
        Directory.Delete(Config + "/..", true);
    }

    /// <summary>
    /// Null where the server has no key or no UsernameHint value.
    /// </summary>
    static string Hint(string server) => (string)Registry.CurrentUser.OpenSubKey(Hints + server)?.GetValue("UsernameHint");

    [Fact]
    public void FirstStartCreatesTheConfigFolderAndOpensTheWindow()
    {
        Start(null);
        Assert.True(Directory.Exists(Config));
        Assert.Equal("", Listed);
    }

    [Fact]
    public void ListsOuComputersAndStandaloneNamesSortedOnce()
    {
        // A duplicate, a case variant and a blank line in the standalone file; the expected list
        // has each name once, sorted without regard to case, merged with the computers of both
        // OUs.
        Start("SRV-B\nsrv-a\n\nSRV-B\n", $"{Workstations}\n{Servers}");
        Assert.Equal("APP01 DB01 PC01 srv-a SRV-B WEB01 WEB02", Listed);
    }

    [Fact]
    public void SearchFiltersByPartOfANameIncludingAServerAddedSinceStart()
    {
        Start("WEB01\nWEB02\nDB01\n");
        Menu("Add Standalone Server");
        Press("Add a standalone PC", "OK", "web03");
        // Matches any part of a name, ignoring case, and includes web03, listed upper-cased.
        Search("EB0");
        Assert.Equal("WEB01 WEB02 WEB03", Listed);
        Search("03");
        Assert.Equal("WEB03", Listed);
        Search("x");
        Assert.Equal("", Listed);
    }

    [Fact]
    public void AddStandaloneStoresTheNameUpperCasedAndCancelAddsNone()
    {
        Start("DB01\n");
        Menu("Add Standalone Server");
        Press("Add a standalone PC", "Cancel");
        Menu("Add Standalone Server");
        Press("Add a standalone PC", "OK", "new-pc");
        Assert.Equal("DB01 NEW-PC", Listed);
    }

    [Fact]
    public void RdpConnectsToTheOnlyServerAndCloses()
    {
        Start("APP01\n");
        Click("RDP");
        // RDP ends the program once the connection command is started.
        Assert.True(Ended);
        Assert.Equal("mstsc.exe /V:APP01 /admin\n", Log);
    }

    [Theory]
    [InlineData("View", "mstsc.exe /v:APP01 /shadow:2\n")]
    [InlineData("Control", "mstsc.exe /v:APP01 /shadow:2 /Control\n")]
    public void ShadowOfAnActiveSessionOffersViewAndControl(string button, string run)
    {
        Start("APP01\n");
        Click("Shadow");
        // Polls until exactly View and Control are the visible buttons, the others hidden.
        Assert.True(Until(() => On(Window, () => string.Join(" ", Window.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text))) == "View Control"));
        Click(button);
        Assert.True(Ended);
        Assert.EndsWith(run, Log);
    }

    [Fact]
    public void ShadowWithoutAnActiveSessionSaysSoAndStays()
    {
        Start("DB01\n");
        Click("Shadow");
        // The message box has an empty title, and its text is read from its private msgbox_text
        // field.
        Assert.Equal("No RDP Session found", Field(Find(""), "msgbox_text"));
        Press("", "OK");
        Assert.Equal("DB01", Listed);
    }

    [Fact]
    public void AddServerFromOuListsTheOusSearchesThemAndStoresTheChosenOne()
    {
        Start("DB01\n");
        Menu("Add Server From OU");
        Assert.Equal($"{Servers} {Web} {Workstations}", Items(Find("Select OUs")));
        Press("Select OUs", "Confirm", form =>
        {
            // Typing into the dialog's search box must narrow its list at once, before the
            // selection is made.
            form.Controls.OfType<TextBox>().Single().Text = "work";
            Assert.Equal(Workstations, Items(form));
            form.Controls.OfType<ListBox>().Single().SetSelected(0, true);
        });
        Assert.Equal("DB01 PC01", Listed);
    }

    [Fact]
    public void AddCredentialsStoresAHintForOneServerOrForEveryServerWithoutOne()
    {
        Start("APP01\nDB01\nWEB01\n");
        foreach (var (button, user) in new[] { ("OK", "old"), ("OK", "admin"), ("Cancel", "none") })
        {
            Menu("Add Credentials");
            // APP01 gets old then admin; the cancelled entry for DB01 must store nothing.
            Press("Computer Credentials", button, user == "none" ? "DB01" : "APP01", user);
        }
        Menu("Add Credentials");
        Press("Computer Credentials", "OK", form =>
        {
            // OnClick is protected, so reflection raises the check box's click that switches the
            // dialog to every server.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Controls.OfType<CheckBox>().Single(), new[] { EventArgs.Empty });
            Assert.Equal("ALL SERVERS BY DEFAULT", form.Controls.OfType<TextBox>().First().Text);
            form.Controls.OfType<TextBox>().Last().Text = "all";
        });
        // The registry is written by the handler, which may still run after the dialog hides.
        Settle();
        Assert.Equal(new[] { "admin", "all", "all" }, new[] { "APP01", "DB01", "WEB01" }.Select(Hint));
    }

    [Theory]
    [InlineData("No", "admin")]
    [InlineData("Yes", null)]
    public void ClearCredentialsRemovesEveryHintOnlyOnYes(string answer, string left)
    {
        Start("PC01\n");
        using (var key = Registry.CurrentUser.CreateSubKey(Hints + "PC01"))
            key.SetValue("UsernameHint", "admin");
        Menu("Clear Credentials");
        Press("Delete Credentials", answer);
        Settle();
        Assert.Equal(left, Hint("PC01"));
    }

    [Fact]
    public void SaveConfigCopiesTheConfigIntoTheNamedFolderUnlessTheNameIsEmpty()
    {
        Start("DB01\n", Servers);
        string folder = Directory.CreateDirectory(Config + "-saved").FullName;
        // The empty name must save nothing; only office should appear under the chosen folder.
        foreach (var name in new[] { "", "office" })
        {
            Menu("Save Config");
            Press("Config Name", "OK", name);
        }
        Choose(folder);
        Settle();
        Assert.Equal("/office /office/OU.Conf /office/StandAlone.Conf", string.Join(" ", Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length)).OrderBy(f => f)));
    }

    [Fact]
    public void LoadConfigReplacesTheConfigFilesAndListsTheirServers()
    {
        Start("DB01\n");
        string folder = Directory.CreateDirectory(Config + "-saved").FullName;
        File.WriteAllText(folder + "/StandAlone.Conf", "NEW01\n");
        File.WriteAllText(folder + "/OU.Conf", Web);
        Menu("Load Config");
        Choose(folder);
        Assert.Equal("NEW01 WEB01 WEB02", Listed);
    }

    [Fact]
    public void EditConfigOpensTheConfigFolder()
    {
        Start("DB01\n");
        Menu("Edit Config");
        Settle();
        // The folder reaches the program as a Windows path, joined with a backslash.
        Assert.Equal($"explorer.exe {Path.GetDirectoryName(Config)}\\Aditus\n", Log);
    }

    [Theory]
    [InlineData("No", "APP01 DB01 WEB01 WEB02")]
    [InlineData("Yes", "")]
    public void ClearConfigDeletesBothFilesOnlyOnYes(string answer, string left)
    {
        Start("DB01\n", Servers);
        Menu("Clear Config");
        Press("Delete config", answer);
        Assert.Equal(left, Listed);
    }

    [Fact]
    public void AboutShowsTheVersion()
    {
        Start("DB01\n");
        Menu("About");
        // Only the start of the text is fixed; what follows the version is not checked.
        Assert.StartsWith("Aditus Version 1.0.0 ", (string)Field(Find("About Aditus"), "msgbox_text"));
        Press("About Aditus", "OK");
    }
}
