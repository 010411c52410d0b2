using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SyteVia.Assinador.Certificados;

namespace SyteVia.Assinador;

public partial class MainWindow : Window
{
    private readonly RepositorioToken _token = new();
    private readonly List<CertificadoItem> _itens = new();
    private readonly CancellationTokenSource _encerramento = new();
    private SyteViaApi _api;
    private bool _assinando;
    private bool _concluido;
    private bool _operandoToken;
    // O carregamento do documento em curso (desafio e leitura do token); um novo pedido não
    // descarta _api enquanto ele não termina.
    private Task _carregamento = Task.CompletedTask;
    private string? _cpfEsperado;
    private string? _erroDesafio;

    public MainWindow(LaunchRequest request)
    {
        InitializeComponent();
        // Versão no rodapé, para saber qual pacote está instalado.
        VersaoTexto.Text = "Versão " + (Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "não informada");
        _api = new SyteViaApi(request);

        // Uma janela por assinador: os pedidos seguintes chegam por aqui.
        Loaded += async (_, _) =>
        {
            // The listener calls back off the UI thread; Dispatcher.Invoke moves the new request
            // onto it before any control is touched.
            InstanciaUnica.Ouvir(link => Dispatcher.Invoke(() => ReceberNovoPedido(link)), _encerramento.Token);
            await IniciarAsync();
        };
        Closed += (_, _) =>
        {
            // Cancelling before disposing lets the listener see the stop signal; the token session
            // and API client are released after that.
            _encerramento.Cancel();
            _encerramento.Dispose();
            _token.Dispose();
            _api.Dispose();
            InstanciaUnica.Liberar();
        };
    }

    /// <summary>
    /// Outro documento foi disparado com o assinador já aberto.
    /// Descarta o desafio anterior e reinicia o fluxo para o documento novo.
    /// </summary>
    private async void ReceberNovoPedido(string link)
    {
        var novo = LaunchRequest.Parse(link);
        if (novo == null) return;

        // A new request would dispose _api while a load, sign or token call may still be using it,
        // so it is dropped instead of queued.
        if (_assinando || _operandoToken || !_carregamento.IsCompleted)
        {
            Status("Um documento ainda está sendo aberto ou assinado. O novo pedido será ignorado — tente de novo em instantes.");
            return;
        }

        RestaurarJanela();
        // The old API client is disposed before the new one replaces it, so only one request
        // context stays alive.
        _api.Dispose();
        _api = new SyteViaApi(novo);
        _erroDesafio = null;
        _cpfEsperado = null;
        _concluido = false;
        // _concluido was just reset, so the sign button is re-enabled for the new document.
        BotaoAssinar.IsEnabled = true;
        Status("Novo documento recebido do SyteVia…");

        await (_carregamento = CarregarDesafioAsync());
        if (_erroDesafio != null)
        {
            Status(_erroDesafio);
            return;
        }
        AtualizarLista();
        var selecionavel = _itens.FirstOrDefault(i => i.PodeAssinar);
        if (selecionavel != null)
        {
            ListaCertificados.SelectedItem = selecionavel;
            Status(_token.Autenticado
                ? "Certificado do signatário encontrado. Clique em \"Assinar documento\" — o PIN já foi informado."
                : "Certificado do signatário encontrado. Clique em \"Assinar documento\".");
        }
    }

    /// <summary>
    /// Lista os certificados do Windows e então busca o desafio em paralelo com a leitura do token sem PIN.
    /// Quando o certificado do signatário aparece, ele fica pré-selecionado.
    /// </summary>
    private async Task IniciarAsync()
    {
        CarregarWindows();
        // The challenge and the PIN-less token read run at the same time on the UI thread; each
        // refreshes the list when it finishes, so the order they finish in does not matter.
        var tarefaDesafio = CarregarDesafioAsync();
        var tarefaToken = PreCarregarTokenAsync();
        await (_carregamento = Task.WhenAll(tarefaDesafio, tarefaToken));

        // Without a challenge there is no CPF to match and no document to sign, so certificate
        // preselection is skipped.
        if (_erroDesafio != null)
        {
            Status(_erroDesafio);
            return;
        }
        AtualizarLista();
        var recomendado = _itens.FirstOrDefault(i => i.PodeAssinar);
        if (recomendado != null)
        {
            ListaCertificados.SelectedItem = recomendado;
            Status(recomendado.Origem == Origem.A3
                ? "Certificado do signatário encontrado no token. Clique em \"Assinar documento\" — o PIN será pedido na hora."
                : "Certificado do signatário encontrado. Confirme e clique em \"Assinar documento\".");
        }
    }

