namespace WelleTro;

/// <summary>
/// One line of the MCP activity relay file: a message or a progress report of the bridge, for the
/// desktop window that owns it.
/// </summary>
public sealed class McpActivityEvent
{
    public DateTime TimestampUtc { get; set; }
    public int OwnerProcessId { get; set; }
    public string OwnerInstanceId { get; set; } = "";
    public string Command { get; set; } = "mcp.activity";
    public string Message { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public string? Stage { get; set; }
    public string? Detail { get; set; }
    public double? ProgressFraction { get; set; }
    public double? ElapsedSeconds { get; set; }
    public double? EtaSeconds { get; set; }
    public bool ProgressComplete { get; set; }
}
