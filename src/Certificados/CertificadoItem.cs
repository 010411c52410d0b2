using System.Security.Cryptography.X509Certificates;

namespace SyteVia.Assinador.Certificados;

/// <summary>
/// Um certificado que dá para usar para assinar, de onde ele veio e quem sabe assinar com ele.
/// </summary>
public sealed class CertificadoItem
{
    public required Origem Origem { get; init; }
    public required X509Certificate2 Certificado { get; init; }
    public required IAssinadorDeHash Assinador { get; init; }

    /// <summary>Cadeia de certificação até a raiz, de baixo para cima. Vai na assinatura.</summary>
    public IReadOnlyList<X509Certificate2> Cadeia { get; init; } = Array.Empty<X509Certificate2>();

    public string Titular => ExtrairCn(Certificado.Subject);
    public string Emissor => ExtrairCn(Certificado.Issuer);
    public string Cpf => CpfDoCertificado.Extrair(Certificado) ?? "";
    /// <summary>
    /// Local time is compared with NotBefore and NotAfter; both ends count as valid.
    /// </summary>
    public bool Valido => DateTime.Now >= Certificado.NotBefore && DateTime.Now <= Certificado.NotAfter;

    /// <summary>RSA é o único algoritmo que a padronização do governo aceita.</summary>
    public bool AlgoritmoSuportado => Certificado.GetKeyAlgorithm() == "1.2.840.113549.1.1.1";

    /// <summary>
    /// CPF do signatário do documento. Vazio quando a tela ainda não perguntou, ou quando
    /// não há como saber, caso em que qualquer certificado vale.
    /// </summary>
    public string? CpfEsperado { get; set; }

    /// <summary>
    /// Se o certificado é da pessoa que está assinando.
    /// </summary>
    public bool Compativel => string.IsNullOrEmpty(CpfEsperado)
        || (Cpf.Length == 11 && Cpf == CpfEsperado);

    public bool ChaveDisponivel { get; init; } = true;

    /// <summary>
    /// Se o certificado nasceu em hardware. `Origem` descreve de onde o arquivo veio;
    /// este campo descreve onde a chave está, e os dois respondem perguntas diferentes.
    /// </summary>
    public bool ChaveEmHardware { get; init; }

    /// <summary>
    /// All four conditions must hold; Descricao shows a separate tag for each one that fails, so
    /// the user can see why a line cannot sign.
    /// </summary>
    public bool PodeAssinar => Compativel && Valido && ChaveDisponivel && AlgoritmoSuportado;

    /// <summary>Como apareceria para uma pessoa que não sabe o que é A1 nem A3.</summary>
    public string OrigemTexto => Origem == Origem.A3 || ChaveEmHardware
        ? "A3 — token/cartão"
        : "A1 — arquivo instalado";

    /// <summary>Texto da linha na tela, para o signatário reconhecer o certificado.</summary>
    public string Descricao
    {
        get
        {
            var s = new System.Text.StringBuilder();
            s.Append(Titular);
            // The CPF is masked only when it has 11 digits; any other value is shown as it stands.
            if (!string.IsNullOrEmpty(Cpf)) s.Append("  ·  CPF ").Append(MascararCpf(Cpf));
            s.Append("  ·  ").Append(OrigemTexto);
            s.Append("  ·  válido até ").Append(Certificado.NotAfter.ToString("dd/MM/yyyy"));
            if (!Valido) s.Append("  ·  FORA DA VALIDADE");
            if (!Compativel) s.Append("  ·  OUTRO TITULAR");
            if (!ChaveDisponivel) s.Append("  ·  SEM CHAVE PRIVADA NESTE COMPUTADOR");
            if (!AlgoritmoSuportado) s.Append("  ·  ALGORITMO NÃO SUPORTADO");
            return s.ToString();
        }
    }

    /// <summary>O que vai na evidência: o certificado em Base64, sem quebra de linha.</summary>
    public string CertificadoBase64 => Convert.ToBase64String(Certificado.RawData);

    /// <summary>A cadeia em Base64, no formato que o campo certificado_raiz aceita.</summary>
    public IReadOnlyList<string> CadeiaBase64 =>
        Cadeia.Select(c => Convert.ToBase64String(c.RawData)).ToList();

    /// <summary>origem="a1" ou "a3". Vai na evidência.</summary>
    public string OrigemApi => Origem != Origem.A1 ? "a3" : "a1";

    /// <summary>12345678901 → 123.***.***-01</summary>
    private static string MascararCpf(string cpf) =>
        cpf.Length == 11 ? cpf[..3] + ".***.***-" + cpf[9..] : cpf;

    /// <summary>"CN=JOAO, O=ICP-Brasil, ..." → "JOAO"</summary>
    private static string ExtrairCn(string dn)
    {
        foreach (var parte in dn.Split(','))
        {
            var p = parte.Trim();
            // Only the first CN is returned, and a comma inside a value splits it, so an escaped
            // comma cuts the name short. Without any CN the whole DN is shown.
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p[3..].Trim();
        }
        return dn;
    }
}
