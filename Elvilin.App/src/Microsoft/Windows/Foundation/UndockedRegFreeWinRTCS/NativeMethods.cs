/*
 * Source-generated P/Invoke for the Windows App Runtime export that ensures the runtime is loaded,
 * returning its native int result.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static partial class NativeMethods
{
    [LibraryImport("Microsoft.WindowsAppRuntime.dll", StringMarshalling = StringMarshalling.Utf16, EntryPoint = "WindowsAppRuntime_EnsureIsLoaded")]
    internal static partial int WindowsAppRuntime_EnsureIsLoaded();
}
