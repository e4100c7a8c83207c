/*
 * Numbered from zero in declaration order, so the default value is WiFi, not None.
 */
namespace FileSyncClient.Services;

public enum NetworkKind
{
    WiFi,
    Wired,
    None,
}
