/*
 * Starts a host and a client as separate example processes. It drives them by writing commands to
 * their standard input and waits on regular expressions over their collected standard output. The
 * host's own config file sets the price, shots and range, and the client must report receiving
 * them. The client's shot is resolved on the host, and a second lobby shows a changed host setting
 * reaching the client again.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace GrappleHook.Tests;

/// <summary>A host and a client, each an example process, playing together over loopback.</summary>
public class MultiplayerTests
{
    /// <summary>
    /// Wraps one example process; its output arrives on a reader thread, so every use of the buffer
    /// takes the same lock.
    /// </summary>
    private sealed class Peer : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public Peer(string args)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (var line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public Match WaitFor(string pattern)
        {
            // Polls every 50 ms for up to 30 s over all output so far, so a line printed earlier
            // still satisfies a later wait.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(50))
                lock (_output)
                    if (Regex.Match(_output.ToString(), pattern) is { Success: true } m) return m;
            lock (_output) throw new TimeoutException($"no \"{pattern}\" in:\n{_output}");
        }

        public void Dispose()
        {
            Send("quit");
            // Asks the process to quit, then kills its whole tree if it has not exited within 5 s.
            if (!_process.WaitForExit(5000)) _process.Kill(true);
        }
    }

    private static string Folder(string name)
    {
        // The process id keeps separate runs apart, and the name keeps the host's and client's
        // folders apart.
        string path = Path.Combine(Path.GetTempPath(), $"grapple-mp-{Environment.ProcessId}-{name}");
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void A_client_takes_the_hosts_settings_and_its_shot_is_checked_and_released_by_the_host()
    {
        string hostConfig = Folder("host");
        File.WriteAllText(Path.Combine(hostConfig, Plugin.Guid + ".cfg"),
            "[Store (host)]\nPrice = 120\nShots per charge = 5\n[Grapple (host)]\nRange = 40\n");
        using var host = new Peer($"host 0 --config {hostConfig} --save {Path.Combine(hostConfig, "game.save")}");
        // Port 0 lets the host pick a free port, which is read back from its hosting line.
        string port = host.WaitFor(@"hosting on 127\.0\.0\.1:(\d+)").Groups[1].Value;
        host.Send("buy grapple");
        host.WaitFor("Ordered Grapple hook for \\$120");

        using var client = new Peer($"join {port} --config {Folder("client")} --no-menu");
        client.WaitFor(@"Grapple: host settings: price 120, 5 shots a tank, range 40 m\.");
        client.Send("grab", "look -1 1.6 20", "use");
        client.WaitFor(@"Grapple: let go \(arrived\)\.");
        // Five shots a tank with one spent gives the 0.80 charge the host reports.
        host.WaitFor(@"Grapple: Surface at \d+\.\d m, charge 0\.80 left\.");
        host.Send("wait 1", "status");
        host.WaitFor(@"Grapple hook #\d+ at \(-?\d+\.\d+, \d+\.\d+, 19\.\d+\), held by player 1, hook Idle");

        client.Send("leave");
        host.Send("set Shots per charge 6", "leave", "host 0");
        // The output still holds the first hosting line, so the pattern requires one after "leave"
        // to get the new port.
        string second = host.WaitFor(@"(?s)leave.*hosting on 127\.0\.0\.1:(\d+)").Groups[1].Value;
        client.Send($"join {second}");
        client.WaitFor(@"Grapple: host settings: price 120, 6 shots a tank, range 40 m\.");
        Assert.DoesNotContain("Exception", host.Output + client.Output);
    }
}
