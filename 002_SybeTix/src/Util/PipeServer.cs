using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SybeTix.Models;

namespace SybeTix.Util
{
    /// <summary>
    /// Listens on the local pipe "obdavel_pipe" and serves one client for the whole run, because
    /// the server loop does not accept again after a disconnect.
    /// </summary>
    public class PipeServer
    {
        private CancellationTokenSource _cts;
        private NamedPipeServerStream _server;

        public void Start()
        {
            _cts = new CancellationTokenSource();
            Task.Run(() => RunServerAsync(_cts.Token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            _server?.Dispose();
            _cts?.Dispose();
        }

        private async Task RunServerAsync(CancellationToken token)
        {
            // maxNumberOfServerInstances is 1, so a second server opened with this pipe name fails
            // while this one is alive.
            _server = new NamedPipeServerStream(
                "obdavel_pipe",
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous
            );

            // Cancelling the token before a client connects ends the wait with an
            // OperationCanceledException inside the Task.Run task.
            await _server.WaitForConnectionAsync(token);

            Task leerTask = LeerAsync(_server, token);
            Task enviarTask = EnviarAsync(_server, token);

            // Both loops run until cancellation, so the server task stays alive as long as the
            // connection is held.
            await Task.WhenAll(leerTask, enviarTask);
        }

        private async Task LeerAsync(NamedPipeServerStream server, CancellationToken token)
        {
            using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
            while (!token.IsCancellationRequested)
            {
                // ReadLineAsync is not given the token, so a pending read only ends when data
                // arrives or the pipe closes. At end of stream it returns null, and the loop keeps
                // spinning until cancellation.
                string linea = await reader.ReadLineAsync();
                if (!string.IsNullOrWhiteSpace(linea))
                {
                    try
                    {
                        // Each line must hold one complete JSON object. Literal "null"
                        // deserializes to null, and the Comando access below then throws
                        // NullReferenceException, which this catch does not handle.
                        var comando = JsonSerializer.Deserialize<PipeClientMessage>(linea);

                        // Mostrar mensaje bonito
                        Logger.Instance.Log("Comando recibido: " + comando.Comando + ", Valor: " + comando?.Key);
                        if (comando.Comando == "tdpmode")
                        {
                            System.Windows.MessageBox.Show("TDP MODE Change " + comando.Key);
                        }
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine("Error al deserializar JSON: " + ex.Message);
                    }

                }
            }
        }

        private async Task EnviarAsync(NamedPipeServerStream server, CancellationToken token)
        {
            using var writer = new StreamWriter(server, Encoding.UTF8, 1024, leaveOpen: true)
            {
                AutoFlush = true
            };
            // The writer is held open with AutoFlush on so that writes reach the client at once;
            // this loop only keeps it alive.
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(10); // evitar loop muerto
            }
        }
    }
}
