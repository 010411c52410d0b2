using SyteVia.Assinador.Certificados;

namespace SyteVia.Assinador.Testes;

// Jobs 3 e 4: o driver escolhido fica guardado em driver.txt e é por ele que o token é aberto.
public class TokenTests
{
    static TokenTests()
    {
        // No Linux o .NET tira a pasta de dados do usuário de XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("fentador-config").FullName);
    }

    [Fact]
    public void Driver_salvo_e_o_encontrado_ate_o_arquivo_sumir()
    {
        var driver = Path.GetTempFileName();
        LocalizadorDeDriver.Salvar(driver);
        Assert.Equal(driver, LocalizadorDeDriver.Configurado());
        Assert.Equal(driver, LocalizadorDeDriver.Encontrar());

        File.Delete(driver);
        Assert.Null(LocalizadorDeDriver.Configurado());
    }
}
