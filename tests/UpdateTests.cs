using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[Collection("Ventana")]
public sealed class UpdateTests : IDisposable
{
    private const string Executable = "BelroTor-Checker-win-x64.exe";
    private static readonly string Newer = Path.Combine(Window.Folder, "newer", Executable);
    private readonly Site site;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "checker-" + Guid.NewGuid().ToString("N"));

    public UpdateTests(Site site)
    {
        this.site = site;
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        site.Publish(null);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CheckSaysWhenThereIsNothingNewer()
    {
        File.Copy(Path.Combine(Window.Folder, Executable), Path.Combine(folder, Executable));
        Window.Run(async window =>
        {
            var update = Window.All(window).OfType<Button>().Single(button => button.Text == "↻ Buscar actualizaciones");
            update.PerformClick();
            Assert.Equal("No se pudo consultar o descargar la actualización. Inténtalo de nuevo.", await Window.Answer(DialogResult.OK));
            await Window.Until(() => update.Enabled);
            site.Publish(folder);
            update.PerformClick();
            Assert.Equal("Ya tienes la versión más reciente.", await Window.Answer(DialogResult.OK));
        });
    }

    [Fact]
    public void CheckRefusesADownloadThatIsNotThePublishedBuild()
    {
        File.Copy(Newer, Path.Combine(folder, Executable));
        site.Publish(folder);
        File.Copy(Path.Combine(Window.Folder, Executable), Path.Combine(folder, Executable), true);
        Window.Run(async window =>
        {
            Window.All(window).OfType<Button>().Single(button => button.Text == "↻ Buscar actualizaciones").PerformClick();
            Assert.Equal("¿Instalar la versión 99.0.0? El checker se reiniciará.", await Window.Answer(DialogResult.Yes));
            Assert.Equal("No se pudo preparar la actualización. El archivo descargado no coincide con la versión publicada.",
                await Window.Answer(DialogResult.OK));
        });
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath), ".bkx-update-*"));
    }

    [Fact]
    public void InstallUpdateReplacesTheProgramAndFinishUpdateReopensIt()
    {
        var target = Path.Combine(folder, Executable);
        var helper = Path.Combine(folder, ".bkx-update-" + Guid.NewGuid() + ".exe");
        File.Copy(Path.Combine(Window.Folder, Executable), target);
        File.Copy(Newer, helper);
        using (var running = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false }))
        using (var install = Process.Start(new ProcessStartInfo(helper, "--install-update " + running.Id + " \"" + target + "\"") { UseShellExecute = false }))
        {
            var installed = install.WaitForExit(60000);
            if (!installed)
                install.Kill();
            Assert.True(installed, "La instalación no terminó.");
        }
        Assert.Equal(new Version(99, 0, 0, 0), AssemblyName.GetAssemblyName(target).Version);
        for (var waited = 0; File.Exists(helper); waited += 100)
        {
            Assert.True(waited < 30000, "La versión nueva no terminó la actualización.");
            System.Threading.Thread.Sleep(100);
        }
        var reopened = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid => pid.All(char.IsDigit))
            .Where(pid => File.Exists("/proc/" + pid + "/cmdline") && File.ReadAllText("/proc/" + pid + "/cmdline").Contains(target + "\0--finish-update"))
            .Select(int.Parse).ToArray();
        foreach (var pid in reopened)
            using (var process = Process.GetProcessById(pid))
                process.Kill();
        Assert.Single(reopened);
        Assert.Equal(new[] { target }, Directory.GetFiles(folder));
        Assert.Equal(File.ReadAllBytes(Newer), File.ReadAllBytes(target));
    }
}
