using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SyteVia.Assinador;

public partial class App : Application
{
    public App()
    {
        // Sem isto, uma exceção em qualquer evento da interface (um update, um Dispatcher.Invoke, uma
        // mensagem que não foi capturada) fecharia o programa sem aviso — e numa assinatura a tela fecha sem
        // explicar nada.
        DispatcherUnhandledException += AoFalharNaInterface;

        // Tarefa em segundo plano que deu errado depois de o assinador já ter respondido ao SyteVia
        // (ex.: POST /concluir que falhou). Sem isto, vira "exceção não tratada do runtime" e encerra o
        // processo. Marcar como observada deixa o assinador com o estado coerente: ele já recebeu o
        // resultado da operação principal e o web pode checar o status do documento separadamente.
        TaskScheduler.UnobservedTaskException += (_, e) => e.SetObserved();
    }

    /// <summary>
    /// Shown for any exception the WPF dispatcher did not catch. The process keeps running because
    /// the handler marks the exception as handled.
    /// </summary>
    private static void AoFalharNaInterface(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "O SyteVia Assinador encontrou um erro inesperado e não concluiu a assinatura.\n\n" +
            "Feche o programa, reconecte o token e tente novamente.\n\n" +
            "Detalhes técnicos:\n" + DetalhesDaExcecao(e.Exception),
            "SyteVia Assinador", MessageBoxButton.OK, MessageBoxImage.Error);

        // Without this, WPF terminates the process once the handler returns, and the user loses
        // the window that shows the signing progress.
        e.Handled = true;
    }

    /// <summary>
    /// Walks the InnerException chain, at most 6 levels deep, and skips blank or repeated messages.
    /// Example: a wrapper and its cause that share the same text appear only once.
    /// </summary>
    private static string DetalhesDaExcecao(Exception exception)
    {
        // TargetInvocationException esconde a causa real; desembrulha para o erro útil aparecer.
        var partes = new List<string>();
        for (Exception? atual = exception; atual != null && partes.Count < 6; atual = atual.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(atual.Message) && !partes.Contains(atual.Message))
            {
                partes.Add(atual.Message);
            }
        }

        return string.Join("\n→ ", partes);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        LaunchRequest? request = null;
        bool diagnostico = false;

        foreach (var argumento in e.Args)
        {
            // The comparison ignores case, so "--TESTE" also turns on test mode.
            if (string.Equals(argumento, "--teste", StringComparison.OrdinalIgnoreCase))
            {
                diagnostico = true;
            }
            else if (argumento.StartsWith("sytevia-signer://", StringComparison.OrdinalIgnoreCase))
            {
                request = LaunchRequest.Parse(argumento);
            }
        }

        if (diagnostico)
        {
            var janela = new DiagnosticsWindow();
            MainWindow = janela;
            janela.Show();
            return;
        }

        // Segunda instância (o navegador abriu de novo com outro pedido): entrega o pedido para a
        // instância que já existe e sai, em vez de abrir uma janela nova.
        if (InstanciaUnica.Assumir() == false && request != null && InstanciaUnica.Enviar(request.LinkOriginal))
        {
            Shutdown();
            return;
        }

        // Aberto sem pedido (clique duplo): dá para colar o código aqui, em vez de parecer que não
        // abriu nada. O pedido real chega quando o SyteVia abre o programa.
        if (request == null)
        {
            // The registration result only changes the text shown. The paste screen opens either
            // way, so signing without the browser handler still works.
            var instalado = InstaladorLocal.Instalar(out var _);
            var janelaCodigo = new CodigoWindow(instalado
                ? "Abertura automática pelo navegador habilitada neste usuário."
                : "Não foi possível habilitar a abertura automática — você pode assinar colando o código abaixo.");
            MainWindow = janelaCodigo;
            janelaCodigo.Show();
            return;
        }

        // Tela principal com o andamento da assinatura.
        var janelaPrincipal = new MainWindow(request);
        MainWindow = janelaPrincipal;
        janelaPrincipal.Show();
    }
}

/// <summary>
/// These property names must match the JSON fields the service sends. The names are fixed by the
/// attributes, so the Web naming policy cannot change them.
/// </summary>
public sealed record ChallengeResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("documento")] string Documento,
    [property: System.Text.Json.Serialization.JsonPropertyName("signatario")] string Signatario,
    [property: System.Text.Json.Serialization.JsonPropertyName("cpf")] string Cpf,
    [property: System.Text.Json.Serialization.JsonPropertyName("expira_em")] string ExpiraEm);

public sealed record PrepareResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("hash_para_assinar")] string HashParaAssinar,
    [property: System.Text.Json.Serialization.JsonPropertyName("algoritmo")] string Algoritmo,
    [property: System.Text.Json.Serialization.JsonPropertyName("titular")] string Titular);

public sealed record CompleteResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("documento_concluido")] bool DocumentoConcluido);

/// <summary>
/// Code carries the service's machine-readable error key. Messages.Friendly uses it to pick the
/// text shown to the user.
/// </summary>
public sealed class SyteViaApiException : Exception
{
    public string Code { get; }
    public SyteViaApiException(string code, string message) : base(message) => Code = code;
}

public sealed class SyteViaApi : IDisposable
{
    private readonly System.Net.Http.HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _code;

