// SUBSTITUTO do serviço web do SyteVia, só para rodar e testar o FentaDor nesta máquina: não é o
// serviço real. Atende o que SyteViaApi chama e nada mais: POST /api/public/assinador com
// acao = desafio, preparar e concluir, em http://127.0.0.1:PORTA/.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SyteVia.Servidor;

public static class Programa
{
    /// <summary>Uso: SyteViaServidor &lt;documento&gt; &lt;signatário&gt; &lt;cpf&gt; [porta]</summary>
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Uso: SyteViaServidor <documento> <signatário> <cpf> [porta]");
            return 2;
        }
        using var servidor = new ServidorSyteVia(args.Length > 3 ? int.Parse(args[3]) : 0);
        Console.WriteLine("Substituto do SyteVia em " + servidor.Api + ". Link para o FentaDor:");
        Console.WriteLine(servidor.NovoPedido(Path.GetFileName(args[0]), File.ReadAllBytes(args[0]), args[1], args[2]));
        Console.WriteLine("Ctrl+C encerra.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

/// <summary>Guarda os pedidos de assinatura em memória e responde por HttpListener.</summary>
public sealed class ServidorSyteVia : IDisposable
{
    private const string Caminho = "/api/public/assinador";
    private const string Letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private static readonly TimeSpan Validade = TimeSpan.FromMinutes(30);

    private readonly HttpListener _ouvinte = new();
    private readonly ConcurrentDictionary<string, Pedido> _pedidos = new();

    public string Api { get; }

    /// <param name="porta">0 escolhe uma porta livre.</param>
    public ServidorSyteVia(int porta = 0)
    {
        if (porta == 0)
        {
            using var sonda = new TcpListener(IPAddress.Loopback, 0);
            sonda.Start();
            porta = ((IPEndPoint)sonda.LocalEndpoint).Port;
        }
        Api = $"http://127.0.0.1:{porta}{Caminho}";
        _ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
        _ouvinte.Start();
        _ = Task.Run(AtenderAsync);
    }

    /// <summary>Cria um pedido com um código novo e devolve o link que abre o FentaDor.</summary>
    public string NovoPedido(string documento, byte[] conteudo, string signatario, string cpf)
    {
        var codigo = RandomNumberGenerator.GetString(Letras, 48);
        _pedidos[codigo] = new Pedido(documento, conteudo, signatario, cpf, DateTimeOffset.UtcNow + Validade);
        return $"sytevia-signer://assinar?codigo={codigo}&api={Uri.EscapeDataString(Api)}";
    }

    public void Dispose() => _ouvinte.Close();

    private async Task AtenderAsync()
    {
        while (_ouvinte.IsListening)
        {
            HttpListenerContext contexto;
            try { contexto = await _ouvinte.GetContextAsync(); }
            catch (Exception) when (!_ouvinte.IsListening) { return; }
            _ = Task.Run(() => Responder(contexto));
        }
    }

    private void Responder(HttpListenerContext contexto)
    {
        var (status, resposta) = contexto.Request.HttpMethod == "POST" && contexto.Request.Url?.AbsolutePath == Caminho
            ? Atender(new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd())
            : (404, Erro("nao_encontrado", "Endereço desconhecido."));
        var bytes = Encoding.UTF8.GetBytes(resposta.ToJsonString());
        contexto.Response.StatusCode = status;
        contexto.Response.ContentType = "application/json; charset=utf-8";
        contexto.Response.OutputStream.Write(bytes);
        contexto.Response.Close();
    }

    private (int, JsonObject) Atender(string corpo)
    {
        try
        {
            var json = JsonNode.Parse(corpo);
            var codigo = (string?)json?["code"];
            if (codigo == null || !_pedidos.TryGetValue(codigo, out var pedido))
                return (404, Erro("invalid_code", "Pedido de assinatura não encontrado."));

            lock (pedido)
            {
                if (pedido.Concluido) return (409, Erro("already_signed", "Este pedido já foi assinado."));
                if (DateTimeOffset.UtcNow > pedido.ExpiraEm) return (410, Erro("expired", "O pedido expirou."));
                return (string?)json?["acao"] switch
                {
                    "desafio" => (200, new JsonObject
                    {
                        ["documento"] = pedido.Documento,
                        ["signatario"] = pedido.Signatario,
                        ["cpf"] = pedido.Cpf,
                        ["expira_em"] = pedido.ExpiraEm.ToString("O"),
                    }),
                    "preparar" => Preparar(pedido, (string?)json?["certificado"]),
                    "concluir" => Concluir(pedido, (string?)json?["assinatura"]),
                    _ => (400, Erro("acao_invalida", "Ação desconhecida.")),
                };
            }
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        {
            return (400, Erro("requisicao_invalida", "Corpo da requisição inválido."));
        }
    }

    /// <summary>O resumo a assinar é o SHA-256 dos bytes do documento seguidos do certificado (DER).</summary>
    private static (int, JsonObject) Preparar(Pedido pedido, string? certificadoBase64)
    {
        X509Certificate2 certificado;
        try { certificado = new X509Certificate2(Convert.FromBase64String(certificadoBase64 ?? "")); }
        catch (Exception) { return (422, Erro("certificate_invalid", "Certificado ilegível.")); }
        if (DateTime.Now < certificado.NotBefore || DateTime.Now > certificado.NotAfter)
            return (422, Erro("certificate_invalid", "Certificado fora da validade."));

        pedido.Certificado = certificado;
        pedido.Hash = SHA256.HashData([.. pedido.Conteudo, .. certificado.RawData]);
        return (200, new JsonObject
        {
            ["hash_para_assinar"] = Convert.ToHexString(pedido.Hash).ToLowerInvariant(),
            ["algoritmo"] = "SHA256withRSA",
            ["titular"] = certificado.GetNameInfo(X509NameType.SimpleName, false),
        });
    }

    /// <summary>Confere a assinatura RSA PKCS#1 v1.5 do resumo com a chave pública do certificado.</summary>
    private static (int, JsonObject) Concluir(Pedido pedido, string? assinaturaBase64)
    {
        if (pedido.Certificado == null || pedido.Hash == null)
            return (409, Erro("nao_preparado", "O documento ainda não foi preparado."));

        byte[] assinatura;
        try { assinatura = Convert.FromBase64String(assinaturaBase64 ?? ""); }
        catch (FormatException) { assinatura = []; }
        using var chave = pedido.Certificado.GetRSAPublicKey();
        if (chave == null || !chave.VerifyHash(pedido.Hash, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return (422, Erro("signature_invalid", "A assinatura não confere com o certificado."));

        pedido.Concluido = true;
        Console.WriteLine($"Documento \"{pedido.Documento}\" assinado por {pedido.Certificado.GetNameInfo(X509NameType.SimpleName, false)}.");
        return (200, new JsonObject { ["ok"] = true, ["documento_concluido"] = true });
    }

    private static JsonObject Erro(string codigo, string mensagem) => new() { ["erro"] = codigo, ["mensagem"] = mensagem };

    private sealed class Pedido(string documento, byte[] conteudo, string signatario, string cpf, DateTimeOffset expiraEm)
    {
        public string Documento { get; } = documento;
        public byte[] Conteudo { get; } = conteudo;
        public string Signatario { get; } = signatario;
        public string Cpf { get; } = cpf;
        public DateTimeOffset ExpiraEm { get; } = expiraEm;
        public X509Certificate2? Certificado { get; set; }
        public byte[]? Hash { get; set; }
        public bool Concluido { get; set; }
    }
}
