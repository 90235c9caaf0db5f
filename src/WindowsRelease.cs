/*
 * A release from the update endpoint, compared by VersionCode.
 */
namespace FenvaRa.Native;

internal record WindowsRelease(int VersionCode, string VersionName, string Notes, string Url);
