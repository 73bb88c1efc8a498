/*
 * Declares a platform invoke binding to one export of Microsoft.WindowsAppRuntime.dll, which takes
 * no arguments and returns an int.
 */
#pragma warning disable 8305, 9195, 162

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the runtime look up only this exact entry point name, without trying
        /// A- or W-suffixed variants.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
#pragma warning restore 8305, 9195, 162