    /// <summary>Busca no SyteVia o nome do documento e o CPF do signatário, para mostrar na tela. Sem isso o usuário assinaria às cegas.</summary>
    private async Task CarregarDesafioAsync()
    {
        try
        {
            var desafio = await _api.DesafioAsync();
            DocumentoTexto.Text = string.IsNullOrWhiteSpace(desafio.Documento) ? "Documento" : desafio.Documento;
            var cpf = string.IsNullOrWhiteSpace(desafio.Cpf) ? "" : "  ·  CPF " + Mascarar(NormalizarCpf(desafio.Cpf) ?? desafio.Cpf);
            SignatarioTexto.Text = "Signatário: " + desafio.Signatario + cpf;
            // Stored in its 11-digit form, or null when it has no usable CPF; with null no
            // certificate is treated as the signer's.
            _cpfEsperado = NormalizarCpf(desafio.Cpf);
            AtualizarLista();
            Status(_itens.Any(i => i.PodeAssinar)
                ? "Confirme o certificado do signatário e clique em Assinar documento."
                : "Nenhum certificado do CPF do signatário foi encontrado. Conecte o token (A3) e clique em \"Procurar no token (A3)\".");
        }
        catch (SyteViaApiException erro)
        {
            _erroDesafio = erro.Message;
            DocumentoTexto.Text = "Não foi possível abrir o documento";
            SignatarioTexto.Text = erro.Message;
            // The sign button stays disabled until a new request loads a challenge.
            BotaoAssinar.IsEnabled = false;
        }
    }

    /// <summary>
    /// Lê o que o token mostra sem pedir PIN, quando há um driver conhecido.
    /// Se o certificado do signatário aparece e pode assinar, ele fica pré-selecionado.
    /// </summary>
    private async Task PreCarregarTokenAsync()
    {
        var driver = LocalizadorDeDriver.Encontrar();
        // No known driver means no token read at startup; the user can still pick one with the
        // driver button.
        if (driver == null) return;
        try
        {
            var itens = await Task.Run(() => _token.AbrirSemPin(driver));
            // Token items are replaced, not appended, so reading the token again never lists the
            // same certificate twice.
            _itens.RemoveAll(i => i.Origem == Origem.A3);
            _itens.AddRange(itens);
            // Runs after the token items are added so that a certificate found in both stores
            // keeps only its A3 entry.
            RemoverDuplicadosDoWindows(itens);
            AtualizarLista();

            if (itens.Count == 0) Status("Token conectado. Para listar os certificados, clique em \"Procurar no token (A3)\" e digite o PIN.");
            else if (_cpfEsperado == null) Status($"{itens.Count} certificado(s) lido(s) no token. Conferindo o signatário…");
            else
            {
                // Pré-seleciona o certificado do signatário que já pode assinar.
                var apto = itens.FirstOrDefault(i => i.PodeAssinar);
                if (apto != null)
                {
                    ListaCertificados.SelectedItem = apto;
                    Status("Certificado do signatário encontrado no token. Clique em \"Assinar documento\" — o PIN será pedido na hora.");
                }
                else
                    Status($"{itens.Count} certificado(s) lido(s) no token. Escolha o do signatário; o PIN será pedido na hora de assinar.");
            }
        }
        catch (TokenException)
        {
            // Pré-carregamento silencioso: o botão do token trata a mensagem.
        }
    }

    // ---------------- Certificados ----------------

    /// <summary>Recarrega os certificados do Windows (sem PIN) e atualiza a lista.</summary>
    private void CarregarWindows()
    {
        var itens = RepositorioWindows.Listar();
        // Only A1 items are replaced, so token certificates already in the list survive a refresh.
        _itens.RemoveAll(i => i.Origem == Origem.A1);
        _itens.AddRange(itens);
        AtualizarLista();
        if (_itens.Count == 0)
            Status("Nenhum certificado encontrado neste computador. Se o seu é de token ou cartão, conecte o dispositivo e clique em \"Procurar no token (A3)\".");
    }

