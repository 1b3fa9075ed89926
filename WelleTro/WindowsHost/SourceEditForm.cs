/*
 * A dialog for adding or editing one project source, either an http/https web URL or, when local
 * files are allowed, a video or image file on disk. The constructor fills the inputs from an
 * existing source when editing, lays out labelled rows, and wires events: changing the kind
 * toggles which inputs are enabled, and title, URL or path edits propose an ID while adding. The
 * OK button runs Save, which checks the inputs in order and stops at the first failure, showing
 * the message in the error label. On success it stores a SourceEditResult in Result and closes
 * with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace WelleTro;

/// <summary>
/// Url and LocalFile are both carried whatever the Kind, so readers must pick the one matching
/// Kind; Credit, CreditUrl and Notes are null when left blank.
/// </summary>
public sealed record SourceEditResult(string Id,string Title,SourceInputKind Kind,string Url,string LocalFile,bool CopyIntoProject,string? Credit,string? CreditUrl,int PreferredHeight,int MinHeight,string? Notes=null);

public sealed class SourceEditForm:ProfessionalForm
{
    private readonly TextBox _id=new(){Width=420};
    private readonly TextBox _title=new(){Width=520};
    private readonly ComboBox _kind=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=180};
    private readonly TextBox _url=new(){Width=520};
    private readonly TextBox _local=new(){Width=430};
    private readonly Button _browse=new(){Text="Browse…",AutoSize=true};
    private readonly CheckBox _copy=new(){Text="Copy into this project's Sources folder",AutoSize=true,Checked=true};
    private readonly TextBox _credit=new(){Width=420};
    private readonly TextBox _creditUrl=new(){Width=520};
    private readonly TextBox _notes=new(){Width=520,Multiline=true,Height=70,ScrollBars=ScrollBars.Vertical};
    /// <summary>
    /// Both heights range from 1 to 4320 and default to 1080; they are only enabled for web
    /// sources.
    /// </summary>
    private readonly NumericUpDown _preferred=new(){Minimum=1,Maximum=4320,Value=1080,Width=100};
    private readonly NumericUpDown _minimum=new(){Minimum=1,Maximum=4320,Value=1080,Width=100};
    private readonly Label _error=new(){AutoSize=true,ForeColor=System.Drawing.Color.Firebrick,MaximumSize=new(620,0)};
    public SourceEditResult? Result { get; private set; }

    /// <summary>
    /// When false, the kind list holds only "Web URL", so index 1 never exists; every check for
    /// index 1 is also guarded by this flag.
    /// </summary>
    private readonly bool _allowLocal;
    private readonly bool _editing;
    private readonly string? _originalId;
    /// <summary>
    /// The last ID filled in automatically, kept so an untouched suggestion can be told apart from
    /// an ID the user typed.
    /// </summary>
    private string? _suggestedId;

    public SourceEditForm(SourceInputKind initialKind,IReadOnlyCollection<string> existingIds,FcSource? existing=null,bool allowLocal=true)
    {
        _allowLocal=allowLocal;
        _editing=existing!=null;
        _originalId=existing?.Id;
        Text=existing==null ? "Add Project Source" : "Edit Project Source";
        AppInfo.ApplyAppIcon(this);
        AutoScaleMode=AutoScaleMode.Dpi;
        StartPosition=FormStartPosition.CenterParent;
        FormBorderStyle=FormBorderStyle.FixedDialog;
        MinimumSize=new(740,640);
        Width=800;Height=700;
        _kind.Items.Add("Web URL");
        if(allowLocal)
            _kind.Items.Add("Local media file");
        // Index 0 means web and index 1 means local media; a LocalMedia request falls back to web
        // when local files are not allowed.
        _kind.SelectedIndex=initialKind==SourceInputKind.LocalMedia && allowLocal ? 1 : 0;
        if(existing!=null)
        {
            // An edited source starts with copying unchecked, while a new one starts checked.
            _copy.Checked=false;
            _id.Text=existing.Id;
            _title.Text=existing.Title;
            _credit.Text=existing.Credit??"";
            _creditUrl.Text=existing.CreditUrl??"";
            _notes.Text=existing.Notes??"";
            // Stored heights are clamped first because assigning a value outside Minimum..Maximum
            // to a NumericUpDown throws.
            _preferred.Value=Math.Clamp(existing.PreferredHeight,1,4320);
            _minimum.Value=Math.Clamp(existing.MinHeight,1,4320);
            // A source that has a local file is shown as web, with its Url, when local files are
            // not allowed.
            if(!string.IsNullOrWhiteSpace(existing.LocalFile) && allowLocal)
            {
                _kind.SelectedIndex=1;
                _local.Text=existing.LocalFile;
            }
            else
            {
                _kind.SelectedIndex=0;
                _url.Text=existing.Url;
            }
        }

        var grid=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,ColumnCount=1,Padding=new(14)};
        Controls.Add(grid);
        grid.Controls.Add(new Label{AutoSize=true,MaximumSize=new(720,0),Text=existing==null
            ? "Add a web source for WELTETEC to download later, or attach a video/image already on this PC. Local media can be copied into the project for portability or linked in place."
            : "Edit the selected source. You can rename its Source ID, title, media/URL, credits, quality and notes. If the Source ID changes, WELTETEC updates timeline and source-alternative references automatically."});
        var form=new TableLayoutPanel{AutoSize=true,ColumnCount=2,Dock=DockStyle.Top,Margin=new(0,12,0,0)};
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        grid.Controls.Add(form);
        AddRow(form,0,"Source ID:",_id);
        AddRow(form,1,"Title:",_title);
        AddRow(form,2,"Source type:",_kind);
        AddRow(form,3,"Web URL:",_url);
        var filePanel=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Dock=DockStyle.Fill};
        filePanel.Controls.Add(_local); filePanel.Controls.Add(_browse);
        AddRow(form,4,"Local file:",filePanel);
        AddRow(form,5,"",_copy);
        AddRow(form,6,"Credit:",_credit);
        AddRow(form,7,"Credit URL:",_creditUrl);
        var quality=new FlowLayoutPanel{AutoSize=true,WrapContents=true};
        quality.Controls.Add(new Label{Text="Preferred:",AutoSize=true,Padding=new(0,6,3,0)}); quality.Controls.Add(_preferred);
        quality.Controls.Add(new Label{Text="px   Minimum:",AutoSize=true,Padding=new(10,6,3,0)}); quality.Controls.Add(_minimum);
        quality.Controls.Add(new Label{Text="px",AutoSize=true,Padding=new(0,6,0,0)});
        AddRow(form,8,"Remote quality:",quality);
        AddRow(form,9,"Notes:",_notes);
        // The error label sits in the input column below the last row, so messages appear under
        // the fields.
        form.Controls.Add(_error,1,10);
        grid.Controls.Add(new Label{AutoSize=true,MaximumSize=new(720,0),ForeColor=System.Drawing.SystemColors.GrayText,Margin=new(0,12,0,0),Text="Changing only the title, credits, notes or Source ID keeps the existing downloaded/local media binding. Changing a web URL marks that source for re-download. Changing a local file re-probes the new media."});
        var buttons=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.RightToLeft,Dock=DockStyle.Top,Margin=new(0,14,0,0)};
        var ok=new Button{Text=existing==null ? "Add Source" : "Save Changes",AutoSize=true};
        var cancel=new Button{Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel};
        var help=new Button{Text="Help",AutoSize=true};
        help.Click+=(_,__)=>HelpDocumentService.OpenGeneralHelpSection(this,"manual-sources");
        // existingIds is captured here and only consulted when Save runs.
        ok.Click+=(_,__)=>Save(existingIds);
        buttons.Controls.Add(ok);buttons.Controls.Add(cancel);buttons.Controls.Add(help);grid.Controls.Add(buttons);
        // Enter runs Save through the OK button; Cancel closes through its DialogResult and leaves
        // Result null.
        AcceptButton=ok;CancelButton=cancel;
        _browse.Click+=(_,__)=>BrowseLocal();
        _kind.SelectedIndexChanged+=(_,__)=>UpdateKindUi();
        _title.TextChanged+=(_,__)=>SuggestIdIfNeeded();
        _url.TextChanged+=(_,__)=>SuggestIdIfNeeded();
        _local.TextChanged+=(_,__)=>SuggestIdIfNeeded();
        // Called once here because SelectedIndex was set before the handler was attached, so the
        // enabled state would otherwise not match the starting kind.
        UpdateKindUi();
    }
    private static void AddRow(TableLayoutPanel grid,int row,string label,Control control)
    {
        // Each call adds one auto-sized row style, so callers pass row numbers in order starting
        // at 0.
        grid.RowStyles.Add(new(SizeType.AutoSize));
        grid.Controls.Add(new Label{Text=label,AutoSize=true,Anchor=AnchorStyles.Left,Margin=new(0,8,12,8)},0,row);
        control.Anchor=AnchorStyles.Left | AnchorStyles.Right; grid.Controls.Add(control,1,row);
    }
    private void UpdateKindUi()
    {
        bool local=_allowLocal && _kind.SelectedIndex==1;
        _url.Enabled=!local;
        _browse.Enabled=_local.Enabled=_copy.Enabled=local;
        _preferred.Enabled=_minimum.Enabled=!local;
    }
    private void BrowseLocal()
    {
        using var d=new OpenFileDialog{Title="Choose local video or image source",Filter="Video / image media|*.mp4;*.mkv;*.mov;*.webm;*.avi;*.m4v;*.jpg;*.jpeg;*.png;*.webp;*.bmp|Video files|*.mp4;*.mkv;*.mov;*.webm;*.avi;*.m4v|Image files|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files|*.*"};
        // The dialog opens in the folder of the current path when that file exists; exceptions
        // from malformed path text are swallowed so browsing still opens.
        try{string seed=_local.Text.Trim();string? dir=File.Exists(seed)?Path.GetDirectoryName(Path.GetFullPath(seed)):null;if(!string.IsNullOrWhiteSpace(dir)&&Directory.Exists(dir))d.InitialDirectory=dir;}catch{}
        if(d.ShowDialog(this)!=DialogResult.OK)return;
        _local.Text=d.FileName;
        // Setting the path and, if blank, the title both raise TextChanged, which can refresh the
        // suggested ID.
        if(string.IsNullOrWhiteSpace(_title.Text)) _title.Text=Path.GetFileNameWithoutExtension(d.FileName);
    }
    private void SuggestIdIfNeeded()
    {
        // Suggestions run only when adding and only while the ID box is empty or still holds the
        // last suggestion; once the user enters another ID, later title or path edits no longer
        // overwrite it.
        if(_editing||(!string.IsNullOrWhiteSpace(_id.Text)&&_id.Text!=_suggestedId)) return;
        string seed=_title.Text.Trim();
        if(string.IsNullOrWhiteSpace(seed) && _kind.SelectedIndex==0 && Uri.TryCreate(_url.Text.Trim(),UriKind.Absolute,out Uri? uri)) seed=Path.GetFileNameWithoutExtension(uri.AbsolutePath.TrimEnd('/'));
        if(string.IsNullOrWhiteSpace(seed) && _kind.SelectedIndex==1 && !string.IsNullOrWhiteSpace(_local.Text)) seed=Path.GetFileNameWithoutExtension(_local.Text.Trim());
        if(!string.IsNullOrWhiteSpace(seed)) _id.Text=_suggestedId=SafeId(seed);
    }
    private void Save(IReadOnlyCollection<string> existingIds)
    {
        _error.Text="";
        // When editing, an ID typed exactly as the original is kept verbatim; any other text is
        // normalised, e.g. "My Clip" becomes "my_clip".
        string cleanedId=_id.Text.Trim();string id=_editing && string.Equals(cleanedId,_originalId,StringComparison.Ordinal) ? _originalId! : SafeId(cleanedId);
        string title=_title.Text.Trim();
        // Input with no letters or digits normalises to an empty ID and is rejected here.
        if(string.IsNullOrWhiteSpace(id)){_error.Text="Enter a source ID.";return;}
        // The comparison ignores case, so changing only the letter case of an ID counts as
        // unchanged and skips the duplicate check, where the original would match itself.
        bool changedId=_editing && !string.Equals(_originalId,id,StringComparison.OrdinalIgnoreCase);
        // Duplicates are checked case-insensitively against every existing ID.
        if((!_editing || changedId) && existingIds.Any(x=>string.Equals(x,id,StringComparison.OrdinalIgnoreCase))){_error.Text=$"Source ID '{id}' already exists.";return;}
        if(string.IsNullOrWhiteSpace(title)){_error.Text="Enter a source title.";return;}
        SourceInputKind kind=_allowLocal && _kind.SelectedIndex==1 ? SourceInputKind.LocalMedia:SourceInputKind.WebUrl;
        string url=_url.Text.Trim();
        string local=_local.Text.Trim();
        if(kind==SourceInputKind.WebUrl)
        {
            // Only absolute http or https URLs pass; other schemes are rejected.
            if(!Uri.TryCreate(url,UriKind.Absolute,out Uri? u) || (u.Scheme!=Uri.UriSchemeHttp && u.Scheme!=Uri.UriSchemeHttps)){_error.Text="Enter a valid http/https source URL.";return;}
        }
        else
        {
            if(!File.Exists(local)){_error.Text="Choose an existing local media file.";return;}
            // The extension is lowercased so the lookup below matches; the accepted list is the
            // same as the browse dialog's media filter.
            string ext=Path.GetExtension(local).ToLowerInvariant();
            String[] ok=new HashSet<string>(StringComparer.OrdinalIgnoreCase){".mp4",".mkv",".mov",".webm",".avi",".m4v",".jpg",".jpeg",".png",".webp",".bmp"}.ToArray();
            if(!ok.Contains(ext)){_error.Text="Choose a supported video or image file.";return;}
        }
        string creditUrl=_creditUrl.Text.Trim();
        if(!string.IsNullOrWhiteSpace(creditUrl) && (!Uri.TryCreate(creditUrl,UriKind.Absolute,out Uri? cu) || (cu.Scheme!=Uri.UriSchemeHttp && cu.Scheme!=Uri.UriSchemeHttps))){_error.Text="Credit URL must be a valid http/https URL or blank.";return;}
        // Both the URL and local path are passed whatever the kind; credit text is trimmed, and
        // blank credit, credit URL or notes become null.
        Result=new(id,title,kind,url,local,_copy.Checked,string.IsNullOrWhiteSpace(_credit.Text)?null:_credit.Text.Trim(),string.IsNullOrWhiteSpace(creditUrl)?null:creditUrl,(int)_preferred.Value,(int)_minimum.Value,string.IsNullOrWhiteSpace(_notes.Text)?null:_notes.Text.Trim());
        DialogResult=DialogResult.OK;Close();
    }
    public static string SafeId(string text)
    {
        // Every character that is not a letter or digit becomes an underscore, then runs collapse
        // and ends are trimmed, e.g. " Sunset Clip (HD)! " gives "sunset_clip__hd__", then
        // "sunset_clip_hd_", then "sunset_clip_hd". Non-ASCII letters are kept.
        string s=new string(text.Trim().ToLowerInvariant().Select(ch=>char.IsLetterOrDigit(ch)?ch:'_').ToArray());
        while(s.Contains("__",StringComparison.Ordinal)) s=s.Replace("__","_",StringComparison.Ordinal);
        return s.Trim('_');
    }
}
