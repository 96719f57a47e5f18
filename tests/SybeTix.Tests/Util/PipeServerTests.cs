/*
 * Starts the pipe server and connects two clients in turn to the fixed pipe name, each writing one
 * JSON command line. The test then polls the log for the second client's key, which shows the
 * server accepted a new client once the first had gone. A fresh GUID in each key keeps lines from
 * earlier runs from matching.
 */
using System.IO;
using System.IO.Pipes;
using SybeTix.Util;
using Xunit;

namespace SybeTix.Tests.Util;

// The local pipe (obdavel_pipe): a client that leaves frees it for the next.
public class PipeServerTests
{
    [Fact]
    public async Task Pipe_server_takes_a_second_client_after_the_first_disconnects()
    {
        string id = Guid.NewGuid().ToString("N");
        var server = new PipeServer();
        server.Start();
        try
        {
            foreach (string client in new[] { "first", "second" })
            {
                using var pipe = new NamedPipeClientStream(".", "obdavel_pipe", PipeDirection.InOut);
                // Fails after 5000 ms if the server isn't listening for the next client.
                await pipe.ConnectAsync(5000);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                await writer.WriteLineAsync($"{{\"Comando\":\"test\",\"Key\":\"{client}-{id}\"}}");
            }
            Assert.True(await LoggedAsync("Valor: second-" + id), "the second client's line was not read");
        }
        finally { server.Stop(); }
    }

    // The server logs each command it reads (Logger appends to app.txt).
    private static async Task<bool> LoggedAsync(string text)
    {
        // Up to 50 tries 100 ms apart, about five seconds in all.
        for (int i = 0; i < 50; i++, await Task.Delay(100))
        {
            // Flushes first so buffered lines reach app.txt before it is read.
            Logger.Instance.Flush();
            // ReadWrite sharing lets the file be read while the logger may still have it open.
            using var file = new FileStream("app.txt", FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            if (new StreamReader(file).ReadToEnd().Contains(text)) return true;
        }
        return false;
    }
}
