/*
 * Turns a sytevia-signer link, or a bare code typed by the user, into a request holding a code and
 * an API address. Parse reads the codigo and api query values and limits the API to HTTPS or
 * loopback, on allowed hosts, at one fixed path. ParseCodigoOuLink builds the same kind of link
 * around the default API for a bare code. Any failed check returns null.
 */
namespace SyteVia.Assinador;

public sealed class LaunchRequest
{
    public const string ApiPadrao = "https://assinatura.example/api/public/assinador";

    private static readonly string[] DominiosPermitidos = ["assinatura.example", "lovable.app"];

    public static bool HostPermitido(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        foreach (var dominio in DominiosPermitidos)
        {
            if (string.Equals(host, dominio, StringComparison.OrdinalIgnoreCase)) return true;
            // The leading dot makes sub.assinatura.example match while xassinatura.example does
            // not.
            if (host.EndsWith("." + dominio, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public required string Code { get; init; }
    public required Uri Api { get; init; }
    public string LinkOriginal { get; init; } = "";

    public static LaunchRequest? Parse(string raw)
    {
        // Relative or malformed input gives null, and so does any scheme other than
        // sytevia-signer, compared without case.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
        if (!string.Equals(uri.Scheme, "sytevia-signer", StringComparison.OrdinalIgnoreCase)) return null;

        // Keys match without case, and a repeated key keeps its last value.
        var query = LerQuery(uri.Query);
        query.TryGetValue("codigo", out var code);
        query.TryGetValue("api", out var apiRaw);
        // The code must be 32 to 128 characters of ASCII letters, digits, '-' or '_'. It can
        // therefore go into a link without escaping.
        if (string.IsNullOrWhiteSpace(code) || code.Length < 32 || code.Length > 128) return null;
        if (code.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) return null;
        if (string.IsNullOrWhiteSpace(apiRaw)) return null;
        if (!Uri.TryCreate(apiRaw, UriKind.Absolute, out var api)) return null;
        // Loopback addresses may use plain HTTP and skip the host list; every other address needs
        // HTTPS and an allowed host.
        if (api.Scheme != Uri.UriSchemeHttps && !api.IsLoopback) return null;
        if (!api.IsLoopback && !HostPermitido(api.Host)) return null;
        // The path must match exactly, with case, so a trailing slash fails.
        if (!api.AbsolutePath.Equals("/api/public/assinador", StringComparison.Ordinal)) return null;
        // An API address carrying user info, a query or a fragment is rejected.
        if (!string.IsNullOrEmpty(api.UserInfo) || api.Fragment.Length > 0 || api.Query.Length > 0) return null;

        return new LaunchRequest { Code = code, Api = api, LinkOriginal = raw };
    }

    /// <summary>Aceita o link do protocolo ou apenas um código colado pelo usuário.</summary>
    public static LaunchRequest? ParseCodigoOuLink(string texto)
    {
        var valor = (texto ?? "").Trim();
        if (valor.Length == 0) return null;
        if (valor.StartsWith("sytevia-signer://", StringComparison.OrdinalIgnoreCase)) return Parse(valor);

        // All whitespace inside is removed, so a code pasted with line breaks still passes the
        // same checks as in Parse.
        var code = new string(valor.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (code.Length is < 32 or > 128) return null;
        if (code.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) return null;
        // The default API is escaped so it stays a single query value when this link is parsed
        // again.
        var link = "sytevia-signer://assinar?codigo=" + code + "&api=" + Uri.EscapeDataString(ApiPadrao);
        return new LaunchRequest { Code = code, Api = new Uri(ApiPadrao), LinkOriginal = link };
    }

    private static Dictionary<string, string> LerQuery(string query)
    {
        var dados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separador = item.IndexOf('=');
            // Items with no '=' or an empty name, such as "=x", are skipped; "a=" gives an empty
            // value.
            if (separador <= 0) continue;
            // Names and values are unescaped only after splitting, so an escaped '&' or '=' stays
            // inside its value.
            dados[Uri.UnescapeDataString(item[..separador])] = Uri.UnescapeDataString(item[(separador + 1)..]);
        }
        return dados;
    }
}
