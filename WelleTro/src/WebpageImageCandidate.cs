/*
 * Immutable records for webpage images: a found image with its size, alt text and bitmap
 * thumbnail, and a thumbnail URL with referer and focus point.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace WelleTro;

public sealed record WebpageImageCandidate(
    string Url,
    int Width,
    int Height,
    string AltText,
    Bitmap Thumbnail);

public sealed record WebThumbnailAsset(
    string Url,
    string Referer,
    double FocusX = 0.5,
    double FocusY = 0.5);
