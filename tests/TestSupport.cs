/*
 * Provides shared test helpers: throwaway folders, a per-user secret protector, a loopback HTTP
 * listener whose answers a test supplies, and a polling wait with a deadline. The assembly
 * attribute below makes every test in the project run one at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Caldaro.Core.Security;
using Xunit;

// The service tests own the one control pipe name, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Caldaro.Tests
{
    /// <summary>
    /// Each instance gets its own GUID-named folder under the temp path.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        internal TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "caldaro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        internal string Path { get; private set; }

        /// <summary>
        /// CreateDirectory does not fail on an existing folder, so asking for the same name twice
        /// returns the same path.
        /// </summary>
        internal string Sub(string name)
        {
            string path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public void Dispose()
        {
            // Deletion errors are swallowed so that a locked leftover file does not fail a test
            // that already passed.
            try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Per-user DPAPI, so tests need no machine-wide key store.</summary>
    internal sealed class UserSecretProtector : ISecretProtector
    {
        /// <summary>
        /// Unprotect needs the same entropy used by Protect. CurrentUser scope means only the same
        /// Windows account can read the result.
        /// </summary>
        public byte[] Protect(byte[] plaintext, byte[] entropy) { return ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser); }
        public byte[] Unprotect(byte[] ciphertext, byte[] entropy) { return ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.CurrentUser); }
    }

    /// <summary>An HTTP listener on 127.0.0.1 whose answers the test writes.</summary>
    internal sealed class TestListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        internal TestListener(Func<HttpListenerContext, Task> handle)
        {
            Port = FreePort();
            listener.Prefixes.Add(Origin);
            listener.Start();
            // Once Dispose closes the listener, GetContextAsync throws and the loop returns. A
            // handler that throws turns its request into a 500, and the response is closed in
            // every case.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    try { await handle(context); } catch (Exception) { context.Response.StatusCode = 500; }
                    try { context.Response.Close(); } catch (Exception) { }
                }
            });
        }

        internal int Port { get; private set; }
        internal string Origin { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is released again for
        /// HttpListener to take.
        /// </summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        internal static async Task WriteAsync(HttpListenerContext context, int status, string json)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // Setting the length before writing sends the body with a fixed Content-Length.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
        }

        public void Dispose() { listener.Close(); }
    }

    internal static class Wait
    {
        /// <summary>
        /// The condition runs first and the deadline is checked only after a false result. With the
        /// defaults, that allows about 150 tries at 200 ms apart before TimeoutException.
        /// </summary>
        internal static async Task UntilAsync(Func<Task<bool>> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
                await Task.Delay(200);
            }
        }
    }
}
