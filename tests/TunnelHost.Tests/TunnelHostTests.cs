/*
 * Tests TunnelHostManager directly and through the named-pipe server, which takes length-prefixed
 * JSON requests. The tests cover argument checks, the AllowedIPs rewrite, duplicate and missing
 * tunnels, and failed starts. xUnit creates a new class instance per test, so each test gets a
 * fresh manager with an empty tunnel record.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using BelroTra.TunnelHost.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;

namespace TunnelHost.Tests;

public sealed class TunnelHostTests {
    /// <summary>
    /// One peer with a narrow AllowedIPs line, so the full-route rewrite shows up in the written
    /// file.
    /// </summary>
    private const string Cfg = "[Interface]\nPrivateKey = k\n[Peer]\nPublicKey = p1\nAllowedIPs = 10.0.0.0/8\n";
    private readonly TunnelHostManager _manager = new(NullLogger<TunnelHostManager>.Instance);

    [Fact]
    public async Task PipeServesEachCommand() {
        await new PipeServer(NullLogger<PipeServer>.Instance, _manager).StartAsync(default);
        Assert.Contains("\"ok\":true", await SendAsync(new { command = "start", tun = "pipe1", cfg = Cfg, proto = "wg" }));
        Assert.Contains("\"running\":true,\"proto\":\"wg\",\"split_tunnel\":false", await SendAsync(new { command = "status", tun = "pipe1" }));
        Assert.Contains("\"pipe1\":{\"rx_bytes\":0,\"tx_bytes\":0}", await SendAsync(new { command = "stats" }));
        Assert.Contains("{\"tunnels\":1}", await SendAsync(new { command = "health" }));
        Assert.Contains("\"ok\":true", await SendAsync(new { command = "stop", tun = "pipe1" }));
        Assert.Contains("\"code\":\"invalid_arg\"", await SendAsync(new { command = "nope" }));
    }

    private static async Task<string> SendAsync(object request) {
        var body = JsonSerializer.SerializeToUtf8Bytes(request);
        // Catches up to 20 IOExceptions with 50 ms pauses, which covers a server still opening its
        // pipe; the 21st failure propagates.
        for (var attempt = 0; ; attempt++) {
            try {
                using var pipe = new NamedPipeClientStream(".", "BELROTRA_TUNNEL_HOST");
                await pipe.ConnectAsync(5000);
                // Each frame is a 4-byte length in BitConverter's machine byte order followed by
                // the UTF-8 JSON body. The reply is read back with the same framing.
                await pipe.WriteAsync(BitConverter.GetBytes(body.Length).Concat(body).ToArray());
                var len = new byte[4];
                await pipe.ReadExactlyAsync(len);
                var answer = new byte[BitConverter.ToInt32(len)];
                await pipe.ReadExactlyAsync(answer);
                return Encoding.UTF8.GetString(answer);
            } catch (IOException) when (attempt < 20) {
                await Task.Delay(50);
            }
        }
    }

    [Fact]
    public async Task StartRejectsInvalidArguments() {
        // Each tuple trips one check: an empty name, a slash in the name, a whitespace-only
        // config, or an unknown protocol.
        foreach (var (tun, cfg, proto) in new[] { ("", Cfg, "awg"), ("../x", Cfg, "awg"), ("bad1", " ", "awg"), ("bad1", Cfg, "ovpn") }) {
            Assert.Equal("invalid_arg", (await _manager.StartAsync(tun, cfg, proto, false, default)).Code);
        }
    }

    [Fact]
    public async Task SplitTunnelKeepsAllowedIpsElseRoutesAll() {
        await _manager.StartAsync("split1", Cfg, "awg", true, default);
        await _manager.StartAsync("full1", Cfg, "awg", false, default);
        // Both files are written before the install runs, so they exist whatever the service
        // result.
        var dir = Path.Combine(AppContext.BaseDirectory, "tunnels");
        Assert.Contains("AllowedIPs = 10.0.0.0/8\n", File.ReadAllText(Path.Combine(dir, "split1.conf")));
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0\n", File.ReadAllText(Path.Combine(dir, "full1.conf")));
    }

    [Fact]
    public async Task StartAndStopFollowWhatRuns() {
        Assert.True((await _manager.StartAsync("dup1", Cfg, "awg", false, default)).Ok);
        Assert.Equal("already_running", (await _manager.StartAsync("dup1", Cfg, "wg", false, default)).Code);
        Assert.True((await _manager.StopAsync("dup1", default)).Ok);
        Assert.Equal("not_running", (await _manager.StopAsync("dup1", default)).Code);
    }

    [Fact]
    public async Task RefusedConfigFailsToStart() {
        Assert.Equal("start_failed", (await _manager.StartAsync("refused1", "PrivateKey = k", "awg", false, default)).Code);
        // The failed install left no record, so status reports the tunnel as not running.
        Assert.Contains("\"running\":false", JsonSerializer.Serialize((await _manager.StatusAsync("refused1", default)).Payload));
    }
}
