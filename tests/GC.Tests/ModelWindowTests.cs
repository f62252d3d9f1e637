/*
 * Tests model loading from three sides. One test launches the installed example model through
 * AppServices and inspects the resulting PlayerWindow and its help dialog on the UI thread. One
 * checks that ModelHost refuses a model whose API version is too new, whose files were altered, or
 * whose assembly is missing, and that no load context is left behind. One runs the built launcher
 * as a process with the display variables removed and expects the launch route to answer 422. Each
 * test installs into its own temporary directory through Install, and Dispose deletes that
 * directory.
 */
using System.Diagnostics;
using System.Runtime.Loader;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GC.Models;
using GC.Services;
using GC.UI.Server;
using GC.Views;
using Xunit;

namespace GC.Tests;

/// <summary>
/// The example model (examples/HelloModel, built beside the tests as hello.dll) opened in its
/// window, and the refusals. Needs a display (CI: xvfb-run) for the window test.
/// </summary>
public sealed class ModelWindowTests : IDisposable
{
    /// <summary>
    /// The root comes from LauncherTests.RepoRoot, so the example manifest and help.json are read
    /// from the checkout, while hello.dll comes from the test output.
    /// </summary>
    private static readonly string Repo = LauncherTests.RepoRoot();
    private static readonly string Example = Path.Combine(Repo, "examples", "HelloModel");

    /// <summary>
    /// Each test instance gets a fresh install root, so installed models never carry over between
    /// tests.
    /// </summary>
    private readonly string _inst = Directory.CreateTempSubdirectory("modelwin-").FullName;

    public void Dispose() => Directory.Delete(_inst, true);

