using System.IO.Compression;
using System.Text.Json;
using ShareLibrary;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace HardwareShared.Updates;

/// <summary>
/// Immutable value record; two instances with equal fields compare equal.
/// </summary>
public sealed record AppUpdateOptions(string AppName, int LocalVersionCode, string DirectoryUrl);
