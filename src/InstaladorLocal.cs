/*
 * Copies the running executable into a fixed per-user folder and registers a per-user URL scheme,
 * so that opening a link with that scheme launches the installed copy with the link as its
 * argument. Instalar first stops other running instances of the destination file, then replaces
 * it, then writes the registry keys and the version. Every failure returns false with a user
 * message instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace SyteVia.Assinador;

internal static class InstaladorLocal
{
    private const string Protocolo = "sytevia-signer";

    /// <summary>
    /// The folder is per-user, so no elevation is needed, and this path is also the target of the
    /// registered command.
    /// </summary>
    internal static string CaminhoInstalado => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteVia", "Assinador", "FentaDor.exe");

    internal static bool Instalar(out string mensagem)
    {
        try
        {
            var atual = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(atual) || !File.Exists(atual))
            {
                mensagem = "Não foi possível localizar o arquivo baixado.";
                return false;
            }
            var destino = CaminhoInstalado;
            var pasta = Path.GetDirectoryName(destino);
            if (string.IsNullOrWhiteSpace(pasta))
            {
                mensagem = "Não foi possível preparar a pasta de instalação.";
                return false;
            }
            Directory.CreateDirectory(pasta);
            // When the program already runs from the installed path, copying onto itself is
            // skipped and only the registry is rewritten.
            if (!string.Equals(Path.GetFullPath(atual), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                EncerrarVersaoAnterior(destino);
                // The copy goes to a side file that is then moved over the destination, so a
                // failed copy never leaves a half-written destination.
                var temporario = destino + ".novo";
                File.Copy(atual, temporario, true);
                File.Move(temporario, destino, true);
            }

            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Protocolo);
            if (key == null)
            {
                mensagem = "O Windows não permitiu habilitar a abertura automática pelo SyteVia.";
                return false;
            }
            key.SetValue(null, "URL:SyteVia Assinador");
            // The empty "URL Protocol" value is what makes Windows treat this key as a URL scheme.
            key.SetValue("URL Protocol", "");
            using var comando = key.CreateSubKey(@"shell\open\command");
            if (comando == null)
            {
                mensagem = "O Windows não permitiu concluir a instalação.";
                return false;
            }
            // "%1" receives the full opened link, and the quotes keep paths with spaces as single
            // arguments.
            comando.SetValue(null, $"\"{destino}\" \"%1\"");
            key.SetValue("Version", VersaoAtual());
            mensagem = $"SyteVia Assinador {VersaoAtual()} instalado com sucesso. Volte ao navegador e clique em “Já instalei, tentar de novo”.";
            return true;
        }
        catch (Exception ex)
        {
            mensagem = "Não foi possível instalar o SyteVia Assinador. " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The informational version is used first, then the assembly version, then an empty string.
    /// </summary>
    private static string VersaoAtual() => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

    private static void EncerrarVersaoAnterior(string destino)
    {
        var atual = Environment.ProcessId;
        foreach (var processo in Process.GetProcessesByName("FentaDor"))
        {
            try
            {
                if (processo.Id == atual) continue;
                // MainModule can throw for processes it cannot inspect, and the empty catch then
                // skips that process.
                var caminho = Path.GetFullPath(processo.MainModule?.FileName ?? "");
                if (!string.Equals(caminho, Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) continue;
                processo.CloseMainWindow();
                // The process is asked to close first and gets three seconds before it and its
                // children are killed.
                if (!processo.WaitForExit(3000))
                {
                    processo.Kill(true);
                    processo.WaitForExit(3000);
                }
            }
            catch { }
            finally { processo.Dispose(); }
        }
    }
}