    /// <summary>
    /// Monta a lista do que o signatário pode assinar com o documento atual. Por padrão mostra só
    /// os certificados que podem assinar; se não houver nenhum, ou se "mostrar todos" estiver marcado, mostra todos.
    /// </summary>
    private void AtualizarLista()
    {
        // The expected CPF must be pushed into every item before PodeAssinar is read below, since
        // each item decides compatibility from it.
        foreach (var item in _itens) item.CpfEsperado = _cpfEsperado;
        var recomendados = _itens.Where(i => i.PodeAssinar).ToList();
        // With no signable certificate the full list is shown anyway, so the user is never left
        // with an empty list.
        var exibidos = MostrarTodos.IsChecked == true || recomendados.Count == 0 ? _itens : recomendados;
        var ordenados = exibidos
            .OrderByDescending(i => i.PodeAssinar)
            .ThenByDescending(i => i.Certificado.NotAfter)
            .ToList();
        // ItemsSource is cleared first because the new value can be the same _itens instance (when
        // all items are shown), and reassigning the same instance would not refresh the ListBox.
        ListaCertificados.ItemsSource = null;
        ListaCertificados.ItemsSource = ordenados;

        // Prefers a signable item; otherwise the first (newest) one, so something is always
        // selected when the list is not empty.
        var selecionado = ordenados.FirstOrDefault(i => i.PodeAssinar) ?? ordenados.FirstOrDefault();
        if (selecionado != null) ListaCertificados.SelectedItem = selecionado;
    }

    private void MostrarTodos_Click(object sender, RoutedEventArgs e) => AtualizarLista();

    private void BotaoAtualizar_Click(object sender, RoutedEventArgs e) => CarregarWindows();

    /// <summary>Conecta ao token: pede o PIN e mostra o que foi encontrado.</summary>
    private async void BotaoToken_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a signature or token operation is running, so two token calls never
        // overlap.
        if (_assinando || _operandoToken) return;

        // Com a sessão do token já aberta e certificados do token na lista, basta selecioná-los.
        if (_token.TemSessao)
        {
            if (_itens.Any(i => i.Origem == Origem.A3))
            {
                AtualizarLista();
                ListaCertificados.SelectedItem = _itens.FirstOrDefault(i => i.Origem == Origem.A3 && i.PodeAssinar)
                                                 ?? _itens.FirstOrDefault(i => i.Origem == Origem.A3);
                Status($"{_itens.Count(i => i.Origem == Origem.A3)} certificado(s) do token na lista.");
                return;
            }
        }

        var pede = new PinWindow { Owner = this };
        // Cancelling the PIN dialog leaves the list and session as they were.
        if (pede.ShowDialog() != true) return;

        try
        {
            _operandoToken = true;
            DefinirControles(false);
            Cursor = Cursors.Wait;
            List<CertificadoItem> itens;
            // With a session already open only the login is needed; without one the driver is
            // located again and the token is opened with the PIN.
            if (_token.TemSessao)
            {
                var pin = pede.Pin;
                itens = await Task.Run(() =>
                {
                    // The captured PIN reference is dropped as soon as the call returns or fails.
                    try { _token.Entrar(pin); return _token.ListarAtuais(); }
                    finally { pin = string.Empty; }
                });
            }
            else
            {
                var pin = pede.Pin;
                itens = await Task.Run(() =>
                {
                    try { return _token.Abrir(LocalizadorDeDriver.Encontrar(), pin); }
                    finally { pin = string.Empty; }
                });
            }
            // Same replace-then-dedupe order as the PIN-less read, so repeated searches do not
            // duplicate entries.
            _itens.RemoveAll(i => i.Origem == Origem.A3);
            _itens.AddRange(itens);
            RemoverDuplicadosDoWindows(itens);
            AtualizarLista();

            ListaCertificados.SelectedItem = _itens.FirstOrDefault(i => i.Origem == Origem.A3 && i.PodeAssinar)
                                             ?? _itens.FirstOrDefault(i => i.Origem == Origem.A3);
            Status($"{itens.Count} certificado(s) encontrado(s) no token.");
        }
        catch (TokenException erro)
        {
            Status(erro.Message);
            MessageBox.Show(erro.Message, "Token", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Always restored, also on failure, or the buttons would stay disabled.
            _operandoToken = false;
            DefinirControles(true);
            Cursor = null;
        }
    }

