namespace SyteVia.Assinador.Certificados;

/// <summary>Origem do certificado, para a tela mostrar um selo.</summary>
public enum Origem
{
    /// <summary>Certificado com a chave na loja do Windows.</summary>
    A1,

    /// <summary>Chave em token ou cartão.</summary>
    A3,
}

/// <summary>
/// Assina um hash SHA-256 com a chave de um certificado.
/// </summary>
public interface IAssinadorDeHash
{
    /// <summary>
    /// Returns the raw RSA signature; failures surface as InvalidOperationException carrying a
    /// message meant for the user.
    /// </summary>
    byte[] AssinarHash(byte[] hashSha256);
}
