using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace WelleTro;

public sealed record McpProtocolProbeResult(bool Healthy, string Detail);

/// <summary>
/// The local MCP bridge: a Streamable HTTP MCP server on 127.0.0.1 (path /mcp, with /healthz beside
/// it) that serves every [McpServerToolType] of the engine. The running bridge is recorded in
/// BridgeSharedState so other WELTETEC windows see it.
/// </summary>
public sealed class McpBridgeHost
{
    public const string ServerName = "WelleTro";
    /// <summary>
    /// Serializes StartAsync and StopAsync, so two callers cannot both build an app and bind the
    /// same port.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;
    private int _port;

    public bool IsRunning => _app is not null;

    public string Endpoint => _app is null ? "" : $"http://127.0.0.1:{_port}/mcp";

    public async Task StartAsync(int port, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Already running: returns at once, even when a different port is asked for, and the
            // first port stays.
            if (_app is not null)
                return;
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            // Listens on loopback only. A port already in use makes app.StartAsync throw.
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            builder.Services
                .AddMcpServer(options => options.ServerInfo = new Implementation { Name = ServerName, Version = "1.0.14" })
                .WithHttpTransport(options => options.Stateless = true)
                .WithToolsFromAssembly(typeof(McpBridgeHost).Assembly)
                .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, token) =>
                {
                    // A failing tool answers with its own message (for example RequireWorkspace's
                    // "no project loaded"), so ChatGPT can act on it.
                    try
                    {
                        return await next(context, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        McpBridgeRuntime.Log($"Tool {context.Params?.Name} failed: {ex.Message}");
                        return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = ex.Message }] };
                    }
                }));
            var app = builder.Build();
            app.MapMcp("/mcp");
            app.MapGet("/healthz", () => Results.Json(new
            {
                product = ServerName,
                status = "ok",
                process_id = Environment.ProcessId,
                port,
                project = McpBridgeRuntime.CurrentProjectFile
            }));
            try
            {
                await app.StartAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                await app.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            // Set only after a successful start, so IsRunning and Endpoint never name a bridge
            // that is not listening.
            _app = app;
            _port = port;
            BridgeSharedState.WriteBridgeProcess(Environment.ProcessId, port);
            McpBridgeRuntime.Log("MCP bridge listening at " + Endpoint);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var app = _app;
            if (app is null)
                return;
            // Cleared first, so the host counts as stopped even when StopAsync throws. The finally
            // still disposes the app and clears the shared state.
            _app = null;
            try
            {
                await app.StopAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                await app.DisposeAsync().ConfigureAwait(false);
                BridgeSharedState.ClearBridgeProcess(Environment.ProcessId);
                // _port is not reset, so the message still names the port that was stopped.
                McpBridgeRuntime.Log($"MCP bridge on port {_port} stopped.");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The bridge runs inside this WELTETEC process, so the bridge this window owns is this host.
    /// </summary>
    public Task StopOwnedBridgeAsync(CancellationToken ct) => StopAsync(ct);

    /// <summary>
    /// A real MCP round trip against the bridge port: connect (server/discover or initialize),
    /// then list the tools. Healthy only when the server names itself WelleTro.
    /// </summary>
    public static async Task<McpProtocolProbeResult> ProbeProtocolAsync(int port, CancellationToken ct)
    {
        var endpoint = $"http://127.0.0.1:{port}/mcp";
        try
        {
            var transport = new HttpClientTransport(new HttpClientTransportOptions
            {
                Endpoint = new Uri(endpoint),
                TransportMode = HttpTransportMode.StreamableHttp,
                Name = "WelleTro protocol probe"
            });
            await using var client = await McpClient.CreateAsync(transport, cancellationToken: ct).ConfigureAwait(false);
            var tools = await client.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false);
            // Any MCP server can complete the round trip; only the server name tells this bridge
            // apart.
            if (!string.Equals(client.ServerInfo.Name, ServerName, StringComparison.Ordinal))
                return new McpProtocolProbeResult(false, $"{endpoint} is an MCP server, but it is '{client.ServerInfo.Name}', not the WelleTro bridge.");
            return new McpProtocolProbeResult(true, $"{endpoint}: {client.ServerInfo.Name} {client.ServerInfo.Version} answered and listed {tools.Count} tools.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new McpProtocolProbeResult(false, $"{endpoint} did not complete an MCP round trip: {ex.Message}");
        }
    }
}
