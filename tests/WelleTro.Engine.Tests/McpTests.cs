/*
 * Runs the MCP bridge end to end: each test starts McpBridgeHost on a free loopback port through
 * the McpBridge helper, connects the SDK client over streamable HTTP and calls tools by name.
 * CallAsync asserts that a call succeeded and returns its structured result, while tests that
 * expect a failure call Client.CallToolAsync directly and read the error text through Text.
 * Several tests change process-wide state (registered UI windows, the runtime's current project,
 * the recorded bridge, an environment variable), so the class belongs to a collection that does
 * not run in parallel. The last two tests cover the tunnel client lifecycle and the secret store's
 * file permissions.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace WelleTro.Engine.Tests;

/// <summary>
/// The MCP bridge as ChatGPT reaches it: McpBridgeHost on 127.0.0.1 and the MCP SDK's client.
/// Tests that touch the bridge's shared state (windows, the loaded project) run one at a time.
/// </summary>
[Collection("mcp bridge")]
public class McpTests
{
    /// <summary>
    /// Checks that the routing tools are listed, that the protocol probe accepts the bridge but
    /// rejects an ordinary HTTP server, and that stopping the host clears the recorded bridge.
    /// </summary>
    [Fact]
    public async Task Bridge_serves_the_engine_tools_and_the_probe_tells_mcp_from_plain_http()
    {
        await using var bridge = await McpBridge.StartAsync();
        var tools = await bridge.Client.ListToolsAsync();
        var names = tools.Select(x => x.Name).ToHashSet();
        Assert.Contains("bind_weltetec_instance", names);
        Assert.Contains("run_weltetec_tool", names);

        // The probe's Detail serves as the failure message; once the host has started,
        // BridgeSharedState must record this process id together with the bridge's port.
        var healthy = await McpBridgeHost.ProbeProtocolAsync(bridge.Port, CancellationToken.None);
        Assert.True(healthy.Healthy, healthy.Detail);
        Assert.True(BridgeSharedState.IsRecordedBridgeAlive(out var pid, out var port));
        Assert.Equal((Environment.ProcessId, bridge.Port), (pid, port));

        // A plain HTTP server that answers everything with 200 text is not an MCP server.
        var plainPort = McpBridge.FreePort();
        // This listener answers every request with a 200 "hello" in plain text, so the probe has
        // to look for an MCP reply rather than accept any successful HTTP status.
        using var plain = new HttpListener();
        plain.Prefixes.Add($"http://127.0.0.1:{plainPort}/");
        plain.Start();
        using var stop = new CancellationTokenSource();
        // The loop checks the stop token only between requests; the later plain.Stop is what ends
        // a pending GetContextAsync wait.
        var serving = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var context = await plain.GetContextAsync();
                var body = System.Text.Encoding.UTF8.GetBytes("hello");
                context.Response.ContentType = "text/plain";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // The 20 second bound makes a probe that hangs on the plain server fail the test instead
        // of blocking the run.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var notMcp = await McpBridgeHost.ProbeProtocolAsync(plainPort, timeout.Token);
        Assert.False(notMcp.Healthy);
        stop.Cancel();
        plain.Stop();

        // After StopAsync the host reports not running, no live bridge is recorded, and a probe on
        // the old port is unhealthy; DisposeAsync then calls StopAsync a second time.
        await bridge.Host.StopAsync();
        Assert.False(bridge.Host.IsRunning);
        Assert.False(BridgeSharedState.IsRecordedBridgeAlive(out _, out _));
        Assert.False((await McpBridgeHost.ProbeProtocolAsync(bridge.Port, CancellationToken.None)).Healthy);
    }

    /// <summary>
    /// Drives a whole editing session through tools and checks each change in the project file on
    /// disk rather than in the tool replies.
    /// </summary>
    [Fact]
    public async Task Tools_load_edit_revise_check_and_build_the_project_on_disk()
    {
        // Clears any project left by an earlier test in the collection, so the first call below is
        // made with nothing loaded.
        McpBridgeRuntime.SetCurrentProject(null);
        var file = McpBridge.NewProject();
        await using var bridge = await McpBridge.StartAsync();

        // Called without CallAsync because this call must fail, and CallAsync would assert
        // success.
        var unloaded = await bridge.Client.CallToolAsync("get_sources", new Dictionary<string, object?>());
        Assert.True(unloaded.IsError);
        Assert.Equal("No .ftproject or legacy .fcproject is loaded in the selected WelleTro instance.", McpBridge.Text(unloaded));

        var loaded = await bridge.CallAsync("load_project", new() { ["file_name"] = file });
        Assert.True(loaded.GetProperty("loaded").GetBoolean());
        var sources = await bridge.CallAsync("get_sources");
        Assert.Equal(["a", "b"], sources.GetProperty("sources").EnumerateArray().Select(x => x.GetProperty("id").GetString()));
        var segments = await bridge.CallAsync("get_segments", new() { ["segment_ids_json"] = "[\"s2\"]" });
        Assert.Equal("b", segments.GetProperty("segments")[0].GetProperty("segment").GetProperty("source_id").GetString());

        // Lengthening s1 ripples s2 later, in the project file itself.
        await bridge.CallAsync("edit_timeline", new() { ["edits_json"] = """[{"action":"patch","segment_id":"s1","patch":{"duration":1.5},"ripple":true}]""" });
        // The project is reloaded from disk: s1 goes from 1 s to 1.5 s, and with ripple on, s2's
        // start moves from 1 to 1.5.
        var edited = FcJson.Load<FcProject>(file);
        Assert.Equal(1.5, edited.Timeline.Single(x => x.Id == "s1").Duration);
        Assert.Equal(1.5, edited.Timeline.Single(x => x.Id == "s2").TimelineStart);
        // Undoing a rippled removal moves back the segments it pulled before the edit point.
        await bridge.CallAsync("edit_narration", new() { ["operation_json"] = """{"action":"add","edit":{"type":"remove_range","start_seconds":1.2,"duration":0.5}}""" });
        // The 0.5 s removal at 1.2 pulls s2 (at 1.5, after the edit point) back to 1.0; precision
        // 3 allows for floating-point rounding.
        Assert.Equal(1.0, FcJson.Load<FcProject>(file).Timeline.Single(x => x.Id == "s2").TimelineStart, 3);
        await bridge.CallAsync("edit_narration", new() { ["operation_json"] = """{"action":"remove_last"}""" });
        Assert.Equal(1.5, FcJson.Load<FcProject>(file).Timeline.Single(x => x.Id == "s2").TimelineStart, 3);

        // The revision is written into the loaded project itself, so the reply names that same
        // file and s2's source_start becomes 0.5.
        var revised = await bridge.CallAsync("apply_revision", new() { ["revision_json"] = """{"format_version":1,"operations":[{"segment_id":"s2","action":"update","patch":{"source_start":0.5,"duration":1}}]}""" });
        Assert.Equal(file, revised.GetProperty("file").GetString());
        Assert.Equal(0.5, FcJson.Load<FcProject>(file).Timeline.Single(x => x.Id == "s2").SourceStart);

        // Issues are strings, and an "ERROR:" prefix marks those that would block a build.
        var preflight = await bridge.CallAsync("preflight");
        Assert.DoesNotContain(preflight.GetProperty("issues").EnumerateArray(), x => x.GetString()!.StartsWith("ERROR:"));

        // The build runs as a job: its status is polled every 250 ms until it leaves
        // "queued"/"running" or three minutes pass, then it must be "completed" with a result path
        // that exists.
        var job = await bridge.CallAsync("start_build_preview");
        var jobId = job.GetProperty("jobId").GetString();
        JsonElement status;
        var deadline = DateTime.UtcNow.AddMinutes(3);
        do
        {
            await Task.Delay(250);
            status = await bridge.CallAsync("get_job_status", new() { ["job_id"] = jobId });
        } while (status.GetProperty("status").GetString() is "queued" or "running" && DateTime.UtcNow < deadline);
        Assert.Equal("completed", status.GetProperty("status").GetString());
        Assert.True(File.Exists(status.GetProperty("result").GetString()));
    }

    /// <summary>
    /// Registers two windows of this process with their own project files; the finally block
    /// unregisters them so later tests in the collection do not see two live windows.
    /// </summary>
    [Fact]
    public async Task Routing_leases_send_tool_calls_to_one_of_two_registered_windows()
    {
        var dir = TestEnvironment.NewFolder();
        var projectA = Path.Combine(dir, "a.ftproject");
        var projectB = Path.Combine(dir, "b.ftproject");
        FcJson.Save(projectA, new FcProject { ProjectName = "A" });
        FcJson.Save(projectB, new FcProject { ProjectName = "B" });
        BridgeSharedState.RegisterUiInstance(Environment.ProcessId, "window-a", projectA);
        BridgeSharedState.RegisterUiInstance(Environment.ProcessId, "window-b", projectB);
        try
        {
            await using var bridge = await McpBridge.StartAsync();
            // With two project windows live, an unrouted project call is refused as ambiguous.
            var unrouted = await bridge.Client.CallToolAsync("get_current_project", new Dictionary<string, object?>());
            Assert.True(unrouted.IsError);
            Assert.Contains("bind_weltetec_instance", McpBridge.Text(unrouted));

            // Binding returns a lease id together with the project file of the chosen window.
            var bound = await bridge.CallAsync("bind_weltetec_instance", new() { ["instance_id"] = "window-b" });
            var leaseId = bound.GetProperty("leaseId").GetString()!;
            Assert.Equal(projectB, bound.GetProperty("projectFile").GetString());
            // run_weltetec_tool forwards tool_name to the window held by the lease; this reply's
            // structured content uses the property name "File".
            var routed = await bridge.Client.CallToolAsync("run_weltetec_tool", new Dictionary<string, object?> { ["lease_id"] = leaseId, ["tool_name"] = "get_current_project" });
            Assert.False(routed.IsError == true, McpBridge.Text(routed));
            Assert.Equal(projectB, routed.StructuredContent!.Value.GetProperty("File").GetString());

            // After release the same lease no longer routes, and the error text contains "absent".
            var released = await bridge.CallAsync("release_weltetec_binding", new() { ["lease_id"] = leaseId });
            Assert.True(released.GetProperty("released").GetBoolean());
            var gone = await bridge.Client.CallToolAsync("run_weltetec_tool", new Dictionary<string, object?> { ["lease_id"] = leaseId, ["tool_name"] = "get_current_project" });
            Assert.True(gone.IsError);
            Assert.Contains("absent", McpBridge.Text(gone));

            // Binding an instance id that was never registered is an error.
            var unknown = await bridge.Client.CallToolAsync("bind_weltetec_instance", new Dictionary<string, object?> { ["instance_id"] = "window-c" });
            Assert.True(unknown.IsError);
        }
        finally
        {
            BridgeSharedState.UnregisterUiInstance(Environment.ProcessId, "window-a");
            BridgeSharedState.UnregisterUiInstance(Environment.ProcessId, "window-b");
        }
    }

    /// <summary>
    /// Takes the tunnel client from setup to a running state and back, using the executable in the
    /// repository's stubs folder.
    /// </summary>
    [Fact]
    public async Task Tunnel_client_is_set_up_started_until_ready_and_stopped_through_the_stand_in()
    {
        // Environment variables are process-wide, so this fresh folder stays in effect for later
        // tests in the same process.
        Environment.SetEnvironmentVariable("TUNNEL_CLIENT_HOME", TestEnvironment.NewFolder());
        await using var bridge = await McpBridge.StartAsync();
        var settings = new ChatGptIntegrationSettings
        {
            BridgePort = bridge.Port,
            TunnelClientPath = McpBridge.RepoFile("stubs", "tunnel-client", "tunnel-client"),
            TunnelId = "tunnel_0123456789abcdef0123456789abcdef"
        };
        var log = new List<string>();
        using var tunnel = new TunnelClientService();

        // An empty key is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tunnel.StartAsync(settings, "", log.Add));
        // Every log line is collected, and setup must report that the client answered initialize.
        await tunnel.InitializeAndDoctorAsync(settings, "sk-test", log.Add, CancellationToken.None);
        Assert.Contains(log, x => x.Contains("answered initialize"));
        // IsReady is already true when the awaited StartAsync returns.
        await tunnel.StartAsync(settings, "sk-test", log.Add);
        Assert.True(tunnel.IsReady);

        // Stop clears both the running and the ready flags.
        tunnel.Stop(log.Add);
        Assert.False(tunnel.IsRunning);
        Assert.False(tunnel.IsReady);
    }

    /// <summary>
    /// Round-trips a secret through the store and checks that its file has only owner read and
    /// write permissions.
    /// </summary>
    [Fact]
    public void Secret_store_keeps_a_secret_readable_by_the_owner_only()
    {
        WindowsSecretStore.Save("test-key", "sk-secret");
        Assert.Equal("sk-secret", WindowsSecretStore.Load("test-key"));
        // The file is searched for by name anywhere under the settings directory, and Single
        // requires exactly one match.
        var file = Directory.GetFiles(ChatGptIntegrationSettings.SettingsDirectory, "test-key.bin", SearchOption.AllDirectories).Single();
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        // After Delete, Load returns null instead of throwing.
        WindowsSecretStore.Delete("test-key");
        Assert.Null(WindowsSecretStore.Load("test-key"));
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test collection;
/// the class has no members and only carries the attribute.
/// </summary>
[CollectionDefinition("mcp bridge", DisableParallelization = true)]
public class McpBridgeCollection;

/// <summary>A started bridge on a free loopback port with a connected MCP client.</summary>
internal sealed class McpBridge : IAsyncDisposable
{
    /// <summary>
    /// The host exists from construction, but Client is assigned only in StartAsync, which is why
    /// DisposeAsync checks it for null.
    /// </summary>
    public McpBridgeHost Host { get; } = new();
    public McpClient Client { get; private set; } = null!;
    public int Port { get; private set; }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back and released before the
    /// caller binds it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The order matters: pick a port, start the host on it, then create the client against
    /// Host.Endpoint, which needs the host to be listening.
    /// </summary>
    public static async Task<McpBridge> StartAsync()
    {
        var bridge = new McpBridge { Port = FreePort() };
        await bridge.Host.StartAsync(bridge.Port);
        bridge.Client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(bridge.Host.Endpoint),
            TransportMode = HttpTransportMode.StreamableHttp
        }));
        return bridge;
    }

    /// <summary>Calls a tool that must succeed and returns its structured result.</summary>
    public async Task<JsonElement> CallAsync(string tool, Dictionary<string, object?>? arguments = null)
    {
        // IsError is nullable and is compared with true, so a null counts as success; when there
        // is no structured content the text is parsed as JSON and must be valid JSON.
        var result = await Client.CallToolAsync(tool, arguments ?? new Dictionary<string, object?>());
        Assert.False(result.IsError == true, tool + ": " + Text(result));
        return result.StructuredContent ?? JsonDocument.Parse(Text(result)).RootElement;
    }

    /// <summary>A render-ready project with two 2 s clips and a 1 s + 1 s timeline.</summary>
    public static string NewProject()
    {
        // Both sources set MinHeight to 0 so the small test clips are accepted, and their relative
        // LocalFile paths resolve against the project folder; s1 covers 0–1 s and s2 covers 1–2 s
        // with no gap.
        var dir = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "Sources"));
        TestEnvironment.MakeClip(Path.Combine(dir, "Sources", "a.mp4"), 2);
        TestEnvironment.MakeClip(Path.Combine(dir, "Sources", "b.mp4"), 2);
        var file = Path.Combine(dir, "Film.ftproject");
        FcJson.Save(file, new FcProject
        {
            ProjectName = "Film",
            Fps = 25,
            Sources =
            {
                new FcSource { Id = "a", Title = "A", LocalFile = "Sources/a.mp4", MinHeight = 0 },
                new FcSource { Id = "b", Title = "B", LocalFile = "Sources/b.mp4", MinHeight = 0 },
            },
            Timeline =
            {
                new FcTimelineItem { Id = "s1", SourceId = "a", Duration = 1 },
                new FcTimelineItem { Id = "s2", SourceId = "b", TimelineStart = 1, Duration = 1 },
            }
        });
        return file;
    }

    public static string RepoFile(params string[] parts)
    {
        // Walks up from the test output folder to the first ancestor that contains "stubs", and
        // throws once a folder has no parent.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("repository root");
        return Path.Combine([dir.FullName, .. parts]);
    }

    /// <summary>
    /// Only text blocks are kept, joined by newlines; a result with none gives an empty string.
    /// </summary>
    public static string Text(CallToolResult result) =>
        string.Join("\n", result.Content.OfType<TextContentBlock>().Select(x => x.Text));

    /// <summary>
    /// The client is disposed before the host stops.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Client is not null) await Client.DisposeAsync();
        await Host.StopAsync();
    }
}
