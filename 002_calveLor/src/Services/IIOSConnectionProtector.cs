using System.Security.Cryptography;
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

/// <summary>
/// Windows data protection for the current user; only this Windows account can read the records.
/// </summary>
internal sealed class CurrentUserIOSConnectionProtector : IIOSConnectionProtector
{
    public byte[] Protect(byte[] value, byte[] entropy) =>
        ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] value, byte[] entropy) =>
        ProtectedData.Unprotect(value, entropy, DataProtectionScope.CurrentUser);
}
