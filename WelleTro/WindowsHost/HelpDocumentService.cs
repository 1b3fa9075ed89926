using System.Diagnostics;
using System.Reflection;

namespace WelleTro;

/// <summary>
/// Extracts the composed Video Studio and ChatGPT Integration HTML help documents
/// to local storage and opens the local document for deep-linkable viewing.
/// </summary>
public static class HelpDocumentService
{
    private const string GeneralHelpResource = "WELTETEC.Help.Video_Studio_Help.html";
    private const string ChatGptIntegrationResource = "WELTETEC.Help.ChatGPT_Integration_Help.html";
    /// <summary>
    /// Extracts and opens the general Video Studio HTML help document.
    /// The Chat GPT Integration document is extracted to the same local folder so
    /// links between the two documents resolve locally.
    /// </summary>
    public static void OpenGeneralHelp(IWin32Window? owner = null)
    {
        // Any failure, including the shell having no handler for .html, is shown to the user
        // rather than propagated.
        try
        {
            var folder = PrepareHelpFolder();
            var file = Extract(GeneralHelpResource, Path.Combine(folder, "Video_Studio_Help.html"));
            // The companion document is extracted next to this one because the two link to each
            // other by relative file name; without it the cross link would point at a missing
            // file.
            Extract(
                ChatGptIntegrationResource,
                Path.Combine(folder, "ChatGPT_Integration_Help.html"));
            Open(file);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                owner,
                "Could not open the Video Studio help document.\n\n" + exception.Message,
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
    public static void OpenGeneralHelpSection(IWin32Window? owner, string sectionId)
    {
        try
        {
            var folder = PrepareHelpFolder();
            var file = Extract(GeneralHelpResource, Path.Combine(folder, "Video_Studio_Help.html"));
            Extract(
                ChatGptIntegrationResource,
                Path.Combine(folder, "ChatGPT_Integration_Help.html"));
            // The section id is percent-escaped so spaces or '#' in it cannot break the fragment;
            // a null id yields a bare '#', which opens the document at its top.
            var url = new Uri(Path.GetFullPath(file)).AbsoluteUri + "#" + Uri.EscapeDataString(sectionId ?? "");
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                owner,
                "Could not open the Video Studio help document.\n\n" + exception.Message,
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Extracts and opens the standalone Chat GPT Integration HTML help document.
    /// Both composed documents are present, with the cross-document link intact.
    /// </summary>
    public static void OpenChatGptIntegrationHelp(IWin32Window? owner = null)
    {
        try
        {
            var folder = PrepareHelpFolder();
            var file = Extract(
                ChatGptIntegrationResource,
                Path.Combine(folder, "ChatGPT_Integration_Help.html"));
            Extract(
                GeneralHelpResource,
                Path.Combine(folder, "Video_Studio_Help.html"));
            Open(file);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                owner,
                "Could not open the ChatGPT Integration help document.\n\n" + exception.Message,
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
    private static string PrepareHelpFolder()
    {
        // The folder name carries a version segment so help extracted for one release is kept
        // apart from another release's files.
        var folder = Path.Combine(
            Path.GetTempPath(),
            "WelleTro",
            "Help",
            "1.0.14");
        // CreateDirectory does nothing when the folder already exists, so every open can call it.
        Directory.CreateDirectory(folder);
        return folder;
    }
    private static string Extract(string resourceName, string destination)
    {
        // A missing resource is turned into an exception so the caller's message box reports it
        // instead of a null stream failing later.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                "Embedded help resource is missing: " + resourceName);
        // FileMode.Create overwrites any earlier copy, so each open rewrites the help from the
        // embedded resource; FileShare.Read lets an open browser keep reading the old file.
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read);
        stream.CopyTo(output);
        return destination;
    }
    private static void Open(string file)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = file,
            UseShellExecute = true
        });
    }
}
