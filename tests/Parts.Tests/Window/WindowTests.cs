using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Users;
using static Parts.Tests.Data.Device;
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
            // The update check at start asks a closed loopback port, not the address the code names:
            // a setting put into the data root before the first start.
            Directory.CreateDirectory(root);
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

    /// <summary>Opens ZMĚNIT LOKALITU for the grid's bed, presses the button and gives the title of the window that follows.</summary>
    static string AfterChoice(Workspace w, (string, string) bed, string button)
    {
        string title = null;
        var thread = new Thread(() =>
        {
            using var main = new MainForm(w, null, false);
            var grid = new DataGridView { ColumnCount = 2 };
            main.Controls.Add(grid);
            grid.Rows.Add(bed.Item1, bed.Item2);
            grid.Rows[0].Selected = true;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f is not MainForm);
                if (dialog is null) return;
                if (dialog.Text == "Změna lokality majetku") { Find(dialog, button).PerformClick(); return; }
                title ??= dialog.Text; dialog.Close();
            };
            timer.Start();
            typeof(MainForm).GetMethod("ChangeAssetLocation", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(main, new object[] { grid });
            timer.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(1)));
        return title;
    }
    static Button Find(Control c, string text) => c is Button b && b.Text == text ? b : c.Controls.Cast<Control>().Select(x => Find(x, text)).FirstOrDefault(x => x is not null);

    [Fact]
    public void EachLocationChangeButtonOpensItsOwnEdit()
    {
        var w = Parts.Tests.Evidence.DataRoot.NewWorkspace();
        var bed = (Gtin(12), "L1");
        w.Import(Zip(w.Folder, [Gps(Scan(bed.Item1, bed.Item2, T0), 50.08, 14.42)]));
        w.Approve([bed], T0 + 1);
        UserRegistry.Create(w.PathDb, w.Backups, "Jan", "Novák");
        Assert.Equal("Ruční změna – Aktuální umístění majetku", AfterChoice(w, bed, "NOVÉ UMÍSTĚNÍ"));
        Assert.Equal("Ruční změna – Místo skenu", AfterChoice(w, bed, "OPRAVIT ADRESU SKENU"));
    }
}
