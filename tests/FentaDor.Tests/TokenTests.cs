/*
 * Tests the A3 path on a SoftHSM2 token. TokenDeTeste rebuilds the token store and loads a private
 * RSA key and its certificate into it. The tests cover the saved driver path, opening the token
 * with and without a PIN, a wrong PIN, and a missing driver. They also run one full signing
 * against a ServidorSyteVia. The static constructor points the configuration folder at a new temp
 * directory, so driver.txt never lands in the user's real settings. Each test that needs a driver
 * saves one itself, so the result does not depend on test order.
 */
using System.Security.Cryptography;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using SyteVia.Assinador.Certificados;
using SyteVia.Servidor;

namespace SyteVia.Assinador.Testes;

/// <summary>
/// Um token A3 no SoftHSM2, na pasta "tokens" de softhsm2.conf: a chave RSA (privada) e o seu
/// certificado, com o CPF do signatário, sob o mesmo CKA_ID.
/// </summary>
public sealed class TokenDeTeste
{
    public const string Modulo = "/usr/lib/softhsm/libsofthsm2.so";
    public const string Pin = "1234";
    public const string Cpf = "52998224725";

    public TokenDeTeste()
    {
        // Deleting the folder means each run starts from an empty SoftHSM store instead of tokens
        // left by earlier runs.
        if (Directory.Exists("tokens")) Directory.Delete("tokens", true);
        Directory.CreateDirectory("tokens");

        var fabricas = new Pkcs11InteropFactories();
        using var biblioteca = fabricas.Pkcs11LibraryFactory.LoadPkcs11Library(fabricas, Modulo, AppType.MultiThreaded);
        // The token is initialized with the security officer PIN. The slot list is then read again
        // and the slot found by its label, not by reusing index 0.
        biblioteca.GetSlotList(SlotsType.WithTokenPresent)[0].InitToken("87654321", "FentaDor");
        var slot = biblioteca.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().Label == "FentaDor");
        using var sessao = slot.OpenSession(SessionType.ReadWrite);
        // The user PIN can only be set while logged in as security officer; the user then logs in
        // to create the objects.
        sessao.Login(CKU.CKU_SO, "87654321");
        sessao.InitPin(Pin);
        sessao.Logout();
        sessao.Login(CKU.CKU_USER, Pin);

        using var chave = RSA.Create(2048);
        var certificado = CertificadosDeTeste.Criar(chave, "CN=JOSE TOKEN A3", Cpf);
        var p = chave.ExportParameters(true);
        var id = new byte[] { 0xA3, 0x01 };
        // Sends each value to the factory overload for its type; any other type throws, naming the
        // attribute.
        IObjectAttribute A(CKA tipo, object valor) => valor switch
        {
            byte[] b => fabricas.ObjectAttributeFactory.Create(tipo, b),
            bool b => fabricas.ObjectAttributeFactory.Create(tipo, b),
            CKO c => fabricas.ObjectAttributeFactory.Create(tipo, c),
            CKK k => fabricas.ObjectAttributeFactory.Create(tipo, k),
            CKC c => fabricas.ObjectAttributeFactory.Create(tipo, c),
            _ => throw new ArgumentException(tipo.ToString()),
        };
        // CKA_TOKEN keeps the key in the store after the session ends, CKA_PRIVATE hides it until
        // a user logs in, and CKA_SIGN lets it sign. All the CRT parts are given so the module
        // holds the full key.
        sessao.CreateObject([
            A(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), A(CKA.CKA_KEY_TYPE, CKK.CKK_RSA), A(CKA.CKA_TOKEN, true),
            A(CKA.CKA_PRIVATE, true), A(CKA.CKA_SIGN, true), A(CKA.CKA_ID, id),
            A(CKA.CKA_MODULUS, p.Modulus!), A(CKA.CKA_PUBLIC_EXPONENT, p.Exponent!), A(CKA.CKA_PRIVATE_EXPONENT, p.D!),
            A(CKA.CKA_PRIME_1, p.P!), A(CKA.CKA_PRIME_2, p.Q!), A(CKA.CKA_EXPONENT_1, p.DP!),
            A(CKA.CKA_EXPONENT_2, p.DQ!), A(CKA.CKA_COEFFICIENT, p.InverseQ!),
        ]);
        // The same CKA_ID as the key is what ties this certificate to the private key that signs
        // for it.
        sessao.CreateObject([
            A(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), A(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), A(CKA.CKA_TOKEN, true),
            A(CKA.CKA_PRIVATE, false), A(CKA.CKA_ID, id), A(CKA.CKA_SUBJECT, certificado.SubjectName.RawData),
            A(CKA.CKA_VALUE, certificado.RawData),
        ]);
        sessao.Logout();
    }
}

