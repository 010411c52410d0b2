/*
 * Checks that the CPF is read from an ICP-Brasil certificate and that only the signer's own,
 * currently valid certificate may sign. Extrair prefers the otherName in the SubjectAltName and
 * otherwise takes the digits after the colon in the subject, giving null when neither holds one.
 * PodeAssinar is checked across a matching CPF, a different CPF and an expired certificate.
 */
using System.Security.Cryptography;
using SyteVia.Assinador.Certificados;

namespace SyteVia.Assinador.Testes;

// Job 1: o certificado do signatário é reconhecido pelo CPF e só ele pode assinar.
public class CertificadoTests
{
    private const string CpfSignatario = "12345678909";
    private static readonly RSA Chave = RSA.Create(2048);

    [Fact]
    public void Extrair_le_o_cpf_do_san_icp_depois_do_assunto_e_nada_sem_ambos()
    {
        Assert.Equal(CpfSignatario, CpfDoCertificado.Extrair(
            CertificadosDeTeste.Criar(Chave, "CN=MARIA SILVA", CpfSignatario)));
        Assert.Equal("98765432100", CpfDoCertificado.Extrair(
            CertificadosDeTeste.Criar(Chave, "CN=JOAO SOUZA:98765432100, O=ICP-Brasil")));
        Assert.Null(CpfDoCertificado.Extrair(CertificadosDeTeste.Criar(Chave, "CN=SEM CPF")));
    }

    [Theory]
    [InlineData(CpfSignatario, 365, true)]
    [InlineData("98765432100", 365, false)]
    [InlineData(CpfSignatario, -1, false)]
    public void PodeAssinar_so_com_o_cpf_do_signatario_e_dentro_da_validade(string cpfDoCertificado, int dias, bool podeAssinar)
    {
        var item = new CertificadoItem
        {
            Origem = Origem.A1,
            Certificado = CertificadosDeTeste.Criar(Chave, "CN=TITULAR", cpfDoCertificado, dias),
            Assinador = new NaoAssina(),
            CpfEsperado = CpfSignatario,
        };
        Assert.Equal(podeAssinar, item.PodeAssinar);
    }

    /// <summary>
    /// Throws if called, which shows that PodeAssinar decides without ever signing.
    /// </summary>
    private sealed class NaoAssina : IAssinadorDeHash
    {
        public byte[] AssinarHash(byte[] hashSha256) => throw new NotSupportedException();
    }
}
