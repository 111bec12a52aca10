/*
 * Stores the application's base directory in a process environment variable, then asks native code
 * to ensure the Windows App Runtime is loaded.
 */
using System;

using Microsoft.UI.Xaml;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
            
        }
    }
}
