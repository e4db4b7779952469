/*
 * Enforces a single running instance through a named system mutex, and forwards commands from
 * later launches to the first one over a named pipe. StartMutex must run first, because
 * IsSingleLaunch reports whether that call created the mutex. The first instance listens on a
 * background thread. Each connection delivers one line, which is handed to MutexCommandHandler. A
 * later instance sends its line with SendCommandToFirstInstance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace DraneLix.Services.Mutex;

public class MutexService
{
    private readonly MutexCommandHandler _commandHandler;
    private bool _createdNew;
    private CancellationTokenSource? _cts;
    private System.Threading.Mutex? _mutex;
    private Thread? _mutexThread;

    public MutexService( MutexCommandHandler commandHandler)
    {
        _commandHandler = commandHandler;
    }

    public void StartMutex()
    {
        _mutex = new System.Threading.Mutex(true, "Global\\DraneLix_Mutex", out _createdNew);
    }

    public void StopMutex()
    {
        _cts?.Cancel();
        // Waits at most two seconds for the listener thread to notice cancellation before the
        // mutex is released.
        _mutexThread?.Join(2000);

        _cts?.Dispose();
        _cts = null;

        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
    }

    public void StartMutexListening()
    {
        _cts = new CancellationTokenSource();

        // The thread blocks on the async listener loop until the loop ends.
        _mutexThread = new Thread(() =>
        {
            ListenForCommandsAsync(_cts.Token).GetAwaiter().GetResult();
        })
        {
            Name = "DzalMutexThread",
            IsBackground = true
        };

        _mutexThread.Start();
    }

    public bool IsSingleLaunch()
    {
        return _createdNew;
    }


    private async Task ListenForCommandsAsync(CancellationToken ct)
    {
        // A new single-instance pipe server is created for each connection and disposed after one
        // line is read. Cancellation is observed only while waiting for a client.
        while (!ct.IsCancellationRequested)
            using (var server = new NamedPipeServerStream(
                       "DraneLixPipe",
                       PipeDirection.In,
                       1,
                       PipeTransmissionMode.Byte,
                       PipeOptions.Asynchronous))
            {
                try
                {
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                using (var reader = new StreamReader(server))
                {
                    // Only the first line a client sends is read. Any further lines are discarded
                    // when the pipe is disposed.
                    var command = await reader.ReadLineAsync();
                    if (!string.IsNullOrEmpty(command)) _commandHandler.HandleCommand(command);
                }
            }
    }

    public void SendCommandToFirstInstance(string commandText)
    {
        using (var client = new NamedPipeClientStream(".", "DraneLixPipe", PipeDirection.Out))
        {
            // This throws if no listening instance accepts the connection within two seconds.
            client.Connect(2000);
            using (var writer = new StreamWriter(client))
            {
                writer.WriteLine(commandText);
                writer.Flush();
            }
        }
    }
}
