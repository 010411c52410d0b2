using System.Windows;

namespace SyteVia.Assinador;

public partial class PinWindow : Window
{
    /// <summary>
    /// A senha do token, depois que o botão for apertado.
    /// </summary>
    public string Pin { get; private set; } = "";

    public PinWindow()
    {
        InitializeComponent();
        // Foco no campo quando a janela abrir.
        Loaded += (_, _) => PinBox.Focus();
    }

    private void Continuar_Click(object sender, RoutedEventArgs e)
    {
        // Empty input keeps the dialog open and shows the error, so a successful close always
        // carries a non-empty Pin.
        if (PinBox.Password.Length == 0)
        {
            ErroTexto.Text = "Digite a senha do token para continuar.";
            ErroTexto.Visibility = Visibility.Visible;
            return;
        }
        Pin = PinBox.Password;
        // The box is cleared before closing; the PIN is kept only in Pin, for whoever opened the
        // dialog.
        PinBox.Clear();
        DialogResult = true;
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
