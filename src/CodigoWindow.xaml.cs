using System.Windows;

namespace SyteVia.Assinador;

/// <summary>
/// Tela aberta quando o programa é iniciado sem um pedido de assinatura (por exemplo, clique duplo no ícone):
/// permite colar o código ou o link mostrado no navegador.
/// </summary>
public partial class CodigoWindow : Window
{
    public CodigoWindow(string mensagemInstalacao)
    {
        InitializeComponent();
        InstalacaoTexto.Text = mensagemInstalacao;
        Loaded += (_, _) => CodigoBox.Focus();
    }

    private void Continuar_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the text was neither a valid code nor a valid link. The window stays
        // open so the user can correct it.
        var request = LaunchRequest.ParseCodigoOuLink(CodigoBox.Text);
        if (request == null)
        {
            ErroTexto.Text = "Código inválido. Copie novamente o código mostrado no SyteVia.";
            ErroTexto.Visibility = Visibility.Visible;
            return;
        }

        // The new window becomes MainWindow before this one closes. Otherwise, with the default
        // shutdown mode, closing this window would end the application.
        var janela = new MainWindow(request);
        Application.Current.MainWindow = janela;
        janela.Show();
        Close();
    }

    private void Testar_Click(object sender, RoutedEventArgs e)
    {
        // Opened without an owner, so the diagnostics window stays open after this window closes.
        new DiagnosticsWindow().Show();
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
}
