/*
 * Describes a downloaded source file by its id, title, local path, duration and pixel size;
 * ToString adds the size only when both dimensions are positive.
 */
namespace WelleTro;

public sealed class DownloadedSourceOption
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public double DurationSeconds { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public override string ToString() => Id + " — " + Title + (Width > 0 && Height > 0 ? $"  ({Width}×{Height})" : "");
}
