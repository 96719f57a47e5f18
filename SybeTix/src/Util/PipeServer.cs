using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SybeTix.Models;

namespace SybeTix.Util
{
    /// <summary>
    /// Listens on the local pipe "obdavel_pipe" and serves one client at a time; when a client
    /// disconnects, it waits for the next.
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

            while (!token.IsCancellationRequested)
            {
                // Cancelling the token before a client connects ends the wait with an
                // OperationCanceledException inside the Task.Run task.
                await _server.WaitForConnectionAsync(token);

                // The reading loop ends when the client goes (end of stream, or a reset when it
                // leaves data unread); the writer's loop ends with it.
                using var conexion = CancellationTokenSource.CreateLinkedTokenSource(token);
                Task enviarTask = EnviarAsync(_server, conexion.Token);
                try { await LeerAsync(_server, token); } catch (IOException) { }
                conexion.Cancel();
                try { await enviarTask; } catch (IOException) { }

                // The client is gone: the pipe is freed for the next one.
                _server.Disconnect();
            }
        }

        private async Task LeerAsync(NamedPipeServerStream server, CancellationToken token)
        {
            using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
            while (!token.IsCancellationRequested)
            {
                // ReadLineAsync is not given the token, so a pending read only ends when data
                // arrives or the pipe closes. At end of stream it returns null: the client is gone.
                string linea = await reader.ReadLineAsync();
                if (linea == null) return;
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
