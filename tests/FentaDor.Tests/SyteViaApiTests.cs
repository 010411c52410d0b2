/*
 * Checks ValidarPreparo, which turns the prepare reply into the raw hash bytes or throws
 * SyteViaApiException with a code.
 */
namespace SyteVia.Assinador.Testes;

// Job 2: o que o SyteVia devolve no preparo é conferido antes de a chave ser usada.
public class SyteViaApiTests
{
    /// <summary>
    /// 64 hex digits decode to the 32 bytes of a SHA-256 digest.
    /// </summary>
    private static readonly string Hash64 = new('a', 64);

    [Theory]
    [InlineData("SHA256withRSA")]
    [InlineData("RSASSA-PKCS1-v1_5-SHA256")]
    public void ValidarPreparo_da_os_32_bytes_do_hash(string algoritmo) =>
        Assert.Equal(32, SyteViaApi.ValidarPreparo(new PrepareResponse(Hash64, algoritmo, "T")).Length);

    [Theory]
    [InlineData("SHA1withRSA", "abcd", "algoritmo_invalido")]
    [InlineData("SHA256withRSA", "zz", "hash_invalido")]
    [InlineData("SHA256withRSA", "abcd", "hash_invalido")]
    public void ValidarPreparo_recusa_algoritmo_e_hash_invalidos(string algoritmo, string hash, string codigo)
    {
        var erro = Assert.Throws<SyteViaApiException>(() => SyteViaApi.ValidarPreparo(new PrepareResponse(hash, algoritmo, "T")));
        Assert.Equal(codigo, erro.Code);
    }
}
