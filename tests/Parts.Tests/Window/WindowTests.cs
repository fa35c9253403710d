using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SeldeVex.Evidence.Dashboard;
using Xunit;

namespace Parts.Tests.Window;

/// <summary>
/// Runs Program.Main in an application domain of its own, whose data root (XDG_DATA_HOME) is a new
/// folder: the program's statics are then those of a first start on a fresh machine. A timer on the
/// window's thread opens every route of the side bar and then closes the window. Any dialog is
/// closed (a refused offer or question); a warning box from a page is a failure.
/// </summary>
public sealed class WindowRun : MarshalByRefObject
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    static object Field(object o, string name) => o.GetType().GetField(name, Any)!.GetValue(o)!;

    /// <summary>The data root is fixed in this domain while XDG_DATA_HOME names the test's folder.</summary>
    public string Prepare() => Workspace.Root;

    public string[] Start(out string[] opened, out int result, out string folder)
    {
        string work = null;
        var routes = MainForm.Routes;
        var open = new List<string>(); var warnings = new List<string>(); int code = -1;
        var thread = new Thread(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 400 };
            timer.Tick += (_, _) =>
            {
                var forms = Application.OpenForms.Cast<Form>().ToArray();
                var main = forms.OfType<MainForm>().FirstOrDefault();
                var other = forms.FirstOrDefault(f => f is not MainForm);
                if (other is not null)
                {
                    if (other.Text.Contains("kontrola") || other.Text.Contains("FAIL")) warnings.Add(other.Text + " " + string.Join("|", other.GetType().GetFields(Any).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(other))));
                    other.Close(); return;
                }
                if (main is null || !main.Visible || (bool)Field(main, "syncing")) return;
                work ??= ((Workspace)Field(main, "work")).Folder;
                if (open.Count == routes.Length) { timer.Stop(); main.Close(); return; }
                var route = routes[open.Count];
                main.GetType().GetMethod("Go", Any)!.Invoke(main, new object[] { route });
                open.Add(route);
                if ((string)Field(main, "page") != route || ((Panel)Field(main, "body")).Controls.Count != 1) warnings.Add("NOT OPENED " + route);
            };
            timer.Start();
            var program = typeof(MainForm).Assembly.GetType("Program")!;
            code = (int)program.GetMethod("Main", Any)!.Invoke(null, new object[] { new string[0] })!;
            timer.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromMinutes(4))) warnings.Add("window did not close");
        opened = open.ToArray(); result = code; folder = work;
        return warnings.ToArray();
    }
}

public class WindowTests
{
    static string[] Start(string home, out string[] opened, out int result, out string folder)
    {
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        var domain = AppDomain.CreateDomain("window", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            var run = (WindowRun)domain.CreateInstanceAndUnwrap(typeof(WindowRun).Assembly.FullName, typeof(WindowRun).FullName);
            var root = run.Prepare(); Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            // The update check at start asks a closed loopback port, not the address the code names.
            foreach (var child in new[] { "DATA", "00_INBOX", "03_EXPORT", "04_BACKUP" }) Directory.CreateDirectory(Path.Combine(root, child));
            File.WriteAllText(Path.Combine(root, "update-server.json"), "{\"server\":\"http://127.0.0.1:9/\"}");
            return run.Start(out opened, out result, out folder);
        }
        finally { AppDomain.Unload(domain); }
    }

    [Fact]
    public void ProgramStartsTheWindowOpensEveryRouteBacksUpOnExitAndReopensTheWorkspace()
    {
        // The other tests' data root is fixed first, so they keep theirs.
        _ = Parts.Tests.Evidence.DataRoot.NewWorkspace();
        var home = Path.Combine(Path.GetTempPath(), "evidence-window-" + Guid.NewGuid().ToString("N"));
        var warnings = Start(home, out var opened, out var result, out var first);
        Assert.True(warnings.Length == 0, string.Join("\n", warnings));
        Assert.Equal(MainForm.Routes, opened);
        Assert.Equal(0, result);
        Assert.NotEmpty(Directory.GetFiles(home, "EVIDENCE_BACKUP_ON_EXIT_*.zip", SearchOption.AllDirectories));
        Assert.Empty(Start(home, out _, out result, out var second));
        Assert.Equal((0, first), (result, second));
    }
}
