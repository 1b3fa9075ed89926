/*
 * Declares the state the main window keeps: Windows Forms controls, context menus and their items,
 * a WebView2 control, service objects, cancellation token sources, cached check results,
 * timestamps and boolean flags. Most controls are readonly fields with no initializer, so only a
 * constructor of this class can assign them. The nullable, non-readonly fields can be set and
 * cleared at any time, so code reading them must allow for null. Two Win32 message constants, a
 * public playback event and a property that builds a per-process diagnostic log path sit alongside
 * them.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    private readonly TextBox _projectFile;
    private readonly ProjectHistoryDropDown _projectHistoryDropDown;
    private readonly ListBox _projectHistoryList;
    private readonly ProjectHistorySettings _projectHistory;
    /// <summary>
    /// These three fields are mutable: the flag starts false and the two nullable strings start
    /// null.
    /// </summary>
    private bool _projectHistoryUpdating;
    private string? _projectHistoryOriginalText;
    private string? _lastHistoryRecordedProjectPath;
    private readonly TextBox _log;
    private readonly Label _status;
    private readonly ProgressBar _mainBuildProgress;
    private readonly Label _toolsStatus;
    private readonly ToolTip _toolTips;
    private readonly DataGridView _sources;
    private readonly DataGridView _timeline;
    private readonly ContextMenuStrip _sourcesContextMenu;
    private readonly ToolStripMenuItem _addCreateSourceMenuItem;
    private readonly ToolStripMenuItem _selectedSourceActionsMenuItem;
    private readonly ToolStripMenuItem _projectSourceActionsMenuItem;
    private readonly ToolStripMenuItem _addSourceUrlMenuItem;
    private readonly ToolStripMenuItem _addLocalSourceMenuItem;
    private readonly ToolStripMenuItem _replaceSelectedSourceMenuItem;
    private readonly ToolStripMenuItem _webpageMontageMenuItem;
    private readonly ToolStripMenuItem _webpageMontageSelectedMenuItem;
    private readonly ToolStripMenuItem _captureSourceMenuItem;
    private readonly ToolStripMenuItem _viewSourceInBrowserMenuItem;
    private readonly ToolStripMenuItem _watchSourceMenuItem;
    private readonly ToolStripMenuItem _downloadSelectedSourceMenuItem;
    private readonly ToolStripMenuItem _openSourceLocationMenuItem;
    private readonly ToolStripMenuItem _removeSelectedSourceKeepMenuItem;
    private readonly ToolStripMenuItem _removeSelectedSourceDeleteMenuItem;
    private readonly ToolStripMenuItem _downloadAllSourcesMenuItem;
    private readonly ToolStripMenuItem _checkSourceAvailabilityMenuItem;
    private readonly ToolStripMenuItem _cancelSourceDownloadMenuItem;
    private readonly ToolStripMenuItem _sourcesPreflightMenuItem;
    private readonly ToolStripMenuItem _sourcesBuildPreviewMenuItem;
    private readonly ContextMenuStrip _timelineContextMenu;
    private readonly ToolStripMenuItem _timelinePreviewActionsMenuItem;
    private readonly ToolStripMenuItem _timelineSourceActionsMenuItem;
    private readonly ToolStripMenuItem _timelineEditActionsMenuItem;
    private readonly ToolStripMenuItem _timelineAudioActionsMenuItem;
    private readonly ToolStripMenuItem _timelineProjectActionsMenuItem;
    private readonly ToolStripMenuItem _watchFullTimelineMenuItem;
    private readonly ToolStripMenuItem _watchLiveTimelineMenuItem;
    private readonly ToolStripMenuItem _watchTimelineSourceMenuItem;
    private readonly ToolStripMenuItem _sourceAlternativesMenuItem;
    private readonly ToolStripMenuItem _changeTimelineSourceMenuItem;
    private readonly ToolStripMenuItem _openTimelineSourceLocationMenuItem;
    private readonly ToolStripMenuItem _editTimelineTimingMenuItem;
    private readonly ToolStripMenuItem _editTimelineOverlayMenuItem;
    private readonly ToolStripMenuItem _timelinePortraitFramingMenuItem;
    private readonly ToolStripMenuItem _timelinePortraitCenterMenuItem;
    private readonly ToolStripMenuItem _timelinePortraitLeftMenuItem;
    private readonly ToolStripMenuItem _timelinePortraitRightMenuItem;
    private readonly ToolStripMenuItem _timelinePortraitCustomMenuItem;
    private readonly ToolStripMenuItem _removeTimelineItemsMenuItem;
    private readonly ToolStripMenuItem _timelineSourceAudioMenuItem;
    private readonly ToolStripMenuItem _timelineSourceAudioProjectMenuItem;
    private readonly ToolStripMenuItem _timelineSourceAudioOnMenuItem;
    private readonly ToolStripMenuItem _timelineSourceAudioOffMenuItem;
    private readonly ToolStripMenuItem _timelineMusicModeMenuItem;
    private readonly ToolStripMenuItem _timelineMusicAutoMenuItem;
    private readonly ToolStripMenuItem _timelineMusicNormalMenuItem;
    private readonly ToolStripMenuItem _timelineMusicDuckMenuItem;
    private readonly ToolStripMenuItem _timelineMusicMuteMenuItem;
    private readonly ToolStripMenuItem _timelineAddMusicSectionMenuItem;
    private readonly ToolStripMenuItem _timelineManageMusicSectionsMenuItem;
    private readonly ToolStripMenuItem _timelineProjectAudioMenuItem;
    private readonly ToolStripMenuItem _timelinePreflightMenuItem;
    private readonly ToolStripMenuItem _timelineBuildPreviewMenuItem;
    private readonly Button _addSourceUrl;
    private readonly Button _addLocalSource;
    private readonly Button _replaceSource;
    private readonly Button _webpageMontage;
    private readonly Button _captureSource;
    private readonly Button _projectHistoryButton;
    private readonly ContextMenuStrip _projectHistoryMenu;
    private readonly ToolStripMenuItem _projectHistoryShowMenuItem;
    private readonly ToolStripMenuItem _projectHistoryRemoveSelectedMenuItem;
    private readonly ToolStripMenuItem _projectHistoryRemoveMissingMenuItem;
    private readonly ToolStripMenuItem _projectHistoryClearMenuItem;
    private readonly Button _browse;
    private readonly Button _newProject;
    private readonly Button _saveProjectAs;
    private readonly Button _watchFullTimeline;
    private readonly Button _watchLiveTimeline;
    private readonly Button _projectAudio;
    private readonly Button _editNarration;
    private readonly CheckBox _autoRefreshLiveTimeline;
    private readonly CheckBox _rippleTimeline;
    private readonly Label _timelineSaveHint;
    private readonly Button _setupTools;
    private readonly Button _downloadAuthentication;
    private readonly Button _checkSourceAvailability;
    private readonly Button _download;
    private readonly Button _cancelSourceDownload;
    private readonly Button _preflight;
    private readonly Button _presentationReview;
    private readonly Button _sceneAnalysis;
    private readonly Button _preview;
    private readonly Button _portraitPreview;
    private readonly Button _fullHd;
    private readonly Button _shortsFullHd;
    private readonly Button _createShorts;
    private readonly Button _fourK;
    private readonly Button _fourKAi;
    private readonly Button _aiUpscaleVideos;
    private readonly Button _revision;
    private readonly Button _handoff;
    private readonly Button _associate;
    private readonly Button _installExplorerAi;
    private readonly Button _removeExplorerAi;
    private readonly Button _installExplorerNarrationNormalize;
    private readonly Button _removeExplorerNarrationNormalize;
    /// <summary>
    /// Nullable and not readonly, unlike the buttons around them, so these menu items may be null
    /// and can be assigned after construction; any use needs a null check.
    /// </summary>
    private ToolStripMenuItem? _installExplorerAiMenuItem;
    private ToolStripMenuItem? _removeExplorerAiMenuItem;
    private readonly Button _desktopShortcut;
    private readonly Button _chatIntegration;
    private readonly Button _makeChatActive;
    private readonly Button _chatPane;
    private readonly Button _youtubePublishing;
    private readonly Button _thumbnailComposer;
    private readonly Button _narrationStudio;
    private readonly Button _subtitleJoin;
    private readonly Button _audioMix;
    private ToolStripMenuItem? _chatPaneMenu;
    private readonly Button _losslessJoin;
    private readonly Button _openFolder;
    private readonly Button _cancel;
    /// <summary>
    /// Because the field is readonly, the list object cannot be replaced after construction, though
    /// buttons can still be added to or removed from it.
    /// </summary>
    private readonly List<Button> _workButtons;
    private readonly SplitContainer _mainSplit;
    /// <summary>
    /// Fully qualified because only Microsoft.Web.WebView2.Core is imported, not the WinForms
    /// namespace that holds this control.
    /// </summary>
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _chatView;
    private readonly McpBridgeHost _mcpBridge;
    private readonly TunnelClientService _tunnelClient;
    private readonly ChatGptIntegrationSettings _integrationSettings;
    /// <summary>
    /// A WebView2 control can exist before EnsureCoreWebView2Async has created its CoreWebView2, so
    /// the control reference alone does not show whether that setup has happened.
    /// </summary>
    private bool _chatViewInitialized;
    /// <summary>
    /// Three separate nullable CancellationTokenSource fields, so cancelling one does not signal
    /// operations bound to the other two; each is null until assigned.
    /// </summary>
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _sourceDownloadCts;
    private CancellationTokenSource? _sourceMetadataCts;
    private bool _sourceAvailabilityCheckActive;
    /// <summary>
    /// The cached results sit beside three key fields: a project file, a fingerprint string and a
    /// UTC time. The time is a non-nullable DateTime, so before assignment it holds
    /// default(DateTime), equal to DateTime.MinValue.
    /// </summary>
    private IReadOnlyList<SourceAvailabilityResult>? _sourceAvailabilityCache;
    private string? _sourceAvailabilityCacheProjectFile;
    private string? _sourceAvailabilityCacheFingerprint;
    private DateTime _sourceAvailabilityCacheUtc;
    /// <summary>
    /// Holds one grid row, its id, its previous status text and four previous colors: back, fore,
    /// selection back and selection fore. The row reference is nullable and starts null.
    /// </summary>
    private DataGridViewRow? _sceneAnalysisActiveSourceRow;
    private string? _sceneAnalysisActiveSourceId;
    private string? _sceneAnalysisActivePreviousStatus;
    private bool _sceneAnalysisProgressActive;
    private Color _sceneAnalysisActivePreviousBackColor;
    private Color _sceneAnalysisActivePreviousForeColor;
    private Color _sceneAnalysisActivePreviousSelectionBackColor;
    private Color _sceneAnalysisActivePreviousSelectionForeColor;
    /// <summary>
    /// Not readonly, so the ToolLocator can be replaced after construction, and a reference kept
    /// elsewhere would then point at the old instance.
    /// </summary>
    private ToolLocator _tools;
    /// <summary>
    /// _publishingForm and _thumbnailComposerForm share the YouTubePublishingForm type but are
    /// separate fields, so each may hold its own window or be null independently.
    /// </summary>
    private YouTubePublishingForm? _publishingForm;
    private ChatGptIntegrationForm? _chatGptIntegrationForm;
    private YouTubePublishingForm? _thumbnailComposerForm;
    private HotkeySettings _hotkeySettings;
    /// <summary>
    /// The dictionary field is readonly, so the object stays the same while its string-to-menu-item
    /// entries can still change.
    /// </summary>
    private readonly Dictionary<string, ToolStripMenuItem> _hotkeyActions;
    private TimelineReviewForm? _timelineReviewForm;
    private LiveTimelinePreviewForm? _liveTimelinePreviewForm;
    /// <summary>
    /// The only collection here with a field initializer, so it exists before any constructor body
    /// runs. Unlike the single nullable review and live preview fields above, it can hold several
    /// SourcePreviewForm instances at once.
    /// </summary>
    private readonly List<SourcePreviewForm> _sourcePreviewForms = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so its handlers can touch the controls
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _bridgeStateTimer;
    private bool _bridgeRestarting;
    /// <summary>
    /// This field and the other two *Utc timestamps below start at DateTime.MinValue. Before any
    /// attempt is recorded, subtracting one from the current UTC time gives a span of about two
    /// thousand years, larger than any practical interval.
    /// </summary>
    private DateTime _lastBridgeRestartAttemptUtc = DateTime.MinValue;
    private bool _mcpProtocolProbeInFlight;
    private int _mcpProtocolFailureCount;
    private DateTime _lastMcpProtocolProbeUtc = DateTime.MinValue;
    private bool _tunnelAutoStartInFlight;
    private DateTime _lastTunnelAutoStartAttemptUtc = DateTime.MinValue;
    private long _lastBridgeProjectContentVersion;
    /// <summary>
    /// 274 is 0x0112, the Win32 WM_SYSCOMMAND message, and 61536 is 0xF060, the SC_CLOSE command.
    /// Windows uses the four low-order bits of wParam for this message internally, so wParam may
    /// differ from ScClose in those bits.
    /// </summary>
    private const int WmSysCommand = 274, ScClose = 61536;
    /// <summary>
    /// Two separate close flags, both starting false, so a close the user asked for and a close
    /// started by code are tracked apart.
    /// </summary>
    private bool _explicitUserCloseRequested;
    private bool _allowProgrammaticClose;
    private bool _sourceDownloadActive;
    private bool _sourceDownloadCancelRequested;
    private string? _sourceDownloadProjectFile;
    /// <summary>
    /// Readonly and nullable: only a constructor can assign it, and it stays null unless one does.
    /// </summary>
    private readonly string? _startupFile;
    private bool _incompleteAiJobPromptShown;
    private bool _projectAiBuildActive;
    /// <summary>
    /// Readonly, so the mode is fixed once construction ends and cannot change while the form runs.
    /// </summary>
    private readonly bool _externalToolHostMode;
    private bool _externalToolDiagnosticPathLogged;
    /// <summary>
    /// A field-like event that is null while no handler is subscribed, so raising it needs a null
    /// check such as ?.Invoke. Handlers run synchronously on the thread that raises it.
    /// </summary>
    public event Action<double, string>? ExternalTimelinePlaybackChanged;
    /// <summary>
    /// Expression-bodied, so the path is rebuilt on every read. It joins the settings directory, a
    /// tool-host subfolder and a name that carries the process id: for process 4120 the file is
    /// tool_host_4120.log, so each running process gets its own file. Path.Combine builds only the
    /// string and creates no folder or file.
    /// </summary>
    private string ExternalToolDiagnosticLogPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "tool-host", $"tool_host_{Environment.ProcessId}.log");
}
