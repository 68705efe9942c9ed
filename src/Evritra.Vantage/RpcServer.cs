/*
 * Runs a named-pipe server. Start creates the first pipe instance and then loops in the
 * background; each accepted connection gets a fresh listening instance before it is served on its
 * own task. Serving reads one request, passes it to the handler with the client's process id,
 * writes the response and closes the pipe. Stop cancels the loop and disposes the waiting
 * instance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage
{
    /// <summary>
    /// Handles one request, and the client pid lets the handler decide on trust. A null response is
    /// sent as an empty string.
    /// </summary>
    public delegate bool RequestHandler(string request, out string response, uint clientPid);

    // Serves requests on the named pipe of the endpoint: each request and response is one length-prefixed UTF-8
    // string (BinaryWriter.Write(string)); every connection is served on its own, so a waiting request holds no other.
    public class RpcServer
    {
        private readonly string _endpoint;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private NamedPipeServerStream _listener;

        public RpcServer(string endpoint)
        {
            _endpoint = endpoint;
        }

        public bool Start(RequestHandler handler)
        {
            try
            {
                // Creating the first instance here makes Start fail at once when the pipe name is
                // taken or refused.
                _listener = CreateListener();
            }
            catch (Exception e)
            {
                Logger.Error($"Can not listen on {_endpoint}. ErrMsg: {e.Message}");
                return false;
            }
            Task.Run(() => Listen(handler));
            return true;
        }

        public void Stop()
        {
            _stop.Cancel();
            _listener?.Dispose();
        }

        private NamedPipeServerStream CreateListener()
        {
            // MaxAllowedServerInstances lets a new instance open while earlier ones are still
            // serving.
            return new NamedPipeServerStream(_endpoint, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private async Task Listen(RequestHandler handler)
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var pipe = _listener;
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    // A new instance is created before the accepted pipe is served, so the next
                    // client can connect while this one is handled; if creating it throws, the
                    // loop ends.
                    _listener = CreateListener();
                    _ = Task.Run(() => Serve(pipe, handler));
                }
                catch (Exception e)
                {
                    // Cancellation from Stop also lands here, and it isn't logged as an error.
                    if (!_stop.IsCancellationRequested)
                        Logger.Error($"RPC server on {_endpoint} stopped listening. ErrMsg: {e.Message}");
                    return;
                }
            }
        }

        private static void Serve(NamedPipeServerStream pipe, RequestHandler handler)
        {
            using (pipe)
            {
                try
                {
                    var reader = new BinaryReader(pipe);
                    var writer = new BinaryWriter(pipe);
                    // ReadString expects a 7-bit encoded length prefix followed by that many UTF-8
                    // bytes.
                    var request = reader.ReadString();
                    handler(request, out var response, ClientProcessId(pipe));
                    writer.Write(response ?? string.Empty);
                    writer.Flush();
                }
                catch (Exception e)
                {
                    Logger.Warn($"Exception while serving an RPC client. ErrMsg: {e.Message}");
                }
            }
        }

        // The client's process id, or 0 when the system can't tell (0 is never a trusted client).
        private static uint ClientProcessId(NamedPipeServerStream pipe)
        {
            try
            {
                // The pid is read from the pipe handle at the time of the request; a failed call
                // gives 0.
                return GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid) ? pid : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
    }
}
