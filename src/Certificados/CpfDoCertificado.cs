using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SyteVia.Assinador.Certificados;

/// <summary>
/// Acha o CPF do signatário num certificado ICP-Brasil. Usado para amarrar o certificado
/// à pessoa que vai assinar.
/// </summary>
public static class CpfDoCertificado
{
    // OIDs da ICP-Brasil. O 1 é pessoa física; o 4 é responsável da pessoa jurídica,
    // e nesse caso o CPF é o do responsável, não o CNPJ da empresa.
    private const string OidPessoaFisica = "2.16.76.1.3.1";
    private const string OidResponsavelPessoaJuridica = "2.16.76.1.3.4";

    /// <returns>CPF com 11 dígitos, ou null quando o certificado não traz.</returns>
    public static string? Extrair(X509Certificate2 cert)
    {
        // 1º: SubjectAlternativeName, que é onde o ICP traz o CPF nos OIDs 2.16.76.1.3.1 e 3.4.
        foreach (var ext in cert.Extensions)
        {
            // Only the SubjectAlternativeName extension is read; the first one that yields a CPF
            // wins.
            if (ext.Oid?.Value != "2.5.29.17") continue;
            var cpf = ExtrairDeSubjectAltName(ext.RawData);
            if (cpf != null) return cpf;
        }

        // 2º: fallback de regex no subject, para certificado que não mapeou no SAN.
        var m = Regex.Match(cert.Subject, @"(?:^|:)\s*(\d{11})(?:\s|,|$)");
        return m.Success ? m.Groups[1].Value : null;
    }

    internal static string? ExtrairDeSubjectAltName(byte[] raw)
    {
        try
        {
            var reader = new AsnReader(raw, AsnEncodingRules.DER).ReadSequence();
            while (reader.HasData)
            {
                // Both tags are [0] constructed. The first is otherName inside the SAN; the second
                // is the explicit wrapper around its value.
                var entrada = new Asn1Tag(TagClass.ContextSpecific, 0, true);
                var tagDoValor = new Asn1Tag(TagClass.ContextSpecific, 0, true);

                // Other GeneralName kinds, such as email or DNS, are skipped whole so the reader
                // stays aligned on the next entry.
                if (!reader.PeekTag().HasSameClassAndValue(entrada))
                {
                    reader.ReadEncodedValue();
                    continue;
                }

                var seq = reader.ReadSequence(entrada);
                var oid = seq.ReadObjectIdentifier();
                // Any other otherName OID is skipped. The rest of its content never needs to be
                // read, because seq is a separate reader.
                if (oid != OidPessoaFisica && oid != OidResponsavelPessoaJuridica) continue;

                var valor = seq.ReadSequence(tagDoValor);
                var conteudo = LerConteudo(valor);
                if (conteudo == null) continue;

                // O valor começa pela data de nascimento (DDMMAAAA) e segue com o CPF.
                var digitos = new string(conteudo.Where(char.IsDigit).ToArray());
                if (digitos.Length >= 19) return digitos.Substring(8, 11);
                // A value with exactly 11 digits is taken as the CPF alone. Other lengths, from 12
                // to 18 or under 11, go on to the next entry.
                if (digitos.Length == 11) return digitos;
            }
        }
        catch (AsnContentException)
        {
            // SAN malformado não derruba a busca pelo CPF.
        }
        return null;
    }

    private static string? LerConteudo(AsnReader valor)
    {
        if (!valor.HasData) return null;
        try
        {
            var tag = valor.PeekTag();
            if (tag.TagClass != TagClass.Universal) return null;
            // Only these universal string types are read. An octet string is decoded as ASCII, and
            // any other type makes this entry yield no CPF.
            return (UniversalTagNumber)tag.TagValue switch
            {
                UniversalTagNumber.OctetString => Encoding.ASCII.GetString(valor.ReadOctetString()),
                UniversalTagNumber.PrintableString => valor.ReadCharacterString(UniversalTagNumber.PrintableString),
                UniversalTagNumber.UTF8String => valor.ReadCharacterString(UniversalTagNumber.UTF8String),
                UniversalTagNumber.IA5String => valor.ReadCharacterString(UniversalTagNumber.IA5String),
                _ => null
            };
        }
        catch (AsnContentException) { return null; }
        catch (DecoderFallbackException) { return null; }
    }
}
