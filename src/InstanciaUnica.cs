/*
 * Lets only one copy of the program run per Windows session by holding a named mutex, and passes
 * text from later copies to that copy over a named pipe. Assumir takes the mutex. A copy that gets
 * false from it can hand its argument to the owner with Enviar, which the owner's Ouvir loop reads
 * and forwards to a callback. Liberar gives the mutex back.
 */
using System.IO;
using System.IO.Pipes;

using System.Text;

namespace SyteVia.Assinador;

public static class InstanciaUnica
{
    private const string NomeMutex = @"Local\FentaDor.Instancia";
    private const string NomeCanal = "FentaDor.Pedido";
    private static Mutex? _mutex;

    public static bool Assumir()
    {
        // Requests initial ownership; primeira is true only if this call created the mutex, so a
        // second copy gets false and drops its handle.
        _mutex = new Mutex(true, NomeMutex, out var primeira);
        if (!primeira)
        {
            _mutex.Dispose();
            _mutex = null;
        }
        return primeira;
    }

    public static void Liberar()
    {
        // ReleaseMutex throws if the calling thread does not own the mutex; that error is ignored
        // so the handle is still disposed.
        try { _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
        _mutex = null;
    }

    public static bool Enviar(string argumento)
    {
        try
        {
            using var canal = new NamedPipeClientStream(".", NomeCanal, PipeDirection.Out);
            // Waits up to 3000 ms for the owner's pipe; a timeout or any other error makes Enviar
            // return false.
            canal.Connect(3000);
            var dados = Encoding.UTF8.GetBytes(argumento);
            canal.Write(dados, 0, dados.Length);
            canal.Flush();
            return true;
        }
        catch { return false; }
    }

    public static void Ouvir(Action<string> aoReceber, CancellationToken cancelamento)
    {
        _ = Task.Run(async () =>
        {
            while (!cancelamento.IsCancellationRequested)
            {
                try
                {
                    // With at most one server instance, each pass of the loop serves a single
                    // client and then builds a fresh pipe.
                    using var canal = new NamedPipeServerStream(NomeCanal, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await canal.WaitForConnectionAsync(cancelamento);
                    using var leitor = new StreamReader(canal, Encoding.UTF8);
                    // Reads until the client closes its end, so one connection yields one message.
                    var recebido = (await leitor.ReadToEndAsync(cancelamento)).Trim();
                    // The callback runs on a thread-pool thread, not on the thread that called
                    // Ouvir.
                    if (!string.IsNullOrEmpty(recebido)) aoReceber(recebido);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // The pause ignores cancellation, so a repeating failure retries every 500 ms
                    // instead of spinning; the loop condition then sees the token.
                    await Task.Delay(500, CancellationToken.None);
                }
            }
        }, cancelamento);
    }
}
