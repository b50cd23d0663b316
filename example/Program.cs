/*
 * Parses a server or client mode and its flags, builds a Host, then runs one loop that ticks the
 * host about every 20 ms and executes console lines queued by a background reader thread. SIGINT
 * and SIGTERM only raise a stop flag, so Main returns normally and the using declarations dispose
 * the host and both signal registrations.
 */
namespace TooManyLags.Example;

using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

// `example server [--port N] [--config DIR] [--mods M,..]` or `example client [--port N] [--name NAME] [--config DIR] [--mods M,..] [--lag MS]`;
// then console lines from standard input until `quit`, Ctrl+C or SIGTERM.
public static class Program {
    private const string Usage = "Usage: example server [--port N] [--config DIR] [--mods M,..] | example client [--port N] [--name NAME] [--config DIR] [--mods M,..] [--lag MS]";

    public static int Main(string[] args) {
        bool server = args.Length > 0 && args[0] == "server";
        if (!server && (args.Length == 0 || args[0] != "client")) {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        int port = 2456;
        string name = "player";
        string config = null;
        int lag = 0;
        for (int i = 1; i < args.Length; i++) {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            // A failed TryParse sets port to 0 but then falls to the usage branch, so a bad number
            // never reaches the host; the same holds for --lag, where -5 parses but fails lag >=
            // 0.
            if (args[i] == "--port" && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) {
                i++;
            } else if (args[i] == "--name" && !server && value != null) {
                name = value;
                i++;
            } else if (args[i] == "--lag" && !server && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out lag) && lag >= 0) {
                i++;
            } else if (args[i] == "--config" && value != null) {
                config = value;
                i++;
            } else if (args[i] == "--mods" && value != null) {
                // Empty entries are dropped and the rest trimmed, so "a, ,b" gives ["a", "b"]; the
                // list is stored in Host.Mods before the host is built.
                Host.Mods = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                i++;
            } else {
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }
        // Without --config each client name gets its own folder, such as example-data/player,
        // apart from example-data/server.
        config ??= Path.Combine("example-data", server ? "server" : name);

        var lines = new ConcurrentQueue<string>();
        // The reader is a background thread, so a ReadLine still blocked when Main returns does
        // not keep the process alive.
        var input = new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) {
                lines.Enqueue(line);
            }
        }) { IsBackground = true };
        bool stop = false;
        Action<PosixSignalContext> signal = context => {
            // Cancelling the default action keeps the process from terminating at once, so the
            // loop exits and cleanup runs.
            context.Cancel = true;
            Volatile.Write(ref stop, true);
        };
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal);

        using var host = server ? Host.Server(port, config) : Host.Client(port, name, config, lag: lag);
        Console.WriteLine((server ? "server listening on 127.0.0.1:" + host.Port : "client '" + name + "' joined 127.0.0.1:" + host.Port)
            + " (config " + Path.GetFullPath(config) + "); type help");
        input.Start();
        // Command output goes to the console through the Terminal, so the returned text is not printed again.
        while (!Volatile.Read(ref stop) && !host.QuitRequested) {
            host.Tick();
            // QuitRequested is rechecked per line, so queued lines after a quit are not executed.
            while (!host.QuitRequested && lines.TryDequeue(out string line)) {
                host.Execute(line);
            }
            Thread.Sleep(20);
        }
        return 0;
    }
}
