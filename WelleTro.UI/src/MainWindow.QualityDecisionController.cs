/*
 * Names four ways of handling required footage that falls below a quality minimum.
 */
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Media;
using System.Text.Json;

namespace WelleTro.UI;

internal enum RequiredFootageQualityFallbackAction
{
    ReplaceSource,
    AiUpscaleRequiredRanges,
    ReviewLater,
    AllowBelowMinimum
}
