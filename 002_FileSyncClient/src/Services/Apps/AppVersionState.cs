/*
 * Three version states with fixed values 0 to 2; Active is the default.
 */
namespace FileSyncClient.Services.Apps;

public enum AppVersionState { Active = 0, Deprecated = 1, Blocked = 2 }
