namespace WelleTro;

/// <summary>
/// Creates a new project workspace: a folder named after the project under the parent folder, with
/// Sources, Assets/Narration and Output, and an empty render-ready project file in it.
/// </summary>
public static class NewProjectService
{
    public static string Create(string parentFolder, string projectName)
    {
        if (string.IsNullOrWhiteSpace(parentFolder)) throw new ArgumentException("Choose a folder for the new project.");
        if (string.IsNullOrWhiteSpace(projectName)) throw new ArgumentException("Enter a project name.");
        var name = projectName.Trim();
        var fileName = ProjectFileTypes.NormalizeProjectFileName(FcHash.SafeFileName(name));
        var root = Path.Combine(Path.GetFullPath(parentFolder), Path.GetFileNameWithoutExtension(fileName));
        var projectFile = Path.Combine(root, fileName);
        if (File.Exists(projectFile)) throw new InvalidOperationException("A project already exists at " + projectFile + ".");
        var ws = new Workspace(projectFile);
        Directory.CreateDirectory(ws.SourcesDir);
        Directory.CreateDirectory(Path.Combine(ws.AssetsDir, "Narration"));
        Directory.CreateDirectory(ws.OutputDir);
        FcJson.Save(projectFile, new FcProject { ProjectName = name, FormatVersion = WeltetecFormat.ProjectFormatVersion });
        return projectFile;
    }
}
