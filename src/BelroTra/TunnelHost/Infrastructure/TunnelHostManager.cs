/*
 * Starts, stops and reports on named tunnels by writing each config to a file and running an
 * external service executable and CLI chosen by protocol key. StartAsync validates its arguments,
 * may rewrite AllowedIPs, writes tunnels/<name>.conf and installs the service. Only an exit code
 * of 0 records the tunnel in _tunnels. StopAsync, StatsAsync and StatusAsync read that shared
 * record, so a tunnel must be started through this instance before it can be stopped or measured.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace BelroTra.TunnelHost.Infrastructure;

internal sealed class TunnelHostManager {
    /// <summary>
    /// Allows 1 to 32 letters, digits or _=+.- characters. \z anchors at the true end, so a
    /// trailing newline fails, and "../x" fails on its slash.
    /// </summary>
    private static readonly Regex TunnelName = new(@"^[A-Za-z0-9_=+.-]{1,32}\z");
    /// <summary>
    /// Matches each AllowedIPs line in any case up to, but not including, its line break, so a
    /// replacement keeps the newline.
    /// </summary>
    private static readonly Regex AllowedIps = new(@"(?im)^[ \t]*AllowedIPs[ \t]*=[^\r\n]*");
    private static readonly Dictionary<string, (string Service, string Cli)> Tools = new() {
        ["awg"] = ("amneziawg", "awg"),
        ["wg"] = ("wireguard", "wg")
    };
    private readonly ILogger<TunnelHostManager> _logger;
    /// <summary>
    /// Holds only tunnels whose install returned 0; the stored protocol selects the tools used for
    /// stop and stats.
    /// </summary>
    private readonly Dictionary<string, (string Proto, bool SplitTunnel)> _tunnels = new();

    public TunnelHostManager(ILogger<TunnelHostManager> logger) {
        _logger = logger;
    }

    public async Task<HostResponse> StartAsync(string tun, string cfg, string proto, bool splitTunnel, CancellationToken cancellationToken) {
        if (!TunnelName.IsMatch(tun) || string.IsNullOrWhiteSpace(cfg) || !Tools.TryGetValue(proto, out var tools)) {
            return Fail("invalid_arg", "invalid tun, cfg or proto");
        }
        if (_tunnels.ContainsKey(tun)) {
            return Fail("already_running", "tunnel already running");
        }
        if (!splitTunnel) {
            cfg = AllowedIps.Replace(cfg, "AllowedIPs = 0.0.0.0/0, ::/0");
        }

        var dir = Path.Combine(AppContext.BaseDirectory, "tunnels");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, tun + ".conf");
        // The file is written before the install runs, so it remains even when the start fails.
        await File.WriteAllTextAsync(path, cfg, cancellationToken);

        var (exitCode, output) = await RunAsync(tools.Service, cancellationToken, "/installtunnelservice", path);
        if (exitCode != 0) {
            return Fail("start_failed", output);
        }

        // Recorded only after a successful install, so a failed start leaves the name free for a
        // retry.
        _tunnels[tun] = (proto, splitTunnel);
        _logger.LogInformation("Tunnel {Tun} started ({Proto})", tun, proto);
        return new HostResponse { Ok = true };
    }

    public async Task<HostResponse> StopAsync(string tun, CancellationToken cancellationToken) {
        if (!_tunnels.TryGetValue(tun, out var tunnel)) {
            return Fail("not_running", "tunnel not running");
        }

        var (exitCode, output) = await RunAsync(Tools[tunnel.Proto].Service, cancellationToken, "/uninstalltunnelservice", tun);
        if (exitCode != 0) {
            return Fail("stop_failed", output);
        }

        _tunnels.Remove(tun);
        _logger.LogInformation("Tunnel {Tun} stopped", tun);
        return new HostResponse { Ok = true };
    }

    public Task<HostResponse> StatusAsync(string tun, CancellationToken cancellationToken) {
        // For an unknown name, tunnel is the default tuple, so the payload shows running false, a
        // null proto and split_tunnel false.
        var running = _tunnels.TryGetValue(tun, out var tunnel);
        return Task.FromResult(new HostResponse {
            Ok = true,
            Payload = new { tun, running, proto = tunnel.Proto, split_tunnel = tunnel.SplitTunnel }
        });
    }

    public async Task<HostResponse> StatsAsync(CancellationToken cancellationToken) {
        var stats = new Dictionary<string, object>();
        foreach (var (tun, tunnel) in _tunnels) {
            long rx = 0, tx = 0;
            // If show fails, this tunnel reports 0 and 0 instead of failing the whole request.
            var (exitCode, output) = await RunAsync(Tools[tunnel.Proto].Cli, cancellationToken, "show", tun, "transfer");
            if (exitCode == 0) {
                // Each line is split on tabs, with field 1 summed into rx and field 2 into tx. For
                // example, "a\t100\t5" and "b\t20\t7" give rx 120 and tx 12.
                foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
                    var fields = line.Split('\t');
                    rx += long.Parse(fields[1]);
                    tx += long.Parse(fields[2]);
                }
            }
            stats[tun] = new { rx_bytes = rx, tx_bytes = tx };
        }
        return new HostResponse { Ok = true, Payload = stats };
    }

    public Task<HostResponse> HealthAsync(CancellationToken cancellationToken) {
        return Task.FromResult(new HostResponse { Ok = true, Payload = new { tunnels = _tunnels.Count } });
    }

    private static HostResponse Fail(string code, string message) {
        return new HostResponse { Ok = false, Code = code, Message = message };
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string tool, CancellationToken cancellationToken, params string[] args) {
        var info = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        try {
            using var process = Process.Start(info)!;
            // Both streams are read concurrently before waiting for exit, so a full output buffer
            // cannot stall the child.
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return (process.ExitCode, (await stdout + await stderr).Trim());
        } catch (Win32Exception ex) {
            return (-1, ex.Message);
        }
    }
}