// Jobs 3 e 4: o driver escolhido fica guardado em driver.txt e é por ele que o token é aberto.
public class TokenTests : IClassFixture<TokenDeTeste>
{
    static TokenTests()
    {
        // No Linux o .NET tira a pasta de dados do usuário de XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("fentador-config").FullName);
    }

    [Fact]
    public void Driver_salvo_e_o_encontrado_ate_o_arquivo_sumir()
    {
        // GetTempFileName creates the file, so the saved path exists until it is deleted below.
        // After that, Configurado gives null, so it checks the file as well as the saved text.
        var driver = Path.GetTempFileName();
        LocalizadorDeDriver.Salvar(driver);
        Assert.Equal(driver, LocalizadorDeDriver.Configurado());
        Assert.Equal(driver, LocalizadorDeDriver.Encontrar());

        File.Delete(driver);
        Assert.Null(LocalizadorDeDriver.Configurado());
    }

    [Fact]
    public async Task Assina_com_o_token_a3_pelo_driver_escolhido()
    {
        // With the SoftHSM module saved as the driver, Encontrar returns it. Opening without a PIN
        // lists nothing, but it leaves a session open that Entrar then logs into.
        LocalizadorDeDriver.Salvar(TokenDeTeste.Modulo);
        using var token = new RepositorioToken();
        Assert.Empty(token.AbrirSemPin(LocalizadorDeDriver.Encontrar()));
        Assert.True(token.TemSessao);

        token.Entrar(TokenDeTeste.Pin);
        var item = Assert.Single(token.ListarAtuais());
        Assert.Equal("a3", item.OrigemApi);

        using var servidor = new ServidorSyteVia();
        using var api = new SyteViaApi(LaunchRequest.Parse(
            servidor.NovoPedido("procuracao.pdf", "%PDF-1.7 procuracao"u8.ToArray(), "Jose Token", TokenDeTeste.Cpf))!);
        // The token certificate and this request share TokenDeTeste.Cpf, which is what makes
        // PodeAssinar true.
        item.CpfEsperado = (await api.DesafioAsync()).Cpf;
        Assert.True(item.PodeAssinar);
        var hash = SyteViaApi.ValidarPreparo(await api.PrepararAsync(item.CertificadoBase64, item.CadeiaBase64, item.OrigemApi));
        var resposta = await api.ConcluirAsync(Convert.ToBase64String(item.Assinador.AssinarHash(hash)));

        Assert.True(resposta.DocumentoConcluido);
    }

    [Fact]
    public void Pin_errado_e_recusado_e_o_certo_entra_na_mesma_sessao_ou_ao_abrir()
    {
        using var token = new RepositorioToken();
        token.AbrirSemPin(TokenDeTeste.Modulo);
        // The wrong PIN throws, yet the same object accepts the right PIN afterwards without being
        // reopened.
        var erro = Assert.Throws<TokenException>(() => token.Entrar("0000"));
        Assert.StartsWith("Senha (PIN) incorreta", erro.Message);
        token.Entrar(TokenDeTeste.Pin);
        Assert.Single(token.ListarAtuais());

        // Abrir opens with the driver and the PIN in one call and leaves the token authenticated.
        Assert.Single(token.Abrir(TokenDeTeste.Modulo, TokenDeTeste.Pin));
        Assert.True(token.Autenticado);
    }

    [Fact]
    public void Sem_driver_pede_para_instalar_o_programa_do_fabricante()
    {
        // Removes any driver saved by other tests, so Abrir gets neither a saved path nor one
        // passed in.
        if (File.Exists(LocalizadorDeDriver.ArquivoDeConfiguracao)) File.Delete(LocalizadorDeDriver.ArquivoDeConfiguracao);
        using var token = new RepositorioToken();
        var erro = Assert.Throws<TokenException>(() => token.Abrir(null, TokenDeTeste.Pin));
        Assert.Contains("Instale o programa do fabricante", erro.Message);
    }
}
