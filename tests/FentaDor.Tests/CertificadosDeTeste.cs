using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SyteVia.Assinador.Testes;

/// <summary>Certificados feitos na hora, no formato ICP-Brasil que o programa lê.</summary>
internal static class CertificadosDeTeste
{
    /// <summary>
    /// Com <paramref name="cpfNoSan"/>, o CPF vai no otherName 2.16.76.1.3.1 do SubjectAltName
    /// (data de nascimento DDMMAAAA, CPF, NIS); sem ele, só o que estiver no <paramref name="assunto"/>.
    /// </summary>
    public static X509Certificate2 Criar(RSA chave, string assunto, string? cpfNoSan = null, int diasDeValidade = 365)
    {
        var pedido = new CertificateRequest(assunto, chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (cpfNoSan != null)
        {
            var san = new AsnWriter(AsnEncodingRules.DER);
            var contexto0 = new Asn1Tag(TagClass.ContextSpecific, 0, true);
            using (san.PushSequence())
            using (san.PushSequence(contexto0))
            {
                san.WriteObjectIdentifier("2.16.76.1.3.1");
                using (san.PushSequence(contexto0))
                    san.WriteOctetString(Encoding.ASCII.GetBytes("01021980" + cpfNoSan + "12345678901"));
            }
            pedido.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.Encode(), false));
        }
        var agora = DateTimeOffset.Now;
        return diasDeValidade > 0
            ? pedido.CreateSelfSigned(agora.AddDays(-1), agora.AddDays(diasDeValidade))
            : pedido.CreateSelfSigned(agora.AddDays(-10), agora.AddDays(diasDeValidade - 1));
    }
}