    public SyteViaApi(LaunchRequest request)
    {
        _endpoint = request.Api;
        _code = request.Code;
        // After 45 seconds HttpClient cancels the request with a TaskCanceledException, which
        // PostAsync turns into the "timeout" code.
        _http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FentaDor/1.0 (Windows)");
    }

    public Task<ChallengeResponse> DesafioAsync(CancellationToken ct = default) =>
        PostAsync<ChallengeResponse>(new { acao = "desafio", code = _code }, ct);

    public Task<PrepareResponse> PrepararAsync(string certificadoBase64, IReadOnlyList<string> cadeiaBase64, string origem, CancellationToken ct = default) =>
        PostAsync<PrepareResponse>(new { acao = "preparar", code = _code, certificado = certificadoBase64, cadeia = cadeiaBase64, origem }, ct);

    // Confere o que o SyteVia devolveu no preparo antes de assinar: o algoritmo tem de ser RSA com
    // SHA-256 e o resumo tem de ser um SHA-256 (32 bytes) em hexadecimal.
    public static byte[] ValidarPreparo(PrepareResponse preparo)
    {
        // Both accepted names mean RSA PKCS#1 v1.5 over SHA-256. Any other algorithm is rejected
        // before the token or key is used.
        if (!string.Equals(preparo.Algoritmo, "SHA256withRSA", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(preparo.Algoritmo, "RSASSA-PKCS1-v1_5-SHA256", StringComparison.OrdinalIgnoreCase))
        {
            throw new SyteViaApiException("algoritmo_invalido", "O SyteVia solicitou um algoritmo de assinatura não suportado.");
        }

        byte[] digest;
        try
        {
            // FromHexString requires an even number of hex digits. A SHA-256 digest is 64 hex
            // characters, which gives 32 bytes. A length that is valid hex but wrong goes through
            // the same FormatException path, so both cases report "hash_invalido".
            digest = Convert.FromHexString(preparo.HashParaAssinar);
            if (digest.Length != 32) throw new FormatException();
        }
        catch (FormatException)
        {
            throw new SyteViaApiException("hash_invalido", "O SyteVia devolveu um resumo de assinatura inválido.");
        }

        return digest;
    }

    public Task<CompleteResponse> ConcluirAsync(string assinaturaBase64, CancellationToken ct = default) =>
        PostAsync<CompleteResponse>(new { acao = "concluir", code = _code, assinatura = assinaturaBase64 }, ct);

    private async Task<T> PostAsync<T>(object body, CancellationToken ct)
    {
        System.Net.Http.HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(_endpoint, body, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            throw new SyteViaApiException("timeout", "O SyteVia demorou para responder. Verifique sua conexão e tente de novo.");
        }
        catch (System.Net.Http.HttpRequestException)
        {
            throw new SyteViaApiException("rede", "Não foi possível falar com o SyteVia. Verifique sua conexão com a internet.");
        }

        // The body is read before the status check so that error responses can supply their "erro"
        // and "mensagem" fields.
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var (erro, mensagem) = ReadError(raw);
            throw new SyteViaApiException(erro, Messages.Friendly(erro, mensagem));
        }

        // The Web defaults match property names case-insensitively. A JSON "null" body returns
        // null here and becomes "resposta_invalida".
        var resultado = JsonSerializer.Deserialize<T>(raw, JsonOptions);
        if (resultado is null)
        {
            throw new SyteViaApiException("resposta_invalida", "O SyteVia devolveu uma resposta inesperada.");
        }

        return resultado;
    }

    /// <summary>
    /// This never throws. If the body is not JSON, or the root has no expected fields, it falls
    /// back to the "falha" code with a generic message.
    /// </summary>
    private static (string Codigo, string Mensagem) ReadError(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var codigo = root.TryGetProperty("erro", out var e) ? e.GetString() : null;
            var mensagem = root.TryGetProperty("mensagem", out var m) ? m.GetString() : null;
            return (codigo ?? "falha", mensagem ?? "Falha ao assinar.");
        }
        catch
        {
            return ("falha", "Falha ao assinar.");
        }
    }

    public void Dispose() => _http.Dispose();

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}

public static class Messages
{
    /// <summary>
    /// For "timeout" and "rede" the message comes from PostAsync itself, so it passes through
    /// unchanged. Unknown codes use the server's message, or a generic sentence when that message
    /// is blank.
    /// </summary>
    public static string Friendly(string code, string fallback) => code switch
    {
        "invalid_code" or "invalid_token" => "Este pedido de assinatura não é mais válido. Volte ao navegador e clique novamente em \"Assinar com meu certificado\".",
        "expired" => "O tempo deste pedido acabou. Volte ao navegador e clique novamente em \"Assinar com meu certificado\".",
        "already_signed" => "Este documento já foi assinado por você.",
        "document_closed" => "Este documento não está mais aberto para assinatura.",
        "cpf_mismatch" => "O certificado escolhido pertence a outra pessoa. Escolha o certificado com o CPF do signatário.",
        "certificate_invalid" => "O certificado escolhido não foi aceito. Verifique se ele está dentro da validade e é um certificado ICP-Brasil.",
        "signature_invalid" => "A assinatura gerada não foi aceita. Retire e reconecte o token e tente de novo.",
        "timeout" or "rede" => fallback,
        _ => string.IsNullOrWhiteSpace(fallback) ? "Não foi possível concluir a assinatura." : fallback
    };
}
