namespace WelleTro;

public static partial class VideoStudioMcpTools
{
}
