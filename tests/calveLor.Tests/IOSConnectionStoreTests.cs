/*
 * Tests IOSConnectionStore, which opens one record per account and device under a temporary root
 * and returns a lease that reads, writes and releases that record. A test protector stores the
 * entropy in front of each value and refuses a read whose entropy differs. The tests cover three
 * things: a connection accepted through IOSConnectionState can be resumed from a second store, a
 * record that is already open cannot be opened again, and ClearAccount empties only the named
 * account.
 */
using System.Security.Cryptography;
using calveLor.Services;

namespace calveLor.Tests;

/// <summary>The iPhone connection records as MainViewModel opens them and clears them at logout.</summary>
public sealed class IOSConnectionStoreTests : IDisposable
{
    /// <summary>
    /// The account key puts a newline between the base URL and the user, so the second account
    /// below differs from this one only after the newline.
    /// </summary>
    private const string Account = "https://api.service.example/\nUSER-A";
    private readonly string root = Directory.CreateTempSubdirectory("raltevel-ios-store-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Each call makes a new store over the same root, so anything a later store sees was kept
    /// outside the earlier instance.
    /// </summary>
    private IOSConnectionStore NewStore() => new(root, new EntropyBoundProtector());

    [Fact]
    public void ConnectionStateSurvivesANewStore()
    {
        string owner;
        using (var lease = NewStore().Open(Account, "IOS-1"))
        {
            // The state gets the lease's stored bytes, its Write and its Dispose, so what Accept
            // records goes through this lease.
            using var state = new IOSConnectionState(lease.Read(), lease.Write, lease.Dispose);
            var request = state.Begin();
            owner = request.OwnerToken!;
            state.Accept(request, new DeviceSessionResult("https://h/ios-remote/session/ios_session_a/rtc", "IOS-1",
                new IOSConnectionResult(owner, "ios_session_a", request.RequestId)));
        }

        var reopened = NewStore().Open(Account, "IOS-1");
        using var restored = new IOSConnectionState(reopened.Read(), reopened.Write, reopened.Dispose);

        // Resume must bring back the owner token and session id from the first Accept, so they
        // were written and then read back through the protector.
        var resume = restored.BeginResume();
        Assert.Equal(owner, resume.OwnerToken);
        Assert.Equal("ios_session_a", resume.ExpectedSessionId);
    }

    [Fact]
    public void AHeldRecordCannotBeOpenedAgainUntilReleased()
    {
        var store = NewStore();
        var lease = store.Open(Account, "IOS-1");

        // While the first lease is live, a second Open of the same account and device throws
        // IOException instead of waiting. After Dispose, the same store can open the record again.
        Assert.Throws<IOException>(() => store.Open(Account, "IOS-1"));
        lease.Dispose();
        store.Open(Account, "IOS-1").Dispose();
    }

    [Fact]
    public void ClearAccountRemovesOnlyThatAccountsRecords()
    {
        var store = NewStore();
        const string other = "https://api.service.example/\nUSER-B";
        foreach (var (account, device) in new[] { (Account, "IOS-1"), (Account, "IOS-2"), (other, "IOS-1") })
        {
            using var lease = store.Open(account, device);
            lease.Write([1, 2, 3]);
        }

        store.ClearAccount(Account);

        // A cleared record reads as null, not as an empty array, while the other account keeps its
        // three bytes.
        using (var cleared = store.Open(Account, "IOS-1")) Assert.Null(cleared.Read());
        using (var cleared = store.Open(Account, "IOS-2")) Assert.Null(cleared.Read());
        using var kept = store.Open(other, "IOS-1");
        Assert.Equal([1, 2, 3], kept.Read());
    }

    /// <summary>Stands in for Windows data protection, which Linux lacks: the entropy must match.</summary>
    private sealed class EntropyBoundProtector : IIOSConnectionProtector
    {
        /// <summary>
        /// For example, entropy [9] and value [1,2,3] are stored as [9,1,2,3]. Unprotect strips the
        /// prefix and throws CryptographicException if the bytes do not start with the same
        /// entropy.
        /// </summary>
        public byte[] Protect(byte[] value, byte[] entropy) => [.. entropy, .. value];

        public byte[] Unprotect(byte[] value, byte[] entropy) =>
            value.AsSpan().StartsWith(entropy) ? value[entropy.Length..] : throw new CryptographicException();
    }
}
