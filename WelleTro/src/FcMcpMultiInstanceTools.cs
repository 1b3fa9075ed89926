/*
 * Lets a conversation pin its MCP calls to one live editor window. Binding creates a lease in
 * BridgeSharedState for a live instance, and get and release read or drop that lease. The run tool
 * resolves the lease, rejects router tool names and checks that the instance's current project
 * still matches the one recorded on the lease. It then finds the requested tool by reflection,
 * binds arguments_json onto the tool's parameters and invokes it inside a
 * McpBridgeRuntime.UseTargetInstance scope for the leased instance, and wraps the result as a
 * CallToolResult. A create_project call through a lease with no recorded project then records the
 * new project on that lease.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

/// <summary>Conversation-scoped routing lease returned by the WELTETEC router.</summary>
public sealed class WeltetecRoutingLeaseResult
{
    public string LeaseId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public int ProcessId { get; set; }
    /// <summary>
    /// ProjectFile is the instance's effective project (its requested project if set, else its
    /// opened one), while ExpectedProjectFile is the project recorded on the lease;
    /// run_weltetec_tool refuses to route when a non-empty ExpectedProjectFile differs from the
    /// live project.
    /// </summary>
    public string ProjectFile { get; set; } = "";
    public string ExpectedProjectFile { get; set; } = "";
    /// <summary>
    /// Empty when ProjectFile is blank or does not exist, and the bare file name when the file
    /// exists but cannot be loaded.
    /// </summary>
    public string ProjectName { get; set; } = "";
    /// <summary>
    /// Taken from the lease, not from the instance, so it stays the same on every
    /// get_weltetec_binding call.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Releases one routing lease without closing the targeted WELTETEC window.</summary>
public sealed class WeltetecRoutingLeaseReleaseResult
{
    public string LeaseId { get; set; } = "";
    /// <summary>
    /// False when ReleaseChatLease reports that nothing was released, which the release tool
    /// reports as a message instead of an error.
    /// </summary>
    public bool Released { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Multi-instance routing facade. Conversations using this facade can hold stable per-window
/// leases and execute any ordinary tool against that exact WELTETEC instance.
/// </summary>
[McpServerToolType]
public static class McpMultiInstanceTools
{
    /// <summary>
    /// Names here can never be routed through run_weltetec_tool, and FindToolMethod skips them too, so
    /// a router call cannot invoke another router tool and recurse.
    /// </summary>
    private static readonly HashSet<string> RouterToolNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bind_weltetec_instance",
        "get_weltetec_binding",
        "release_weltetec_binding",
        "run_weltetec_tool",
    };

    /// <summary>
    /// Fails before any lease is created if the instance is not live, so a stale instance id never
    /// yields a lease. Both the lease's own project and the window's current project are returned,
    /// so the caller can compare what was reserved with what is open.
    /// </summary>
    [McpServerTool(Name = "bind_weltetec_instance", ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = false, UseStructuredContent = true)]
    [Description("Creates a conversation-held routing lease for one EXISTING live WELTETEC window. Use instance_id from list_weltetec_windows. When several WELTETEC project windows are open, bind the intended one once and pass the returned lease_id to run_weltetec_tool for project-specific calls. This does not make other windows inactive and does not stop their work.")]
    public static WeltetecRoutingLeaseResult BindWeltetecInstance(
        [Description("Stable live WELTETEC instance ID from list_weltetec_windows.")] string instance_id)
    {
        BridgeUiInstanceDocument target = BridgeSharedState.GetLiveUiInstance(instance_id)
            ?? throw new InvalidOperationException("The requested WELTETEC instance is not live. Call list_weltetec_windows again.");
        BridgeChatLeaseDocument lease = BridgeSharedState.CreateChatLease(target.InstanceId);
        string projectFile = EffectiveProject(target);
        return new WeltetecRoutingLeaseResult
        {
            LeaseId = lease.LeaseId,
            InstanceId = target.InstanceId,
            ProcessId = target.ProcessId,
            ProjectFile = projectFile,
            ExpectedProjectFile = lease.ProjectFile,
            ProjectName = ProjectName(projectFile),
            CreatedUtc = lease.CreatedUtc,
            Message = "Routing lease created. Keep this lease_id in this conversation and use run_weltetec_tool for project-specific WELTETEC calls. Other WELTETEC windows remain independently routable.",
        };
    }

    /// <summary>
    /// Unlike run_weltetec_tool, a project mismatch is not an error here; it shows up only as
    /// ProjectFile differing from ExpectedProjectFile, while a lease whose window is no longer live
    /// throws.
    /// </summary>
    [McpServerTool(Name = "get_weltetec_binding", ReadOnly = true, Destructive = false,
        Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Resolves an existing WELTETEC routing lease and reports the live window/project it currently targets.")]
    public static WeltetecRoutingLeaseResult GetWeltetecBinding(
        [Description("Routing lease returned by bind_weltetec_instance.")] string lease_id)
    {
        BridgeChatLeaseDocument lease = ResolveLease(lease_id);
        BridgeUiInstanceDocument target = BridgeSharedState.GetLiveUiInstance(lease.InstanceId)
            ?? throw new InvalidOperationException("The WELTETEC window behind this routing lease is no longer live. Bind another live instance.");
        string projectFile = EffectiveProject(target);
        return new WeltetecRoutingLeaseResult
        {
            LeaseId = lease.LeaseId,
            InstanceId = target.InstanceId,
            ProcessId = target.ProcessId,
            ProjectFile = projectFile,
            ExpectedProjectFile = lease.ProjectFile,
            ProjectName = ProjectName(projectFile),
            CreatedUtc = lease.CreatedUtc,
            Message = "Routing lease is live.",
        };
    }

    /// <summary>
    /// Releasing an unknown or already released lease returns Released = false instead of throwing,
    /// which keeps repeated calls harmless.
    /// </summary>
    [McpServerTool(Name = "release_weltetec_binding", ReadOnly = false, Destructive = false,
        Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Releases a conversation-held WELTETEC routing lease. It does not close the WELTETEC window or stop any local/MCP jobs already running there.")]
    public static WeltetecRoutingLeaseReleaseResult ReleaseWeltetecBinding(
        [Description("Routing lease returned by bind_weltetec_instance.")] string lease_id)
    {
        bool released = BridgeSharedState.ReleaseChatLease(lease_id);
        // The id is echoed trimmed, and a null id is echoed as an empty string.
        return new WeltetecRoutingLeaseReleaseResult
        {
            LeaseId = lease_id?.Trim() ?? "",
            Released = released,
            Message = released
                ? "Routing lease released; the WELTETEC window remains open."
                : "That routing lease was already absent or expired.",
        };
    }

    /// <summary>
    /// The checks run in a fixed order before anything is invoked: lease, tool name, router
    /// exclusion, tool lookup, instance liveness, project match, then the create_project rule.
    /// </summary>
    [McpServerTool(Name = "run_weltetec_tool", ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = true)]
    [Description("Runs one normal WELTETEC MCP tool against the window bound by lease_id. This is the multi-project routing entry point: tool_name is an existing WELTETEC tool such as get_status, get_timeline, edit_timeline, start_build_preview or create_project; arguments_json is that tool's normal argument object. Rich image/audio/content results are preserved. Router tools cannot recursively invoke themselves.")]
    public static async Task<CallToolResult> RunWeltetecTool(
        [Description("Routing lease returned by bind_weltetec_instance.")] string lease_id,
        [Description("Existing WELTETEC MCP tool name to run on the bound instance.")] string tool_name,
        [Description("JSON object containing that tool's normal named arguments. Use {} when it takes no arguments.")] string arguments_json = "{}")
    {
        BridgeChatLeaseDocument lease = ResolveLease(lease_id);
        if (string.IsNullOrWhiteSpace(tool_name))
        {
            throw new ArgumentException("tool_name is required.");
        }
        string normalizedTool = tool_name.Trim();
        // Router names are also skipped by FindToolMethod, but checking them here gives a specific
        // message instead of the unknown-tool one.
        if (RouterToolNames.Contains(normalizedTool))
        {
            throw new InvalidOperationException("Routing tools cannot recursively invoke bind/get/release/run routing tools.");
        }
        MethodInfo method = FindToolMethod(normalizedTool)
            ?? throw new InvalidOperationException($"Unknown or non-routable WELTETEC MCP tool '{normalizedTool}'. Use the normal WELTETEC tool list and pass an exact tool name.");
        BridgeUiInstanceDocument target = BridgeSharedState.GetLiveUiInstance(lease.InstanceId)
            ?? throw new InvalidOperationException("The WELTETEC window behind this routing lease is no longer live. Bind another live instance.");
        // Paths are normalized with Path.GetFullPath and compared case-insensitively. If the lease
        // reserved a\x.proj but the window now has a\y.proj, the call throws. If the window has no
        // project, the comparison is against "", so any reserved lease conflicts. A lease with no
        // recorded project skips the check entirely.
        string liveProject = EffectiveProject(target);
        string boundProject = lease.ProjectFile ?? "";
        if (!string.IsNullOrWhiteSpace(boundProject) &&
            !string.Equals(Path.GetFullPath(boundProject), string.IsNullOrWhiteSpace(liveProject) ? "" : Path.GetFullPath(liveProject), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"WELTETEC routing conflict: lease '{lease.LeaseId}' is reserved for '{boundProject}', but instance '{lease.InstanceId}' currently has '{liveProject}'. Another workflow changed this editor's project. Rebind the intended project window instead of continuing against the wrong project.");
        }
        // create_project is only allowed through a lease with no recorded project, so an existing
        // project's lease can never be pointed at a new project.
        bool isCreateProject = string.Equals(normalizedTool, "create_project", StringComparison.OrdinalIgnoreCase);
        if (isCreateProject && !string.IsNullOrWhiteSpace(boundProject))
        {
            throw new InvalidOperationException("This WELTETEC routing lease is already reserved for an existing project and cannot be repurposed by create_project. Create the new project unbound so WELTETEC can allocate a genuinely idle/new editor, or bind an empty unleased editor first.");
        }

        using IDisposable? route = McpBridgeRuntime.UseTargetInstance(lease.InstanceId);
        // The route scope declared above is disposed only when the method ends, so the invocation,
        // the create_project lookup and the result conversion all run with the leased instance
        // selected.
        object? result;
        try
        {
            object?[] arguments = BindArguments(method, arguments_json);
            // Static methods are invoked with a null target, and the argument array is in
            // parameter order as built by BindArguments.
            result = method.Invoke(null, arguments);
            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                // For Task<T> the awaited value is read from its Result property by reflection,
                // because T is only known at run time.
                result = task.GetType().GetProperty("Result")?.GetValue(task);
            }
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the tool's own exception instead of reflection's wrapper, so the caller
            // sees the real error type and message.
            throw ex.InnerException;
        }
        // Reached only after the tool returned normally, because any exception above leaves the
        // method first, so a failed create_project leaves the lease unchanged.
        if (isCreateProject)
        {
            // Record the newly created project against the same conversation-held lease.
            string createdProject = BridgeSharedState.ResolveInstanceProject(lease.InstanceId);
            BridgeSharedState.UpdateChatLeaseProject(lease.LeaseId, createdProject);
        }
        return ToCallToolResult(result);
    }

    /// <summary>
    /// Turns every null from ResolveChatLease into the same error, whatever the cause;
    /// get_weltetec_binding and run_weltetec_tool both depend on this throwing instead of returning
    /// null.
    /// </summary>
    private static BridgeChatLeaseDocument ResolveLease(string? leaseId)
    {
        return BridgeSharedState.ResolveChatLease(leaseId, true)
            ?? throw new InvalidOperationException("That WELTETEC routing lease is absent or its target window closed. Call list_weltetec_windows and bind_weltetec_instance again.");
    }

    /// <summary>
    /// Scans every public static method of every type in the assembly that holds
    /// VideoStudioMcpTools. The tool attribute is matched by type name, not by type. Its Name
    /// argument, or the method name when Name is blank, is compared case-insensitively, and the
    /// first match in reflection order wins. Returns null when nothing matches.
    /// </summary>
    private static MethodInfo? FindToolMethod(string toolName)
    {
        // Only public static methods marked as MCP tools are routable; router meta-tools are excluded.
        foreach (Type type in typeof(VideoStudioMcpTools).Assembly.GetTypes())
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                CustomAttributeData? attribute = method.CustomAttributes.FirstOrDefault(a =>
                    string.Equals(a.AttributeType.Name, "McpServerToolAttribute", StringComparison.Ordinal));
                if (attribute is null)
                {
                    continue;
                }
                // NamedArguments holds structs, so FirstOrDefault yields a default entry when Name
                // was not set; its TypedValue.Value is null, and the method name is used.
                string? registeredName = attribute.NamedArguments
                    .FirstOrDefault(x => string.Equals(x.MemberName, "Name", StringComparison.Ordinal))
                    .TypedValue.Value as string;
                string effectiveName = string.IsNullOrWhiteSpace(registeredName) ? method.Name : registeredName;
                if (!RouterToolNames.Contains(effectiveName) &&
                    string.Equals(effectiveName, toolName, StringComparison.OrdinalIgnoreCase))
                {
                    return method;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Matches JSON property names to parameter names case-insensitively. For a method (string id,
    /// int count = 3), {"ID":"x"} gives ["x", 3]. {} throws because id is missing, and
    /// {"id":"x","foo":1} throws listing foo.
    /// </summary>
    private static object?[] BindArguments(MethodInfo method, string? argumentsJson)
    {
        using JsonDocument argsDocument = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        if (argsDocument.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("arguments_json must be a JSON object whose property names match the target tool parameters.");
        }
        List<JsonProperty> provided = argsDocument.RootElement.EnumerateObject().ToList();
        ParameterInfo[] parameters = method.GetParameters();
        object?[] values = new object?[parameters.Length];
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < parameters.Length; i++)
        {
            ParameterInfo parameter = parameters[i];
            // If the JSON repeats a name, the first occurrence is used. Later duplicates are not
            // reported as unknown, because consumed tracks names rather than positions.
            int match = provided.FindIndex(x => string.Equals(x.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));
            if (match >= 0)
            {
                JsonProperty property = provided[match];
                consumed.Add(property.Name);
                // Each value is deserialized from its raw JSON to the parameter's declared type
                // with FcJson.Options, so a value of the wrong shape fails here as a
                // JsonException.
                values[i] = JsonSerializer.Deserialize(property.Value.GetRawText(), parameter.ParameterType, FcJson.Options);
                continue;
            }
            if (parameter.HasDefaultValue || parameter.IsOptional)
            {
                object? raw = parameter.HasDefaultValue ? parameter.DefaultValue : Type.Missing;
                // An optional parameter without a usable default (DBNull or Type.Missing) gets
                // default(T) for a non-nullable value type, such as 0 for int, and null otherwise.
                if (raw is DBNull || raw == Type.Missing)
                {
                    Type? nullable = Nullable.GetUnderlyingType(parameter.ParameterType);
                    values[i] = parameter.ParameterType.IsValueType && nullable is null
                        ? Activator.CreateInstance(parameter.ParameterType)
                        : null;
                }
                else
                {
                    values[i] = raw;
                }
                continue;
            }
            throw new ArgumentException($"arguments_json is missing required parameter '{parameter.Name}' for WELTETEC tool '{method.Name}'.");
        }
        List<string> unknown = provided.Select(x => x.Name).Where(x => !consumed.Contains(x)).ToList();
        if (unknown.Count > 0)
        {
            throw new ArgumentException("arguments_json contains unknown parameter(s): " + string.Join(", ", unknown));
        }
        return values;
    }

    /// <summary>
    /// Checks run from the richest shape to the plainest: an existing CallToolResult passes
    /// through, null gives an empty result, content blocks become content, and strings become one
    /// text block.
    /// </summary>
    private static CallToolResult ToCallToolResult(object? value)
    {
        // Preserve the normal structured + rich-image/audio content returned by
        // individual WELTETEC tools. Routing is a facade, not a lossy result proxy.
        if (value is CallToolResult result)
        {
            return result;
        }
        if (value is null)
        {
            return new CallToolResult();
        }
        if (value is ContentBlock block)
        {
            return new CallToolResult { Content = [block] };
        }
        if (value is IEnumerable<ContentBlock> blocks)
        {
            return new CallToolResult { Content = blocks.ToList() };
        }
        if (value is string text)
        {
            return new CallToolResult { Content = [new TextContentBlock { Text = text }] };
        }
        // Any other object is serialized twice with the same options, once as JSON text content
        // and once as structured content, so clients can read either.
        string json = JsonSerializer.Serialize(value, value.GetType(), FcJson.Options);
        JsonElement structured = JsonSerializer.SerializeToElement(value, value.GetType(), FcJson.Options);
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = json }],
            StructuredContent = structured,
        };
    }

    /// <summary>
    /// A non-blank RequestedProjectFile wins over the opened ProjectFile. The project-match check
    /// in run_weltetec_tool and the reported ProjectFile both rely on this.
    /// </summary>
    private static string EffectiveProject(BridgeUiInstanceDocument item)
    {
        return string.IsNullOrWhiteSpace(item.RequestedProjectFile)
            ? item.ProjectFile
            : item.RequestedProjectFile;
    }

    private static string ProjectName(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
        {
            return "";
        }
        try
        {
            ProjectDocument document = ProjectDocument.Load(projectPath);
            // Render-ready projects take the name from RenderProject and others from
            // SemanticProject. Any load failure falls back to the file name without extension.
            return document.Kind == ProjectRecipeKind.RenderReady
                ? document.RenderProject!.ProjectName
                : document.SemanticProject.Name;
        }
        catch
        {
            return Path.GetFileNameWithoutExtension(projectPath);
        }
    }
}
