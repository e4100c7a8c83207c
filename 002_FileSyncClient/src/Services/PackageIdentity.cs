using System.Runtime.InteropServices;
using FileSyncClient.Services;

namespace FileSyncClient.Services;

/// <summary>
/// Whether the program runs as a packaged program, and its start-up task.
/// </summary>
public static class PackageIdentity
{
    /// <summary>
    /// GetCurrentPackageFullName returns this code when the process has no package identity.
    /// </summary>
    private const int NoPackage = 15700; // APPMODEL_ERROR_NO_PACKAGE

    private static bool? _packaged;

    /// <summary>
    /// Have we been started as a packaged program (MSIX) at all? The start-up
    /// task only works when the program has a package identity. If the check
    /// itself fails, the program counts as not packaged.
    /// </summary>
    public static bool IsPackaged
    {
        get
        {
            // The identity cannot change while the process runs, so it is checked only once.
            if (_packaged is { } known)
                return known;

            try
            {
                // A zero-length buffer is enough because only the return code matters. A packaged
                // process gets a buffer-too-small code, which also counts as packaged.
                int length = 0;
                _packaged = GetCurrentPackageFullName(ref length, null) != NoPackage;
            }
            catch (Exception)
            {
                // The call is not available here – so there is no identity.
                _packaged = false;
            }
            return _packaged.Value;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);

    /// <summary>
    /// This blocks the caller until the work finishes. Task.Run keeps the awaits off the caller's
    /// synchronization context, so waiting on the UI thread does not deadlock.
    /// </summary>
    private static T Run<T>(Func<Task<T>> work) =>
        Task.Run(work).GetAwaiter().GetResult();

    /// <summary>
    /// Is the start-up task enabled (by the user or by policy).
    /// </summary>
    public static bool StartupEnabled(string taskId)
    {
        if (!IsPackaged)
            return false;

        try
        {
            var state = Run(async () => (await Windows.ApplicationModel.StartupTask.GetAsync(taskId)).State);
            return state is Windows.ApplicationModel.StartupTaskState.Enabled
                or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
        }
        catch (Exception ex)
        {
            AppLog.Warn("startup", $"Cannot read start-up task {taskId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Enables or disables the start-up task. Returns false when the program is
    /// not packaged, or when the user or a policy has disabled the task – then
    /// it is not asked again.
    /// </summary>
    public static bool SetStartup(string taskId, bool enabled)
    {
        if (!IsPackaged)
            return false;

        try
        {
            return Run(async () =>
            {
                var task = await Windows.ApplicationModel.StartupTask.GetAsync(taskId);

                // Disabling needs no consent from the user.
                if (!enabled)
                {
                    task.Disable();
                    return true;
                }

                // Disabled by the user or by policy: asking again is not allowed.
                var state = task.State;
                if (state is Windows.ApplicationModel.StartupTaskState.Enabled
                    or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy)
                    return true;

                // Only the user or a policy can change these states, so false is returned without
                // a request.
                if (state is Windows.ApplicationModel.StartupTaskState.DisabledByPolicy
                    or Windows.ApplicationModel.StartupTaskState.DisabledByUser)
                    return false;

                // This may show a prompt to the user, and the state it returns is the final
                // answer.
                state = await task.RequestEnableAsync();
                return state is Windows.ApplicationModel.StartupTaskState.Enabled
                    or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("startup", $"Cannot change start-up task {taskId}: {ex.Message}");
            return false;
        }
    }
}
