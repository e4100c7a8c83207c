/*
 * Binds the WindowsAppRuntime_EnsureIsLoaded export of Microsoft.WindowsAppRuntime.dll by its
 * exact name, with Unicode marshalling, and returns its raw int result.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        [DllImport(
            @"Microsoft.WindowsAppRuntime.dll",
            CharSet = CharSet.Unicode,
            ExactSpelling = true,
            EntryPoint = "WindowsAppRuntime_EnsureIsLoaded")]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
