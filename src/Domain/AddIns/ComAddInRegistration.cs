namespace TalveVia.Domain.AddIns;

/// <summary>Identifies which hive provided a manifest used by a merged entry.</summary>
public enum ComAddInManifestSource
{
    /// <summary>
    /// None when neither hive supplied a manifest.
    /// </summary>
    None,
    Machine,
    CurrentUser
}

/// <summary>Classifies the locator Excel uses after resolving the registration.</summary>
public enum ComAddInManifestKind
{
    None,
    LocalFile,
    NetworkShare,
    Web,
    Unknown
}
