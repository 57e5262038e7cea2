using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class CheckerUpdate
{
    private const string Downloads = "/descargas/";
    private const string Executable = "BelroTor-Checker-win-x64.exe";

    internal static async Task Check(Form window, Button button)
    {
        string helper = null;
        try {
        button.Text = "Buscando…";
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        using (var http = new HttpClient(handler))
        {
            http.BaseAddress = new Uri(Catalog.WebUrl);
            http.Timeout = TimeSpan.FromSeconds(30);
            var serializer = new JavaScriptSerializer();
            var raw = await http.GetStringAsync(Downloads + "checker-version.json");
            var release = serializer.Deserialize<Release>(raw);
            var available = Version.Parse(release.version + ".0");
            if (available <= typeof(CheckerUpdate).Assembly.GetName().Version)
            {
                MessageBox.Show(window, "Ya tienes la versión más reciente.", "BelroTor");
            }
            else if (MessageBox.Show(window, "¿Instalar la versión " + release.version + "? El checker se reiniciará.",
                "BelroTor", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            {
                button.Text = "Descargando…";
                var data = await http.GetByteArrayAsync(Downloads + Executable);
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var digest = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
                    if (!string.Equals(digest, release.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("El archivo descargado no coincide con la versión publicada.");
                }
                var current = Application.ExecutablePath;
                helper = Path.Combine(Path.GetDirectoryName(current), ".bkx-update-" + Guid.NewGuid() + ".exe");
                File.WriteAllBytes(helper, data);
                if (System.Reflection.AssemblyName.GetAssemblyName(helper).Version != available)
                    throw new InvalidDataException("La versión del archivo descargado no coincide.");
                using (var self = System.Diagnostics.Process.GetCurrentProcess())
                using (var install = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    helper, "--install-update " + self.Id + " \"" + current + "\"") { UseShellExecute = false }))
                {
                    helper = null;
                    window.Close();
                }
            }
        }
        } catch (HttpRequestException) {
            MessageBox.Show(window, "No se pudo consultar o descargar la actualización. Inténtalo de nuevo.",
                "BelroTor");
        } catch (Exception ex) {
            MessageBox.Show(window, "No se pudo preparar la actualización. " + ex.Message, "BelroTor");
        } finally {
            if (helper != null) TryDelete(helper);
            if (!button.IsDisposed) button.Text = "↻ Buscar actualizaciones";
        }
    }

    internal static void Install(string[] args)
    {
        try
        {
            var pid = int.Parse(args[1]);
            var target = args[2];
            var executable = Application.ExecutablePath;
            var backup = target + "." + Guid.NewGuid() + ".bak";
            var staged = backup + ".tmp";
            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(pid))
                    for (var waited = 0; !process.HasExited; waited += 100)
                    {
                        if (waited >= 15000) throw new IOException("Cierra la versión anterior e inténtalo de nuevo.");
                        System.Threading.Thread.Sleep(100);
                    }
            }
            catch (ArgumentException) { }
            File.Copy(executable, staged);
            try
            {
                File.Replace(staged, target, backup);
                try
                {
                    var helper = new System.Diagnostics.ProcessStartInfo(target,
                        "--finish-update \"" + executable + "\" " + System.Diagnostics.Process.GetCurrentProcess().Id)
                    { UseShellExecute = false };
                    using (System.Diagnostics.Process.Start(helper)) { }
                }
                catch
                {
                    File.Replace(backup, target, null);
                    throw;
                }
                TryDelete(backup);
            }
            finally { TryDelete(staged); }
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo instalar la actualización. " + ex.Message, "BelroTor");
        }
    }

    internal static void Finish(string helper, int pid)
    {
        try
        {
            using (var process = System.Diagnostics.Process.GetProcessById(pid))
                process.WaitForExit(2000);
        }
        catch (ArgumentException) { }
        if (Path.GetDirectoryName(helper) == Path.GetDirectoryName(Application.ExecutablePath)
            && Path.GetFileName(helper).StartsWith(".bkx-update-", StringComparison.Ordinal))
            TryDelete(helper);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed class Release
    {
        public string version { get; set; }
        public string sha256 { get; set; }
    }
}
