/*
 * Turns a pair of registry Manifest values, one machine-wide and one per-user, into a
 * ComAddInManifestRegistration that records where the manifest lives and how it is deployed.
 * Inspect takes the user value over the machine value and strips an optional "|vstolocal" suffix.
 * It then expands environment variables and classifies the location as web, network share, local
 * file or unknown. Only the local-file branch touches the disk. All branches end in the same
 * constructor call through Create.
 */
namespace TalveVia.Infrastructure.Registry;

using System;
using System.IO;
using TalveVia.Domain.AddIns;

/// <summary>解析 VSTO Manifest 注册表值，但不读取清单内容或连接网络。</summary>
public sealed class WindowsComAddInManifestInspector
{
    /// <summary>
    /// Matched case-insensitively at the very end of the chosen value, after surrounding whitespace
    /// has been trimmed.
    /// </summary>
    const string LocalInstallSuffix = "|vstolocal";

    /// <summary>
    /// 将注册表中的 Manifest 值转换为只包含观察事实的领域对象；平台 API 差异留在基础设施层。
    /// </summary>
    public ComAddInManifestRegistration Inspect(string machineValue, string userValue)
    {
        string machine = NormalizeRegistryValue(machineValue);
        string user = NormalizeRegistryValue(userValue);
        // A non-blank user value wins, but both normalized values are still passed into the
        // result. Example: machine "C:\a.vsto", user "" gives active "C:\a.vsto".
        string active = string.IsNullOrWhiteSpace(user) ? machine : user;
        if (string.IsNullOrWhiteSpace(active))
            return ComAddInManifestRegistration.Empty();

        bool usesLocalInstall = active.EndsWith(LocalInstallSuffix, StringComparison.OrdinalIgnoreCase);
        // Example: "C:\x\a.vsto|vstolocal" becomes "C:\x\a.vsto" with usesLocalInstall true. The
        // remainder is trimmed again because whitespace may sit before the suffix.
        string rawLocation = usesLocalInstall
            ? active.Substring(0, active.Length - LocalInstallSuffix.Length).Trim()
            : active.Trim();
        string expandedLocation = Environment.ExpandEnvironmentVariables(rawLocation);

        // URI parsing is tried first so http(s) and file: forms are classified by scheme. For file
        // URIs, LocalPath turns the URI back into an operating-system path.
        if (Uri.TryCreate(expandedLocation, UriKind.Absolute, out Uri uri))
        {
            if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return Create(machine, user, uri.AbsoluteUri, ComAddInManifestKind.Web, usesLocalInstall,
                    null, "VSTO Web 部署清单已注册；为避免网络访问，未主动验证远程地址。");
            }
            if (uri.IsFile)
            {
                // UNC file URIs are treated as network shares, so their existence is not checked.
                if (uri.IsUnc)
                    return CreateNetwork(machine, user, uri.LocalPath, usesLocalInstall);
                return CreateLocal(machine, user, uri.LocalPath, usesLocalInstall);
            }
        }

        // Fallback for strings that did not parse as absolute URIs: a leading double backslash
        // means a share, and any other rooted path is local.
        if (expandedLocation.StartsWith(@"\\", StringComparison.Ordinal))
            return CreateNetwork(machine, user, expandedLocation, usesLocalInstall);
        if (Path.IsPathRooted(expandedLocation))
            return CreateLocal(machine, user, expandedLocation, usesLocalInstall);

        // Relative or unrecognised locations are still reported, with the existence check left
        // null.
        return Create(machine, user, expandedLocation, ComAddInManifestKind.Unknown, usesLocalInstall,
            null, "发现 Manifest 注册值，但无法识别清单位置格式。");
    }

    static ComAddInManifestRegistration CreateLocal(string machine, string user, string location, bool usesLocalInstall)
    {
        // This is the only place that checks the disk. In every other result, localFileExists
        // stays null, meaning the location was not checked rather than missing.
        bool exists = File.Exists(location);
        return Create(machine, user, location, ComAddInManifestKind.LocalFile,
            usesLocalInstall, exists, exists ? "VSTO 本地部署清单存在。" : "VSTO 本地部署清单文件不存在。");
    }

    static ComAddInManifestRegistration CreateNetwork(string machine, string user, string location, bool usesLocalInstall)
        => Create(machine, user, location, ComAddInManifestKind.NetworkShare, usesLocalInstall,
            null, "VSTO 网络部署清单已注册；为避免网络访问，未主动验证共享位置。");

    static ComAddInManifestRegistration Create(string machine, string user, string location,
        ComAddInManifestKind kind, bool usesLocalInstall, bool? localFileExists, string diagnostic)
        => new ComAddInManifestRegistration(machine, user, location, kind, usesLocalInstall, localFileExists, diagnostic);

    /// <summary>
    /// Null or whitespace becomes the empty string, so stored values are never null.
    /// </summary>
    static string NormalizeRegistryValue(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
