// temporary, replaced at merge: issue 5 writes DeviceRemovedException.
namespace FileSyncClient.Services;
public sealed class DeviceRemovedException : Exception { }
