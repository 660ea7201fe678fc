using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using OllamaStandIn;
using UnityStandIn;
using Xunit;

namespace WelteVia.Tests
{
    static class WindowTestSupport
    {
        // The WelteVia proxy gets no stand-in: for the whole test run it points at a port of this machine where
        // nothing listens (so the key checks fail as with no network), unless a test starts its own server there.
        public static readonly int ProxyPort = FreePort();

        /// <summary>
        /// A module initializer runs before any test code in this assembly, so every test sees the
        /// local proxy URL.
        /// </summary>
        [ModuleInitializer]
        internal static void PointProxyAtThisMachine()
        {
            Config.WelteViaProxyBaseUrl = $"http://127.0.0.1:{ProxyPort}/api/weltevia";
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once, so
            // nothing listens there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string OpenAgent()
        {
            string project = RuleTestSupport.NewProject();
            Assert.True(EditorLoop.Menu("Window/WelteVia/Agent"));
            return project;
        }

        public static OllamaStandInServer StartOllama(params string[] models)
        {
            // Callers dispose the server, through using, to stop it at the end of the test.
            var server = new OllamaStandInServer(models);
            server.Start();
            return server;
        }

        public static bool WaitFor(string text, double seconds = 10)
        {
            return EditorLoop.RunUntil(() => EditorLoop.Screen().Contains(text), seconds);
        }

        // What the program printed to standard output while the action ran.
        public static string StandardOutput(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            // Console.Out is swapped for the whole process and put back in finally, even when the
            // action throws.
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(previous); }
            return writer.ToString();
        }
    }
}
