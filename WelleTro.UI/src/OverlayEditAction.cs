/*
 * Lists the three outcomes of an overlay edit: cancel, remove or save.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelleTro.UI;

internal enum OverlayEditAction
{
    Cancel,
    Remove,
    Save
}
