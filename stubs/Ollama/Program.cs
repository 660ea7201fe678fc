// Plain stand-in for the Ollama server (localhost:11434): command line entry point.
// Usage: dotnet run --project stubs/Ollama -- [--ctx N] <model> [<model> ...]
// Serves until SIGTERM or Ctrl+C, printing one line per request.

using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace OllamaStandIn
{
    public static class Program
    {
        private const string Usage = "usage: dotnet run --project stubs/Ollama -- [--ctx N] <model> [<model> ...]";

        public static int Main(string[] args)
        {
            int contextLength = OllamaStandInServer.DefaultContextLength;
            var models = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--ctx")
                {
                    if (i + 1 >= args.Length || !int.TryParse(args[i + 1], out contextLength) || contextLength <= 0)
                    {
                        Console.Error.WriteLine("--ctx needs a positive number\n" + Usage);
                        return 2;
                    }
                    i++;
                }
                else if (args[i].StartsWith("-"))
                {
                    Console.Error.WriteLine("unknown option " + args[i] + "\n" + Usage);
                    return 2;
                }
                else
                {
                    models.Add(args[i]);
                }
            }
            if (models.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var server = new OllamaStandInServer(models, contextLength))
            using (var stopped = new ManualResetEventSlim(false))
            {
                server.Log = line => Console.WriteLine(line);
                try
                {
                    server.Start();
                }
                catch (HttpListenerException e)
                {
                    Console.Error.WriteLine("Ollama stand-in: cannot listen on " + server.Prefix + ": " + e.Message);
                    return 1;
                }
                Console.WriteLine("Ollama stand-in listening on " + server.Prefix + " with models: " + string.Join(", ", models));

                Action<PosixSignalContext> stop = context =>
                {
                    context.Cancel = true;
                    stopped.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
                {
                    stopped.Wait();
                }
                Console.WriteLine("Ollama stand-in stopped");
            }
            return 0;
        }
    }
}
