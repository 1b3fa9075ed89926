/*
 * Carries one montage outcome as six values that are set once at construction.
 */
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Extensions;

namespace WelleTro;

/// <summary>
/// As a record, two results compare equal when all six values match.
/// </summary>
public sealed record WebpageMontageResult(
    string Id,
    string Title,
    string PageUrl,
    string Credit,
    string OutputFile,
    int ImageCount);
