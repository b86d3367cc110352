/*
 * Groups an app name, an integer local version code and a directory URL into one immutable record
 * with value equality.
 */
namespace HardwareShared.Updates;

public sealed record AppUpdateOptions(string AppName, int LocalVersionCode, string DirectoryUrl);
