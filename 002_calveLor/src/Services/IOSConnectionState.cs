/*
 * Keeps this client's connection identity for an iOS device session: a random owner token, the
 * adopted session id, a viewer owner, a viewer document counter, a resume generation counter, and
 * at most one outstanding connect or resume request. Callers start a request with Begin,
 * ConfirmTakeover or BeginResume, then settle it with Accept, Reject, AcceptResume or
 * RejectResume, which only act on the exact request object still pending. Each change is written
 * through the save callback as a version 1 JSON snapshot, which the constructor reloads and
 * checks. A failed load or save, or Dispose, marks the state unavailable, and later state calls
 * throw.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text;
namespace calveLor.Services
{
    internal sealed class IOSConnectionState : IDisposable
    {
        /// <summary>
        /// Exclusive upper bound for resumeGeneration, checked both when a snapshot is loaded and
        /// before BeginResume increments it.
        /// </summary>
        private const long MaximumGeneration = 9_000_000_000_000_000;
        private string? sessionId;
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, the exact shape the load check
        /// requires; viewerOwner's 16 bytes give 32.
        /// </summary>
        private string ownerToken = RandomHex(32);
        private string viewerOwner = RandomHex(16);
        private long viewerDocument;
        private long resumeGeneration;
        /// <summary>
        /// At most one of pending and pendingResume is set: Begin refuses while a resume is
        /// pending, BeginResume needs pending to be null, ConfirmTakeover and RejectResume clear
        /// the resume, and a snapshot holding both is rejected.
        /// </summary>
        private IOSConnectionRequest? pending;
        private IOSConnectionResumeRequest? pendingResume;
        private readonly Action<byte[]>? save;
        private readonly Action? release;
        private bool unavailable;

        /// <summary>
        /// Without callbacks nothing is saved or released, so the random identity lives only in
        /// this instance.
        /// </summary>
        internal IOSConnectionState() { }
        internal IOSConnectionState(byte[]? saved, Action<byte[]>? save, Action? release)
        {
            this.save = save;
            this.release = release;
            try
            {
                if (saved is not null)
                {
                    if (saved.Length > 65536)
                    {
                        throw new InvalidOperationException();
                    }
                    var snapshot = JsonSerializer.Deserialize<Snapshot>(saved) ?? throw new InvalidOperationException();
                    if (snapshot.Version != 1 ||
                        !IsLowerHex(snapshot.OwnerToken, 64) || !IsLowerHex(snapshot.ViewerOwner, 32) ||
                        (snapshot.SessionId is not null && !IsSessionId(snapshot.SessionId)) ||
                        snapshot.ViewerDocument is < 0 or > 9_000_000 ||
                        snapshot.ResumeGeneration is < 0 or >= MaximumGeneration ||
                        (snapshot.Pending is not null && snapshot.PendingResume is not null))
                    {
                        throw new InvalidOperationException();
                    }
                    // A stored connect request must carry this owner, a 32 character id as Guid
                    // "N" format yields, and the snapshot's session as its expected session, as
                    // NewRequest builds it.
                    if (snapshot.Pending is { } storedRequest &&
                        (storedRequest.OwnerToken != snapshot.OwnerToken ||
                         !IsLowerHex(storedRequest.RequestId, 32) ||
                         storedRequest.ExpectedSessionId != snapshot.SessionId))
                    {
                        throw new InvalidOperationException();
                    }
                    // A stored resume request must be the one BeginResume made for the stored
                    // generation, which is therefore at least 1, with a valid expected session.
                    if (snapshot.PendingResume is { } storedResume &&
                        (storedResume.OwnerToken != snapshot.OwnerToken ||
                         !IsLowerHex(storedResume.RequestId, 32) ||
                         storedResume.ExpectedSessionId != snapshot.SessionId ||
                         storedResume.ResumeGeneration != snapshot.ResumeGeneration ||
                         storedResume.ResumeGeneration < 1 ||
                         !IsSessionId(storedResume.ExpectedSessionId)))
                    {
                        throw new InvalidOperationException();
                    }
                    ownerToken = snapshot.OwnerToken;
                    sessionId = snapshot.SessionId;
                    viewerOwner = snapshot.ViewerOwner;
                    viewerDocument = snapshot.ViewerDocument;
                    resumeGeneration = snapshot.ResumeGeneration;
                    pending = snapshot.Pending;
                    pendingResume = snapshot.PendingResume;
                }
                else
                {
                    // A new identity is saved at once, so a failing store shows up before any
                    // request uses the tokens.
                    Persist();
                }
            }
            catch
            {
                // Every failure above, parse errors and Persist failures included, ends here: the
                // state is marked unusable, release runs, and the caller gets one fixed exception
                // instead of the original cause.
                unavailable = true;
                release?.Invoke();
                throw new InvalidOperationException("本机连接记录无法读取或保存，请检查客户端存储；原连接和采集保持不变。");
            }
        }

        private sealed record Snapshot(
            int Version,
            string OwnerToken,
            string? SessionId,
            string ViewerOwner,
            long ViewerDocument,
            long ResumeGeneration,
            IOSConnectionRequest? Pending,
            IOSConnectionResumeRequest? PendingResume);

        private static string RandomHex(int bytes) =>
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        private static bool IsLowerHex(string? value, int size) => value?.Length == size && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
        private static bool IsSessionId(string? value) => value is not null && Regex.IsMatch(value, "^ios_session_[A-Za-z0-9_-]{1,80}$");
        private void RequireAvailable()
        {
            if (unavailable)
            {
                throw new InvalidOperationException("本机连接身份已释放或未能保存，请重新打开客户端。");
            }
        }
        private void Persist()
        {
            RequireAvailable();
            if (save is null)
            {
                return;
            }
            try
            {
                save(JsonSerializer.SerializeToUtf8Bytes(new Snapshot(
                    1, ownerToken, sessionId, viewerOwner, viewerDocument, resumeGeneration, pending, pendingResume)));
            }
            catch
            {
                // The caller has already changed fields in memory; marking the state unavailable
                // stops anything from acting on values the store does not hold.
                unavailable = true;
                throw new InvalidOperationException("本机连接记录保存失败，未继续建立连接；采集保持不变。");
            }
        }
        internal bool CanResume
        {
            get
            {
                RequireAvailable();
                // A resume needs an adopted session and no connect request in flight.
                return sessionId is not null && pending is null;
            }
        }
        internal IOSConnectionResumeRequest BeginResume()
        {
            RequireAvailable();
            if (!CanResume)
            {
                throw new InvalidOperationException("No owned session to resume.");
            }
            // Repeated calls return the same object, so the generation advances once per attempt
            // until it is settled.
            if (pendingResume is not null)
            {
                return pendingResume;
            }
            // Checking before incrementing keeps resumeGeneration below MaximumGeneration, the
            // bound enforced on load. Example: generation 4 yields a request with generation 5,
            // saved before it is returned.
            if (resumeGeneration + 1 >= MaximumGeneration)
            {
                throw new InvalidOperationException("Resume generation exhausted.");
            }
            pendingResume = new IOSConnectionResumeRequest(
                ownerToken, sessionId!, Guid.NewGuid().ToString("N"), ++resumeGeneration);
            Persist();
            return pendingResume;
        }
        internal void RejectResume(IOSConnectionResumeRequest request, bool unavailableSession = false)
        {
            RequireAvailable();
            // Answers for a request that is no longer pending are ignored; matching is by object
            // identity, not by value.
            if (!ReferenceEquals(pendingResume, request))
            {
                return;
            }
            pendingResume = null;
            if (unavailableSession)
            {
                // When the session cannot be resumed, an ordinary connect request replaces the
                // resume, still naming the old session as expected.
                pending = NewRequest(false);
            }
            Persist();
        }
        internal void AcceptResume(IOSConnectionResumeRequest request, DeviceSessionResult result)
        {
            RequireAvailable();
            // The response must echo this owner, request id, session and generation; otherwise
            // Unconfirmed is thrown and the resume stays pending, so BeginResume returns the same
            // request again.
            if (!ReferenceEquals(pendingResume, request) ||
                result.IOSConnection is not { } connection ||
                connection.OwnerToken != ownerToken ||
                connection.RequestId != request.RequestId ||
                connection.SessionId != request.ExpectedSessionId ||
                connection.ResumeGeneration != request.ResumeGeneration)
            {
                throw DevicePowerRequestResponse.Unconfirmed();
            }
            pendingResume = null;
            Persist();
        }
        internal (string Owner, long ExpectedGeneration, long NextGeneration) AllocateViewerDocument()
        {
            RequireAvailable();
            if (viewerDocument >= 9_000_000)
            {
                throw new InvalidOperationException("Viewer generation exhausted.");
            }
            // Each document gets a block of one million generations. Example: viewerDocument 0
            // becomes 1, giving expected 1,000,000 and next 2,000,000; the largest, 9,000,000,
            // gives 9,000,000,000,000, well inside long. The counter is saved before the block is
            // returned.
            var generation = ++viewerDocument * 1_000_000;
            Persist();
            return (viewerOwner, generation, generation + 1_000_000);
        }
        /// <summary>
        /// The bridge draws its ranges through this delegate, so each allocation still passes the
        /// unavailable check.
        /// </summary>
        internal IOSViewerBridge CreateViewerBridge(Uri trustedUri) =>
            new(trustedUri, AllocateViewerDocument);
        public IOSConnectionRequest Begin()
        {
            RequireAvailable();
            // An unsettled connect request is returned again with its request id unchanged.
            if (pending is not null)
            {
                return pending;
            }
            if (pendingResume is not null)
            {
                throw new InvalidOperationException("Resume outcome is pending.");
            }
            pending = NewRequest(false);
            Persist();
            return pending;
        }
        public IOSConnectionRequest ConfirmTakeover()
        {
            RequireAvailable();
            // A takeover overrides both kinds of outstanding request and gets a new request id.
            pendingResume = null;
            pending = NewRequest(true);
            Persist();
            return pending;
        }
        private IOSConnectionRequest NewRequest(bool takeover) =>
            new(ownerToken, sessionId, Guid.NewGuid().ToString("N"), takeover);

        public void Reject(IOSConnectionRequest request)
        {
            RequireAvailable();
            // A stale request leaves the current one in place and nothing is saved.
            if (ReferenceEquals(pending, request))
            {
                pending = null;
                Persist();
            }
        }

        public void Accept(IOSConnectionRequest request, DeviceSessionResult result)
        {
            RequireAvailable();
            if (!ReferenceEquals(pending, request))
            {
                throw DevicePowerRequestResponse.Unconfirmed();
            }
            var connection = result.IOSConnection;
            // A result without connection details settles the request but keeps the current
            // session id.
            if (connection is not null)
            {
                if (connection.OwnerToken != request.OwnerToken ||
                    connection.RequestId != request.RequestId ||
                    !IsSessionId(connection.SessionId))
                {
                    throw DevicePowerRequestResponse.Unconfirmed();
                }
                sessionId = connection.SessionId;
            }
            pending = null;
            Persist();
        }

        public void Dispose()
        {
            // Set first so calls after disposal throw in RequireAvailable; the release callback
            // then runs.
            unavailable = true;
            release?.Invoke();
        }
    }
}
