using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SyteVia.Assinador.Certificados;

/// <summary>
/// Certificados A1 instalados no repositório do Windows.
///
/// Pega o que serve para assinar e deixa de fora o que não serve:
///
///   - Sem chave privada: alguns aparecem instalados na loja por terem sido
///     usados numa conexão HTTPS, mas não carregam a chave. Não assinam nada.
///
///   - Vencidos.
///
///   - De algoritmo não-RSA (EC-DSA, p. ex.): só RSA é aceito.
///
///   - Com a chave em hardware (token ou cartão).
/// </summary>
public static class RepositorioWindows
{
    /// <summary>
    /// Both the user and machine stores are read, and a store that cannot be opened is skipped, so
    /// the result may be empty but never throws.
    /// </summary>
    public static List<CertificadoItem> Listar()
    {
        var lista = new List<CertificadoItem>();

        foreach (var local in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var loja = new X509Store(StoreName.My, local);
                loja.Open(OpenFlags.OpenExistingOnly);

                foreach (var cert in loja.Certificates)
                {
                    if (!cert.HasPrivateKey) continue;
                    // NotAfter is in local time, so it is compared with DateTime.Now rather than
                    // UtcNow.
                    if (DateTime.Now > cert.NotAfter) continue;
                    if (cert.GetKeyAlgorithm() != "1.2.840.113549.1.1.1") continue; // OID do RSA

                    // A certificate installed in both stores appears once; the copy from
                    // CurrentUser wins because that store is read first.
                    if (lista.Any(i => i.Certificado.Thumbprint == cert.Thumbprint))
                        continue;

                    // A key that cannot be opened gives false here, so such a certificate stays in
                    // the list with ChaveDisponivel false instead of being dropped.
                    var emHardware = ChaveEstaEmHardware(cert);

                    // Chave em token ou cartão fica fora desta lista.
                    if (emHardware) continue;

                    lista.Add(new CertificadoItem
                    {
                        Origem          = Origem.A1,
                        Certificado     = cert,
                        Cadeia          = MontarCadeia(cert),
                        Assinador       = new AssinadorWindows(cert),
                        ChaveDisponivel = ChaveUtilizavel(cert),
                        ChaveEmHardware = emHardware,
                    });
                }
            }
            catch
            {
                // Loja inacessível — segue com a outra.
            }
        }

        // Sorted by holder name without regard to case, using the current culture's rules.
        return lista.OrderBy(i => i.Titular, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Monta a cadeia a partir do que está instalado, sem consultar revogação,
    /// sem o próprio certificado e com no máximo 10 elementos.
    /// </summary>
    internal static List<X509Certificate2> MontarCadeia(X509Certificate2 cert)
    {
        var cadeia = new List<X509Certificate2>();

        try
        {
            using var chain = new X509Chain();
            // Revocation is not checked, so building the chain needs no network; AllFlags keeps
            // Build from failing on an untrusted or expired chain.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.Build(cert);

            foreach (var elemento in chain.ChainElements)
                if (elemento.Certificate.Thumbprint != cert.Thumbprint)
                    cadeia.Add(elemento.Certificate);
        }
        catch
        {
            // Cadeia incompleta: segue com o que foi montado.
        }

        // The leaf itself is excluded, so for a leaf, an intermediate and a root the list holds
        // two certificates.
        return cadeia.Take(10).ToList();
    }

    /// <summary>
    /// Um certificado pode aparecer na loja sem a chave privada acessível (outro
    /// usuário do Windows, importação sem senha).
    /// </summary>
    internal static bool ChaveUtilizavel(X509Certificate2 cert)
    {
        try
        {
            using var chave = cert.GetRSAPrivateKey();
            if (chave == null)
                return false;
            // Reading KeySize forces the key to be opened, so an inaccessible key fails here
            // rather than at signing time.
            _ = chave.KeySize;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Diz se a chave está em hardware: pelo CSP, o que ele informa; pelo CNG,
    /// provedor de smart card ou token.
    /// </summary>
    internal static bool ChaveEstaEmHardware(X509Certificate2 cert)
    {
        try
        {
            using var chave = cert.GetRSAPrivateKey();

            if (chave is RSACryptoServiceProvider csp)
                return csp.CspKeyContainerInfo.HardwareDevice;

            if (chave is RSACng cng)
            {
                // Only the provider name is matched, so a hardware provider whose name lacks
                // "Smart Card" or "Token" counts as software.
                var provedor = cng.Key?.Provider?.Provider ?? string.Empty;
                return provedor.Contains("Smart Card", StringComparison.OrdinalIgnoreCase)
                    || provedor.Contains("Token", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }

        return false;
    }
}