    [Fact]
    public async Task The_example_opens_in_a_PlayerWindow_with_its_chrome_view_and_help()
    {
        var manifest = Install("hello");
        // The factory is a shared static, so it is set only if an earlier test has not already set
        // it.
        DownloadModuleHost.Factory ??= new GC.Download.DownloadModuleFactory();
        var services = new AppServices(new AppPaths(_inst));
        var package = services.Models.Find("hello")!;

        // The launch result is expected to mention the model id; the window itself is then found
        // through the desktop lifetime.
        Assert.Contains("hello", await services.Avalonia.LaunchAsync(package));

        // Windows and their visual trees may only be touched on the Avalonia UI thread, so all
        // inspection runs inside InvokeAsync.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var windows = ((IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).Windows;
            // Single fails if the lifetime holds zero or several player windows with this title,
            // for example one left open by another test.
            var window = windows.OfType<PlayerWindow>().Single(w => w.Title == package.LocalizedName);
            var parts = window.GetVisualDescendants().ToList();
            // The model's own greeting (made from its context) is in the window; the title bar has the manifest's colour.
            Assert.Contains(parts, v => v is TextBlock { Text: { } t } && t.Contains("hello") && t.Contains(L.I.Language));
            Assert.Contains(parts, v => v is Border { Background: ISolidColorBrush b } && b.Color == Color.Parse(manifest.Chrome!.TitleBar!));

            // "How to use?" opens the help dialog from data/help.json.
            var help = parts.OfType<Button>().First(b => b.Content is "How to use?" or "如何使用?");
            // The click is raised directly as a routed event; the 200 ms delay gives the dialog
            // time to appear in the lifetime's window list.
            help.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(200);
            // The help dialog is recognised as the only non-player window owned by this player
            // window.
            var dialog = windows.Single(w => w is not PlayerWindow && w.Owner == window);
            Assert.Contains(dialog.Title!, File.ReadAllText(Path.Combine(package.DataDirectory, "help.json")));
            // Closing the window keeps it out of the Single lookup in later tests.
            window.Close();
        });
    }

    [Theory]
    [InlineData("toonew", "v2")]
    [InlineData("tampered", "文件已被修改: tampered.model/tampered.dll")]
    [InlineData("nodll", "模型缺少功能程序集")]
    public void A_model_too_new_tampered_or_without_its_assembly_is_refused_with_the_reason(string id, string reason)
    {
        // Only "toonew" gets apiVersion 2, so each case differs from a good install by its own
        // fault alone.
        Install(id, apiVersion: id == "toonew" ? 2 : 1);
        var paths = new AppPaths(_inst);
        var package = new ModelRepository(paths).Find(id)!;
        if (id == "tampered")
        {
            // A correct integrity record is written from the unchanged files first; appending one
            // byte to the assembly afterwards makes its hash disagree, and the expected message
            // names that file.
            var (manifestSha, filesSha, files) = ModelIntegrity.Compute(package.Directory, id);
            ModelIntegrity.Write(package.Directory, id, new ModelIntegrityFile { Id = id, ManifestSha256 = manifestSha, FilesSha256 = filesSha, Files = files });
            File.AppendAllText(package.AssemblyPath, "x");
        }
        // The manifest stays but the assembly is gone, so there is nothing to load.
        if (id == "nodll") File.Delete(package.AssemblyPath);

        var host = new ModelHost(paths, new SettingsService(paths), new MemoryBudget());
        // Any exception type is accepted; only its message must contain the expected reason.
        Assert.Contains(reason, Assert.ThrowsAny<Exception>(() => host.Load(package, () => { })).Message);
        // Collecting and waiting for finalizers lets a collectible load context finish unloading,
        // so a context still named model:<id>.model means the refused model stayed loaded.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        Assert.DoesNotContain(AssemblyLoadContext.All, c => c.Name == $"model:{id}.model");
    }

    [Fact]
    public void Without_a_display_the_launch_route_answers_ok_false_with_the_reason()
    {
        // The built launcher with the GC-UI stand-in beside it, run as a user would, but with no display.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(_inst, Path.GetFileName(file)));
        // The GC-UI file from stubs sits beside the launcher with mode 0b111_101_101, which is
        // rwxr-xr-x (755).
        File.Copy(Path.Combine(Repo, "stubs", "GC-UI"), Path.Combine(_inst, "GC-UI"));
        File.SetUnixFileMode(Path.Combine(_inst, "GC-UI"), (UnixFileMode)0b111_101_101);
        Install("hello");

        var psi = new ProcessStartInfo(Path.Combine(_inst, "GC")) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // With DISPLAY and WAYLAND_DISPLAY removed, the child sees no display. GC_UI_TOKEN is also
        // removed and a port from 20000 to 39999 is set, so the child does not inherit the test
        // process's values.
        psi.Environment.Remove("DISPLAY");
        psi.Environment.Remove("WAYLAND_DISPLAY");
        psi.Environment.Remove("GC_UI_TOKEN");
        psi.Environment["GC_UI_PORT"] = Random.Shared.Next(20000, 40000).ToString();
        using var gc = Process.Start(psi)!;
        // Stderr is drained in the background so a full pipe cannot stall the child; its text is
        // not checked.
        _ = gc.StandardError.ReadToEndAsync();
        // The route is written to standard input and the stream is closed, so the child sees the
        // end of its input.
        gc.StandardInput.WriteLine("POST /api/models/hello/launch");
        gc.StandardInput.Close();
        var output = gc.StandardOutput.ReadToEndAsync();
        // The test waits at most 60 s, then kills the whole process tree; output.Result then holds
        // whatever was written before that.
        if (!gc.WaitForExit(60_000)) gc.Kill(true);

        // Expects status 422 followed by compact JSON with ok false and a non-empty message
        // containing no quotes.
        Assert.Matches("422 \\{\"ok\":false,\"message\":\"[^\"]+\"\\}", output.Result);
    }

    /// <summary>The example's manifest (id and apiVersion set here), its hello.dll as &lt;id&gt;.dll and data/help.json.</summary>
    private ModelManifest Install(string id, int apiVersion = 1)
    {
        // The id and apiVersion are changed in memory before the manifest is written, so the copy
        // on disk can differ from the example.
        var manifest = Json.Read<ModelManifest>(Path.Combine(Example, "hello.json"))!;
        manifest.Id = id;
        manifest.ApiVersion = apiVersion;
        // Layout: .GC/model/<id>/<id>.json beside <id>.model/ holding <id>.dll and data/help.json;
        // id "hello" gives .GC/model/hello/hello.model/hello.dll.
        string dir = Path.Combine(_inst, ".GC", "model", id), model = Path.Combine(dir, id + ".model");
        Directory.CreateDirectory(Path.Combine(model, "data"));
        Json.Write(Path.Combine(dir, id + ".json"), manifest);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "hello.dll"), Path.Combine(model, id + ".dll"));
        File.Copy(Path.Combine(Example, "data", "help.json"), Path.Combine(model, "data", "help.json"));
        return manifest;
    }
}
