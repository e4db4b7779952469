/*
 * Provides single-instance behaviour. StartMutex creates or opens a machine-wide named mutex and
 * records whether this process created it, which IsSingleLaunch then reports. The first instance
 * calls StartMutexListening to read one text line per connection on the "DraneLixPipe" named pipe
 * and pass it to MutexCommandHandler. A later instance delivers its command with
 * SendCommandToFirstInstance. StopMutex cancels listening and releases the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Services
{
    public class MutexService
    {
        private readonly MutexCommandHandler _commandHandler;

        private Thread? _mutexThread;
        private CancellationTokenSource? _cts;
        private System.Threading.Mutex? _mutex;
        /// <summary>
        /// Stays false until StartMutex runs, so IsSingleLaunch reports false if it is called
        /// earlier.
        /// </summary>
        private bool _createdNew;

        public MutexService(MutexCommandHandler commandHandler)
        {
            _commandHandler = commandHandler;
        }
        public void StartMutex()
        {
            // The Global\ prefix makes the name visible across sessions. initiallyOwned grants
            // ownership only when this call creates the mutex.
            _mutex = new System.Threading.Mutex(
                initiallyOwned: true,
                name: "Global\\DraneLix_Mutex",
                out _createdNew);
        }
        public void StopMutex()
        {
            _cts?.Cancel();
            _mutexThread?.Join(2000);
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }
        public void StartMutexListening()
        {
            _cts = new CancellationTokenSource();
            // The dedicated thread blocks on the async listener through GetResult, so the loop
            // runs until cancellation without holding any other thread.
            var thread = new Thread(() => ListenForCommandsAsync(_cts.Token).GetAwaiter().GetResult())
            {
                Name = "DzalMutexThread"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public bool IsSingleLaunch()
        {
            return _createdNew;
        }
        private async Task ListenForCommandsAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // A new pipe server stream is made for each connection and disposed at the end of
                // that iteration; the instance limit of 1 allows one client at a time.
                using var server = new NamedPipeServerStream(
                    "DraneLixPipe",
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                try
                {
                    // Cancellation is observed only while waiting for a client, and it ends the
                    // loop.
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch(OperationCanceledException)
                {
                    break;
                }

                using var reader = new StreamReader(server);
                // Only the first line of each connection is read; anything after it is dropped
                // when the stream is disposed.
                string? line = await reader.ReadLineAsync();

                if (!string.IsNullOrEmpty(line))
                {
                    _commandHandler.HandleCommand(line);
                }
            }

        }
        public void SendCommandToFirstInstance(string commandText)
        {
            using var client = new NamedPipeClientStream(".", "DraneLixPipe", PipeDirection.Out);
            // Throws TimeoutException after 2000 ms if no instance is listening; it is not caught
            // here.
            client.Connect(timeout: 2000);
            using var sw = new StreamWriter(client);
            sw.WriteLine(commandText);
            // Flush pushes the line through the pipe before the writer and client are disposed.
            sw.Flush();
        }
    }
}
