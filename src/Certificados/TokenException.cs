using System.Text.Json;
using Microsoft.Win32;

namespace SyteVia.Assinador.Certificados;

/// <summary>Uma falha conversando com o token, em texto que pode ir para o usuário.</summary>
public sealed class TokenException : Exception
{
    public TokenException(string mensagem, Exception? interna = null) : base(mensagem, interna) { }
}

/// <summary>
/// Onde está o driver PKCS#11 do fornecedor do token.
/// </summary>
public static class LocalizadorDeDriver
{
    /// <summary>
    /// The file sits in the user's roaming AppData, so each Windows user has their own choice.
    /// </summary>
    public static string ArquivoDeConfiguracao => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyteVia", "driver.txt");

    /// <summary>Caminho escolhido pela pessoa, ou null. Some sozinho se o arquivo sumiu.</summary>
    public static string? Configurado()
    {
        try
        {
            if (!File.Exists(ArquivoDeConfiguracao)) return null;
            var caminho = File.ReadAllText(ArquivoDeConfiguracao).Trim();
            // A saved path whose file no longer exists is ignored, and the search falls back to
            // the candidates.
            return File.Exists(caminho) ? caminho : null;
        }
        catch { return null; }
    }

    public static void Salvar(string caminho)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ArquivoDeConfiguracao)!);
        // The path is written as given; Configurado trims it when reading.
        File.WriteAllText(ArquivoDeConfiguracao, caminho);
    }

    public static string? Encontrar() =>
        Configurado() ?? Candidatos().FirstOrDefault(File.Exists);

    public static IEnumerable<string> Candidatos()
    {
        // The folder loop is the outer one, so folder order matters more than file order when more
        // than one driver is installed.
        foreach (var pasta in Pastas)
            foreach (var arquivo in Arquivos)
                yield return Path.Combine(pasta, arquivo);
    }

    /// <summary>
    /// Os caminhos realmente presentes, sem repetição, para mostrar na janela.
    /// </summary>
    public static List<string> Encontrados() =>
        Candidatos().Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static readonly string[] Arquivos =
    {
        "aetpkss1.dll",                 // GD StarSign
        "starsignpkcs11.dll",
        "starsignpkcs11_v2.dll",
        "gclib.dll",
        "sgpkcs11.dll",
        "eTPKCS11.dll",                 // SafeNet / Gemalto
        "aetpkss11.dll",
        "WDPKCS.dll",                   // Watchdata
        "watchdata/WDPKCS.dll",
        "asepkcs.dll",
        "gclib.dll",
        "pteidpkcs11.dll",
        "acospkcs11.dll",
        "ngp11v211.dll",
        "idprimepkcs11.dll",            // Gemalto IDPrime
    };

    private static readonly string[] Pastas =
    {
        @"C:\Windows\System32",
        @"C:\Windows\SysWOW64",
        @"C:\Program Files\Giesecke+Devrient",
        @"C:\Program Files\G+D",
        @"C:\Program Files\StarSign",
        @"C:\Program Files (x86)\Giesecke+Devrient",
        @"C:\Program Files (x86)\G+D",
        @"C:\Program Files (x86)\StarSign",
        @"C:\Program Files\SafeNet\Authentication\SAC\x64",
        @"C:\Program Files (x86)\SafeNet\Authentication\SAC\x32",
        @"C:\Program Files\Watchdata\Watchdata Brazil CSP",
        @"C:\Program Files (x86)\Watchdata\Watchdata Brazil CSP",
    };
}