    /// <summary>
    /// Deixa o usuário escolher o arquivo .dll do driver do token; o arquivo escolhido fica lembrado para as próximas vezes.
    /// </summary>
    private void BotaoDriver_Click(object sender, RoutedEventArgs e)
    {
        var encontrados = LocalizadorDeDriver.Encontrados();
        var mensagem = encontrados.Count > 0
            ? "Encontramos estes arquivos no seu computador:\n\n" + string.Join("\n", encontrados)
            : "Não encontramos automaticamente nenhum driver conhecido.";

        MessageBox.Show(
            mensagem + "\n\nNa próxima janela, escolha o arquivo do driver do seu token (um arquivo .dll do fabricante).",
            "Driver do token", MessageBoxButton.OK, MessageBoxImage.Information);

        var dialogo = new OpenFileDialog
        {
            Title = "Escolha o driver do token (arquivo .dll)",
            Filter = "Driver do token (*.dll)|*.dll",
            InitialDirectory = encontrados.Count > 0 ? Path.GetDirectoryName(encontrados[0]) : @"C:\Windows\System32"
        };
        if (dialogo.ShowDialog() != true) return;

        // Saved so the next token search and startup use this file.
        LocalizadorDeDriver.Salvar(dialogo.FileName);
        Status("Driver escolhido: " + dialogo.FileName + ". Clique em \"Procurar no token (A3)\".");
    }

    // ---------------- Assinatura ----------------

    /// <summary>Assina o desafio com o certificado escolhido: prepara, assina o hash e conclui.</summary>
    private async void BotaoAssinar_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second click while a signature or token operation is in progress.
        if (_assinando || _operandoToken) return;

