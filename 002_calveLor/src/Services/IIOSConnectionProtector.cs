using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;

namespace calveLor.Services;

internal interface IIOSConnectionProtector
{
    /// <summary>
    /// Unprotect must receive the same entropy that was given to Protect to recover the value.
    /// </summary>
    byte[] Protect(byte[] value, byte[] entropy);
    byte[] Unprotect(byte[] value, byte[] entropy);
}
