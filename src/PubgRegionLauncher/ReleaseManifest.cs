namespace PubgRegionLauncher;

/// <summary>
/// An update as the update API describes it. UpdateService.SigningPayload lists the signed fields.
/// </summary>
internal sealed record ReleaseManifest(string Version, string Url, string Sha256, long Size, bool Mandatory, string Notes, string Signature);
