/*
 * Collects setup information when the window is built, then on button clicks lists the
 * certificates stored in Windows (A1) or on a token (A3, after a PIN). For each certificate it
 * signs a fixed SHA-256 digest and checks the result against the certificate's public RSA key. All
 * output builds up in one log that is mirrored to the screen and can be copied to the clipboard.
 */
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;

namespace SyteVia.Assinador;

public partial class DiagnosticsWindow : Window
{
    /// <summary>
    /// The log holds everything since the window opened, so copying always includes the header and
    /// every test run so far.
    /// </summary>
    private readonly StringBuilder _log = new();

    public DiagnosticsWindow()
    {
        InitializeComponent();
        Escrever("SyteVia Assinador — modo de teste");
        Escrever("Versão: " + (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "não informada"));
        Escrever($"Windows: {Environment.OSVersion.VersionString} ({(Environment.Is64BitProcess ? "64 bits" : "32 bits")})");
        Escrever("");
        Escrever("Drivers de token encontrados neste computador:");
        var drivers = Certificados.LocalizadorDeDriver.Encontrados();
        if (drivers.Count == 0) Escrever("  (nenhum encontrado automaticamente)");
        foreach (var caminho in drivers) Escrever("  " + caminho);
        var configurado = Certificados.LocalizadorDeDriver.Configurado();
        if (configurado != null) Escrever("  driver escolhido manualmente: " + configurado);
        Escrever("");
    }

    private void TestarA1_Click(object sender, RoutedEventArgs e)
    {
        Escrever("== Certificados neste computador (A1) ==");
        var itens = Certificados.RepositorioWindows.Listar();
        if (itens.Count == 0) Escrever("  Nenhum certificado com chave privada encontrado.");
        foreach (var item in itens) TestarItem(item);
        Escrever("");
    }

    private void TestarA3_Click(object sender, RoutedEventArgs e)
    {
        // O token só lista os certificados depois que o PIN é informado.
        var janela = new PinWindow { Owner = this };
        // If the PIN dialog is cancelled or closed, nothing is logged and the token is never
        // opened.
        if (janela.ShowDialog() != true) return;

        Escrever("== Certificados no token (A3) ==");
        // The using block disposes the repository even when opening fails. Only TokenException is
        // logged here; any other exception goes to the application-wide handler.
        using var repositorio = new Certificados.RepositorioToken();
        try
        {
            var driver = Certificados.LocalizadorDeDriver.Encontrar();
            var itens = repositorio.Abrir(driver, janela.Pin);
            // This is read after Abrir, so it shows the driver that was actually loaded.
            Escrever("  driver usado: " + repositorio.CaminhoDriver);
            foreach (var item in itens) TestarItem(item);
        }
        catch (Certificados.TokenException ex)
        {
            Escrever("  ERRO: " + ex.Message);
            if (ex.InnerException != null) Escrever("  detalhe: " + ex.InnerException.Message);
        }
        Escrever("");
    }

    private void TestarItem(Certificados.CertificadoItem item)
    {
        Escrever($"  - {item.Descricao}");
        Escrever($"    emissor: {item.Emissor}");
        Escrever($"    cadeia: {item.Cadeia.Count} certificado(s)");

        // Prova de que a chave privada realmente assina e que a assinatura confere com a pública —
        // exatamente o que o servidor vai fazer depois.
        var dados = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("teste sytevia"));
        // A failure on one certificate is written to the log and the loop continues with the next
        // one.
        try
        {
            var assinatura = item.Assinador.AssinarHash(dados);
            using var rsa = item.Certificado.GetRSAPublicKey();
            // A certificate with no RSA public key counts as failed verification, not as an error.
            // The SHA-256 and PKCS#1 v1.5 choice matches the algorithms that ValidarPreparo
            // accepts.
            var confere = rsa != null &&
                          rsa.VerifyHash(dados, assinatura, System.Security.Cryptography.HashAlgorithmName.SHA256,
                              System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            // The signature length equals the key size in bytes, for example 256 bytes for a
            // 2048-bit key.
            Escrever(confere
                ? $"    assinatura de teste: OK ({assinatura.Length} bytes)"
                : "    assinatura de teste: FALHOU na conferência — este certificado geraria assinatura inválida.");
        }
        catch (Exception ex)
        {
            Escrever("    assinatura de teste: ERRO — " + ex.Message);
        }
    }

    private void Copiar_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw when another process is holding the clipboard, so the user is
        // told to copy by hand instead.
        try
        {
            Clipboard.SetText(_log.ToString());
            MessageBox.Show("Resultado copiado. Cole na conversa com o SyteVia.", "Copiado",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch
        {
            MessageBox.Show("Não foi possível copiar. Selecione o texto e use Ctrl+C.", "Copiar",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Escrever(string linha)
    {
        _log.AppendLine(linha);
        Saida.Text = _log.ToString();
        // Scrolls so that the newest line stays visible.
        Saida.ScrollToEnd();
    }
}
