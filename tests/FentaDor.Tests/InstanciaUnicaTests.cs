/*
 * Checks the single-instance hand-off: while a listener started by Ouvir is running, Enviar
 * delivers the link text to it and returns true. Once the listener has been cancelled, Enviar
 * returns false.
 */
namespace SyteVia.Assinador.Testes;

// Job 6: a segunda abertura entrega o pedido para a instância que já está aberta.
public class InstanciaUnicaTests
{
    [Fact]
    public async Task Enviar_entrega_o_link_a_quem_ouve_e_falha_sem_ouvinte()
    {
        const string link = "sytevia-signer://assinar?codigo=abcdefghijABCDEFGHIJ0123456789xy&api=x";
        // RunContinuationsAsynchronously keeps the awaiting test code off the listener's thread
        // when the callback sets the result.
        var recebido = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var cancelamento = new CancellationTokenSource())
        {
            InstanciaUnica.Ouvir(texto => recebido.TrySetResult(texto), cancelamento.Token);
            Assert.True(InstanciaUnica.Enviar(link));
            Assert.Equal(link, await recebido.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            cancelamento.Cancel();
        }
        // Gives the cancelled listener time to close before checking that nobody receives the
        // link.
        await Task.Delay(300);
        Assert.False(InstanciaUnica.Enviar(link));
    }
}
