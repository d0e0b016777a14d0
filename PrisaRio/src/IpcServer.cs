using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaRio
{
    /// <summary>
    /// 命名管道服务端：每行读取一条 UTF-8 请求，交由 CommandHandler 处理后逐行回复。
    /// </summary>
    internal static class IpcServer
    {
        /// <summary>
        /// Clients connect to \\.\pipe\gh2zh; changing this name breaks the outside helper.
        /// </summary>
        public const string PipeName = "gh2zh";

        private static CancellationTokenSource _cts;
        private static Task _loop;

        public static bool IsRunning => _loop != null && !_loop.IsCompleted;

        public static void Start()
        {
            if (IsRunning)
            {
                Log.Info("IPC 已在运行，跳过");
                return;
            }
            _cts = new CancellationTokenSource();
            // Start is a no-op while the loop task is still running. The token is taken now, so a
            // later Stop or Start cannot hand this loop another run's source.
            var token = _cts.Token;
            _loop = Task.Run(() => LoopAsync(token));
            Log.Info(@"IPC 启动，管道名 \\.\pipe\" + PipeName);
        }

        public static void Stop()
        {
            // Stop does not wait for the loop; it only cancels, and the cancel ends a session that
            // waits for a line and closes its pipe, which frees the single instance for the next Start.
            try { _cts?.Cancel(); _cts?.Dispose(); } catch { }
            _cts = null;
            _loop = null;
            Log.Info("IPC 停止");
        }

        private static async Task LoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Only one instance is allowed, so a single client is served at a time and the
                    // next waits for the pipe to be recreated.
                    using (var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                        await HandleClientAsync(server, token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("IPC 循环异常", ex);
                    // Waits one second after an unexpected error so a failure that keeps happening
                    // does not spin the loop.
                    try { await Task.Delay(1000, token).ConfigureAwait(false); }
                    catch { break; }
                }
            }
        }

        private static async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken token)
        {
            // leaveOpen keeps the pipe alive until the outer using disposes it, after both
            // wrappers are done.
            using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true })
            {
                string line;
                // ReadLineAsync takes no token, so the wait for a line also ends on cancel; the
                // outer using then closes the pipe.
                Task<string> read;
                Task cancelled = Task.Delay(Timeout.Infinite, token);
                while (!token.IsCancellationRequested
                       && await Task.WhenAny(read = reader.ReadLineAsync(), cancelled).ConfigureAwait(false) == read
                       && (line = await read.ConfigureAwait(false)) != null)
                {
                    var response = CommandHandler.Handle(line);
                    await writer.WriteLineAsync(response).ConfigureAwait(false);
                    // A reply containing "quit" ends the session after that reply has been written
                    // and flushed.
                    if (response.IndexOf("\"quit\"", StringComparison.Ordinal) >= 0) break;
                }
            }
        }
    }
}