        var escolhido = ListaCertificados.SelectedItem as CertificadoItem;
        if (escolhido == null)
        {
            Status("Escolha um certificado da lista para assinar.");
            return;
        }
        // The checks run cheapest first and all before the window is hidden, so rejected choices
        // never hide the window or ask for a PIN.
        if (!escolhido.Valido)
        {
            Status("Este certificado está fora da validade. Escolha outro.");
            return;
        }
        // Titular diferente do CPF do signatário: não adianta seguir com a assinatura.
        if (!escolhido.Compativel)
        {
            Status("Este certificado pertence a outro titular. Escolha na lista o certificado com o CPF do signatário.");
            MessageBox.Show("Este certificado pertence a outro titular. Escolha na lista o certificado com o CPF do signatário.",
                "Certificado incompatível", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!escolhido.AlgoritmoSuportado)
        {
            Status("Este certificado não usa RSA e ainda não é compatível com este fluxo de assinatura. Escolha outro certificado ICP-Brasil.");
            MessageBox.Show("Este certificado não usa RSA e ainda não é compatível com este fluxo de assinatura. Escolha outro certificado ICP-Brasil.",
                "Algoritmo não suportado", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _assinando = true;
        DefinirControles(false);
        OcultarDuranteAssinatura();

        // The PIN is asked only for a token certificate whose session is not logged in yet; after
        // one login further signatures skip it.
        if (escolhido.Origem == Origem.A3 && !_token.Autenticado)
        {
            // A janela principal já foi ocultada: a do PIN fica por cima para aparecer ao usuário.
            var pede = new PinWindow { Topmost = true, ShowActivated = true };
            if (pede.ShowDialog() != true)
            {
                // Every early exit after hiding must restore the window and clear _assinando, or
                // the app would stay hidden and locked.
                RestaurarJanela();
                _assinando = false;
                DefinirControles(true);
                return;
            }

            try
            {
                Cursor = Cursors.Wait;
                var pin = pede.Pin;
                await Task.Run(() =>
                {
                    try { _token.Entrar(pin); }
                    finally { pin = string.Empty; }
                });
            }
            catch (TokenException erro)
            {
                Status(erro.Message);
                MessageBox.Show(erro.Message, "Token", MessageBoxButton.OK, MessageBoxImage.Warning);
                RestaurarJanela();
                _assinando = false;
                DefinirControles(true);
                return;
            }
            finally { Cursor = null; }
        }

        Cursor = Cursors.Wait;
        try
        {
            Status("Preparando o documento…");
            // The server receives the certificate and chain first and answers with what must be
            // signed.
            var preparo = await _api.PrepararAsync(escolhido.CertificadoBase64, escolhido.CadeiaBase64, escolhido.OrigemApi);
            // Only the hash returned by this validation is signed.
            var hash = SyteViaApi.ValidarPreparo(preparo);

            Status(escolhido.Origem == Origem.A3 ? "Assinando no token…" : "Assinando com o certificado do computador…");
            // Signing runs off the UI thread because a token can take a while to answer.
            var assinatura = await Task.Run(() => escolhido.Assinador.AssinarHash(hash));

            Status("Enviando a assinatura ao SyteVia…");
            var resposta = await _api.ConcluirAsync(Convert.ToBase64String(assinatura));

            // Set before the finally block runs, so DefinirControles keeps the sign button
            // disabled until a new document arrives.
            _concluido = true;
            DocumentoTexto.Text = "Documento assinado";
            SignatarioTexto.Text = "Aguardando o próximo documento do SyteVia…";
            BotaoAssinar.IsEnabled = false;
            Status(resposta.DocumentoConcluido
                ? "Documento assinado. O assinador continua pronto em segundo plano."
                : "Assinatura enviada. O assinador continua pronto em segundo plano.");
        }
        catch (SyteViaApiException erro)
        {
            RestaurarJanela();
            Status(erro.Message);
            MessageBox.Show(erro.Message, "Não foi possível assinar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (TokenException erro)
        {
            RestaurarJanela();
            Status(erro.Message);
            MessageBox.Show(erro.Message, "Token", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception erro)
        {
            // The window was hidden for signing; each failure path brings it back before showing
            // the message.
            RestaurarJanela();
            // Falha de criptografia ou mensagem sobre chave: a chave privada do certificado não está acessível neste computador.
            var semChave = erro is CryptographicException ||
                           erro.Message.Contains("conjunto de chaves", StringComparison.OrdinalIgnoreCase) ||
                           erro.Message.Contains("Keyset", StringComparison.OrdinalIgnoreCase) ||
                           erro.Message.Contains("chave privada", StringComparison.OrdinalIgnoreCase);
            var titulo = semChave ? AssinadorWindows.MensagemChaveIndisponivel : erro.Message;
            Status(semChave ? "Este certificado não tem a chave privada neste computador. Escolha outro certificado." : "Não foi possível assinar: " + erro.Message);
            MessageBox.Show("Não foi possível assinar com este certificado.\n\n" + titulo, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _assinando = false;
            DefinirControles(true);
            Cursor = null;
        }
    }

    private void BotaoFechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Oculta a janela durante a assinatura, deixando livres as telas de PIN e mensagens.</summary>
    private void OcultarDuranteAssinatura()
    {
        // Hidden rather than minimized, so PIN and message windows are not behind it.
        Hide();
    }

    /// <summary>Traz a janela de volta ao final, com o resultado ou o erro.</summary>
    private void RestaurarJanela()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        ShowInTaskbar = true;
        Activate();
        // Setting Topmost on and then off again brings the window in front of other applications
        // without leaving it pinned above them.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void Status(string texto) => StatusTexto.Text = texto;

    private void DefinirControles(bool habilitados)
    {
        // Sign stays off after a completed signature even when the other controls are turned back
        // on.
        BotaoAssinar.IsEnabled = habilitados && !_concluido;
        BotaoToken.IsEnabled = habilitados;
        BotaoAtualizar.IsEnabled = habilitados;
        BotaoDriver.IsEnabled = habilitados;
        MostrarTodos.IsEnabled = habilitados;
    }

    /// <summary>
    /// O mesmo certificado pode aparecer no token e no Windows. Os certificados do Windows
    /// com a mesma impressão digital de um certificado do token são removidos; fica o do token (A3).
    /// </summary>
    private void RemoverDuplicadosDoWindows(IEnumerable<CertificadoItem> itensToken)
    {
        // Blank thumbprints are skipped and comparison ignores case, so only a real match removes
        // an A1 entry.
        var digitais = itensToken.Select(i => i.Certificado.Thumbprint)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only A1 items are removed; token items are never touched here.
        _itens.RemoveAll(i => i.Origem == Origem.A1 && digitais.Contains(i.Certificado.Thumbprint));
    }

    /// <summary>Mantém só os dígitos do CPF; devolve null se não sobrarem exatamente 11.</summary>
    private static string? NormalizarCpf(string? cpf) =>
        string.IsNullOrWhiteSpace(cpf) ? null : new string(cpf.Where(char.IsDigit).ToArray()) is { Length: 11 } c ? c : null;

    /// <summary>Mascara o CPF na tela, sem expor o número inteiro na janela do assinador.</summary>
    private static string Mascarar(string cpf) =>
        cpf.Length == 11 ? cpf[..3] + ".***.***-" + cpf[9..] : cpf;
}
