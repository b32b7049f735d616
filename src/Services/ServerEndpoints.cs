using System;
using System.Collections.Generic;
using System.Linq;

namespace BRAVINO.Services;

/// <summary>
/// Addresses of the program's own server (licence checks, version.json, installers, voice models).
/// The base addresses come from the setting GARRENO_SERVER (an environment variable; several are
/// separated by ';' and tried in order), and are https://app.example when it is not set.
/// </summary>
public static class ServerEndpoints
{
    public const string SettingName = "GARRENO_SERVER";
    public const string DefaultBaseUrl = "https://app.example";

    private static IEnumerable<string> BaseUrls()
    {
        var setting = Environment.GetEnvironmentVariable(SettingName);
        if (string.IsNullOrWhiteSpace(setting)) setting = DefaultBaseUrl;
        return setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Select(b => b.TrimEnd('/'));
    }

    /// <summary>The full address of <paramref name="path"/> on each server, in order.</summary>
    public static IEnumerable<string> UrlsFor(string path) =>
        BaseUrls().Select(b => b + "/" + path.TrimStart('/')).ToList();

    /// <summary>True when the host is one of the program's servers.</summary>
    public static bool IsTrustedHost(string host) =>
        BaseUrls().Any(b => Uri.TryCreate(b, UriKind.Absolute, out var uri) &&
                            uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
}
