/*
 * Checks which links and pasted codes LaunchRequest accepts. Plain http is allowed only for a
 * loopback host, and https only for the allowed domain and its subdomains, always on the
 * /api/public/assinador path. The code must be 32 letters or digits. ParseCodigoOuLink also takes
 * a bare code, drops whitespace inside it and falls back to ApiPadrao.
 */
namespace SyteVia.Assinador.Testes;

// Jobs 1 e 5: o link do navegador e o código colado na tela.
public class LaunchRequestTests
{
    private const string Codigo = "abcdefghijABCDEFGHIJ0123456789xy";

    /// <summary>
    /// The api parameter is escaped, as NovoPedido does, so Parse has to unescape it to get the Uri
    /// back.
    /// </summary>
    private static string Link(string api, string codigo = Codigo) =>
        "sytevia-signer://assinar?codigo=" + codigo + "&api=" + Uri.EscapeDataString(api);

    [Fact]
    public void Parse_aceita_loopback_em_http_e_dominio_permitido_em_https()
    {
        var link = Link("http://127.0.0.1:5123/api/public/assinador");
        var pedido = LaunchRequest.Parse(link);
        Assert.NotNull(pedido);
        Assert.Equal(Codigo, pedido.Code);
        Assert.Equal(new Uri("http://127.0.0.1:5123/api/public/assinador"), pedido.Api);
        Assert.Equal(link, pedido.LinkOriginal);

        var remoto = LaunchRequest.Parse(Link("https://app.assinatura.example/api/public/assinador"));
        Assert.Equal("app.assinatura.example", remoto?.Api.Host);
    }

    [Theory]
    [InlineData("http://assinatura.example/api/public/assinador", Codigo)]
    [InlineData("https://outro.example/api/public/assinador", Codigo)]
    [InlineData("https://assinatura.example/api/outra", Codigo)]
    [InlineData("https://assinatura.example/api/public/assinador", "curto123")]
    [InlineData("https://assinatura.example/api/public/assinador", "abcdefghijABCDEFGHIJ0123456789x!")]
    public void Parse_recusa_host_caminho_e_codigo_invalidos(string api, string codigo) =>
        Assert.Null(LaunchRequest.Parse(Link(api, codigo)));

    [Fact]
    public void ParseCodigoOuLink_aceita_codigo_com_espacos_e_link_inteiro()
    {
        // The spaces and the newline are removed, leaving the 32-character code; with no api
        // given, the default endpoint is used.
        var colado = LaunchRequest.ParseCodigoOuLink("  abcdefghij ABCDEFGHIJ\n0123456789xy ");
        Assert.Equal(Codigo, colado?.Code);
        Assert.Equal(new Uri(LaunchRequest.ApiPadrao), colado?.Api);

        var link = LaunchRequest.ParseCodigoOuLink(Link("http://localhost:5123/api/public/assinador"));
        Assert.Equal(Codigo, link?.Code);
        Assert.Equal("localhost", link?.Api.Host);
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("abc123")]
    public void ParseCodigoOuLink_recusa_texto_vazio_e_codigo_curto(string texto) =>
        Assert.Null(LaunchRequest.ParseCodigoOuLink(texto));
}
