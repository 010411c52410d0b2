/*
 * Signs an already computed SHA-256 hash with the RSA private key of a Windows store certificate,
 * producing a PKCS#1 v1.5 signature. AssinarHash opens the key, uses MesmaChavePublica to check
 * that it matches the certificate's public key, and only then signs. Key access errors surface as
 * InvalidOperationException carrying the user-facing message.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SyteVia.Assinador.Certificados;

/// <summary>
/// Assina hashes com a chave privada de um certificado do repositório do Windows.
/// </summary>
internal sealed class AssinadorWindows : IAssinadorDeHash
{
    /// <summary>
    /// Mensagem mostrada quando a chave privada não pode ser usada.
    /// </summary>
    internal const string MensagemChaveIndisponivel =
        "A chave privada deste certificado não está disponível neste computador.\n\n" +
        "Isso costuma acontecer quando o certificado foi importado sem a senha do " +
        "arquivo .pfx, quando ele pertence a outro usuário do Windows ou quando o " +
        "token/cartão não está conectado.\n\n" +
        "Conecte o token (A3) e escolha o certificado marcado como \"A3 (token ou " +
        "cartão)\", ou reinstale o certificado A1 a partir do arquivo .pfx original.";

    private readonly X509Certificate2 certificado;

    public AssinadorWindows(X509Certificate2 certificado)
    {
        this.certificado = certificado;
    }

    public byte[] AssinarHash(byte[] hashSha256)
    {
        RSA chave;
        try
        {
            // A CryptographicException here (the key cannot be opened) and a null result below (no
            // RSA private key) both lead to the same message.
            chave = certificado.GetRSAPrivateKey();
        }
        catch (CryptographicException erro)
        {
            throw new InvalidOperationException(
                MensagemChaveIndisponivel, erro);
        }
        if (chave == null)
            throw new InvalidOperationException(
                MensagemChaveIndisponivel);

        // The key is opened again on every call and disposed when the call ends.
        using (chave)
        {
            // Confere que a chave privada é a do certificado antes de assinar.
            try
            {
                using var pub = certificado.GetRSAPublicKey();
                // A key that does not match is rejected before signing. That
                // InvalidOperationException is not caught by the CryptographicException handler,
                // so its specific message reaches the caller.
                if (pub == null || !MesmaChavePublica(chave, pub))
                    throw new InvalidOperationException(
                        "A chave privada encontrada pelo Windows não corresponde ao " +
                        "certificado selecionado. Reinstale o certificado a partir do " +
                        "arquivo original e tente novamente.");
                // SignHash does not hash its input again, so callers must pass the 32-byte SHA-256
                // digest itself.
                return chave.SignHash(hashSha256, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (CryptographicException erro)
            {
                throw new InvalidOperationException(
                    MensagemChaveIndisponivel, erro);
            }
        }
    }

    /// <summary>
    /// Confere que o módulo e o expoente da chave privada são os mesmos do
    /// certificado.
    /// </summary>
    private static bool MesmaChavePublica(RSA privada, RSA publica)
    {
        // Passing false exports only the modulus and exponent.
        var parPriv = privada.ExportParameters(false);
        var parPub  = publica.ExportParameters(false);

        if (parPriv.Modulus == null || parPub.Modulus == null)
            return false;
        // FixedTimeEquals also returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(parPriv.Modulus, parPub.Modulus))
            return false;

        if (parPriv.Exponent == null || parPub.Exponent == null)
            return false;
        return CryptographicOperations.FixedTimeEquals(parPriv.Exponent, parPub.Exponent);
    }
}
