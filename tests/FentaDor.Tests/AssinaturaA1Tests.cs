/*
 * Runs the A1 signing flow over HTTP against a ServidorSyteVia in the same process, using the
 * program's own classes. CertificadoNaLoja is an xUnit class fixture: it adds a self-signed
 * certificate carrying the signer's CPF to the current user's personal store before the class
 * runs, and removes it afterwards. Each test opens its own request with NovoPedido and then
 * follows one order: DesafioAsync, pick the store item, PrepararAsync, ValidarPreparo, sign the
 * hash, ConcluirAsync. ServidorSyteVia refuses to conclude a request that has not been prepared.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SyteVia.Assinador.Certificados;
using SyteVia.Servidor;

namespace SyteVia.Assinador.Testes;

/// <summary>Um certificado A1 com a chave privada na loja do usuário enquanto os testes rodam.</summary>
public sealed class CertificadoNaLoja : IDisposable
{
    public const string Cpf = "12345678909";
    /// <summary>
    /// The CPF goes into the ICP-Brasil otherName of the SubjectAltName. That is what lets the item
    /// from the store match the CPF the service returns in the challenge.
    /// </summary>
    public X509Certificate2 Certificado { get; } = CertificadosDeTeste.Criar(RSA.Create(2048), "CN=MARIA SILVA A1", Cpf);

    public CertificadoNaLoja() => Loja(loja => loja.Add(Certificado));

    public void Dispose() => Loja(loja => loja.Remove(Certificado));

    private static void Loja(Action<X509Store> acao)
    {
        using var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        loja.Open(OpenFlags.ReadWrite);
        acao(loja);
    }
}

// Jobs 1, 2 e 8 contra o substituto do SyteVia, pelas classes do programa, como a MainWindow as junta.
public class AssinaturaA1Tests(CertificadoNaLoja a1) : IClassFixture<CertificadoNaLoja>
{
    /// <summary>
    /// Static, so every test in the class shares one listener on a free loopback port. Each test
    /// still gets a fresh request code from NovoPedido, so one test's concluded request cannot
    /// affect another.
    /// </summary>
    private static readonly ServidorSyteVia Servidor = new();

    private static SyteViaApi Api(string link) => new(LaunchRequest.Parse(link)!);

    private static SyteViaApi NovoPedido() =>
        Api(Servidor.NovoPedido("contrato.pdf", "%PDF-1.4 contrato"u8.ToArray(), "Maria Silva", CertificadoNaLoja.Cpf));

    [Fact]
    public async Task Desafio_traz_o_documento_e_o_signatario_do_pedido()
    {
        using var api = NovoPedido();
        var desafio = await api.DesafioAsync();
        Assert.Equal(("contrato.pdf", "Maria Silva", CertificadoNaLoja.Cpf), (desafio.Documento, desafio.Signatario, desafio.Cpf));
    }

    [Fact]
    public async Task Assina_com_o_certificado_a1_da_loja()
    {
        using var api = NovoPedido();
        var item = await ItemDoSignatario(api);
        Assert.True(item.PodeAssinar);

        var hash = SyteViaApi.ValidarPreparo(await api.PrepararAsync(item.CertificadoBase64, item.CadeiaBase64, item.OrigemApi));
        var resposta = await api.ConcluirAsync(Convert.ToBase64String(item.Assinador.AssinarHash(hash)));

        Assert.True(resposta.DocumentoConcluido);
    }

    [Fact]
    public async Task Erros_do_servico_chegam_como_codigo_e_texto()
    {
        using var api = NovoPedido();
        var item = await ItemDoSignatario(api);
        var hash = SyteViaApi.ValidarPreparo(await api.PrepararAsync(item.CertificadoBase64, item.CadeiaBase64, item.OrigemApi));

        var outroHash = SHA256.HashData("outros bytes"u8);
        // A signature over a different hash fails VerifyHash and leaves the request open. That is
        // why the correct signature on the next line still concludes it, and only the third call
        // gets already_signed.
        await Falha("signature_invalid", () => api.ConcluirAsync(Convert.ToBase64String(item.Assinador.AssinarHash(outroHash))));
        await api.ConcluirAsync(Convert.ToBase64String(item.Assinador.AssinarHash(hash)));
        await Falha("already_signed", () => api.ConcluirAsync(Convert.ToBase64String(item.Assinador.AssinarHash(hash))));

        using var codigoDesconhecido = Api("sytevia-signer://assinar?codigo=" + new string('Z', 40) + "&api=" + Servidor.Api);
        var erro = await Falha("invalid_code", () => codigoDesconhecido.DesafioAsync());
        Assert.Equal(Messages.Friendly("invalid_code", ""), erro.Message);
        Assert.Contains("não é mais válido", erro.Message);

        // Nothing is expected to listen on loopback port 1, so the client must turn the connection
        // failure into the code rede, not into an unhandled exception.
        using var semServico = Api("sytevia-signer://assinar?codigo=abcdefghijABCDEFGHIJ0123456789xy&api=http://127.0.0.1:1/api/public/assinador");
        await Falha("rede", () => semServico.DesafioAsync());
    }

    private async Task<CertificadoItem> ItemDoSignatario(SyteViaApi api)
    {
        var desafio = await api.DesafioAsync();
        // Single throws if the store holds no certificate with the fixture's thumbprint, or more
        // than one. Other certificates in the store are ignored.
        var item = RepositorioWindows.Listar().Single(i => i.Certificado.Thumbprint == a1.Certificado.Thumbprint);
        // PodeAssinar compares the certificate's CPF with this value, so it must be set from the
        // challenge before the item can be used.
        item.CpfEsperado = desafio.Cpf;
        return item;
    }

    private static async Task<SyteViaApiException> Falha(string codigo, Func<Task> chamada)
    {
        var erro = await Assert.ThrowsAsync<SyteViaApiException>(chamada);
        Assert.Equal(codigo, erro.Code);
        return erro;
    }
}
