/*
 * Drives IOSConnectionState through connect, takeover, resume and viewer-bridge cases with made-up
 * server answers. Begin returns the pending request until an answer that echoes its owner token
 * and request id accepts it. A successful connect enables resume. Each resume must be confirmed
 * for its own generation, and a session that is gone turns the next Begin into a plain connect. A
 * record that cannot be read still releases its hold.
 */
using calveLor.Services;

namespace calveLor.Tests;

/// <summary>The iPhone connect, takeover and resume rules.</summary>
public sealed class IOSConnectionStateTests
{
    /// <summary>
    /// Builds a server reply that echoes the given owner token, session id, request id and optional
    /// resume generation.
    /// </summary>
    private static DeviceSessionResult Answer(string? owner, string? session, string? requestId, long? generation = null) =>
        new("https://h/ios-remote/session/x/rtc", "IOS-1", new IOSConnectionResult(owner, session, requestId, generation));

    private static IOSConnectionState Connected()
    {
        var state = new IOSConnectionState();
        var request = state.Begin();
        state.Accept(request, Answer(request.OwnerToken, "ios_session_a", request.RequestId));
        return state;
    }

    [Fact]
    public void AcceptNeedsTheAnswerToEchoThePendingRequest()
    {
        using var state = new IOSConnectionState();
        var request = state.Begin();

        Assert.Throws<DevicePowerRequestException>(() =>
            state.Accept(request, Answer(request.OwnerToken, "ios_session_a", "0123456789abcdef0123456789abcdef")));
        Assert.False(state.CanResume);
        // A failed Accept keeps the request pending, so Begin hands back the same instance.
        Assert.Same(request, state.Begin());

        state.Accept(request, Answer(request.OwnerToken, "ios_session_a", request.RequestId));
        Assert.True(state.CanResume);
    }

    [Fact]
    public void ALateRejectionLeavesTheNewerTakeoverPending()
    {
        using var state = new IOSConnectionState();
        var first = state.Begin();
        var takeover = state.ConfirmTakeover();

        // Rejecting the older request must not drop the takeover that replaced it.
        state.Reject(first);

        Assert.True(takeover.Takeover);
        Assert.Same(takeover, state.Begin());
    }

    [Fact]
    public void ResumeIsConfirmedOnlyForItsOwnGeneration()
    {
        using var state = Connected();
        var resume = state.BeginResume();

        Assert.Throws<DevicePowerRequestException>(() => state.AcceptResume(resume,
            Answer(resume.OwnerToken, resume.ExpectedSessionId, resume.RequestId, resume.ResumeGeneration + 1)));
        Assert.Same(resume, state.BeginResume());
        // Begin throws while a resume is pending.
        Assert.Throws<InvalidOperationException>(() => state.Begin());

        state.AcceptResume(resume, Answer(resume.OwnerToken, resume.ExpectedSessionId, resume.RequestId, resume.ResumeGeneration));
        // An accepted resume advances the next resume generation by one.
        Assert.Equal(resume.ResumeGeneration + 1, state.BeginResume().ResumeGeneration);
    }

    [Fact]
    public void AGoneSessionTurnsTheResumeIntoAConnectRequest()
    {
        using var state = Connected();
        var resume = state.BeginResume();

        state.RejectResume(resume, unavailableSession: true);

        Assert.False(state.CanResume);
        var request = state.Begin();
        Assert.False(request.Takeover);
        // The new connect is not a takeover, and it still expects the old session id.
        Assert.Equal("ios_session_a", request.ExpectedSessionId);
    }

    [Fact]
    public void TheViewerBridgeAnswersOnlyTheNonceOfTheCurrentDocument()
    {
        using var state = Connected();
        var viewer = new Uri("https://h/ios-remote/session/x/rtc");
        var bridge = state.CreateViewerBridge(viewer);
        const string nonce = "0123456789abcdef0123456789abcdef";
        var request = $$"""{"type":"raltevel:viewer-identity","nonce":"{{nonce}}"}""";

        // A document with no injected nonce gets no answer.
        Assert.Null(bridge.TryReply(request, viewer.AbsoluteUri, 1, viewer, viewer, true, null));
        // A nonce other than the one in the current document also gets no answer; the nonce is
        // passed as a JSON string literal.
        Assert.Null(bridge.TryReply(request, viewer.AbsoluteUri, 1, viewer, viewer, true, "\"ffffffffffffffffffffffffffffffff\""));

        var reply = bridge.TryReply(request, viewer.AbsoluteUri, 1, viewer, viewer, true, $"\"{nonce}\"");
        // Only the matching nonce gets a reply, and that reply carries the expected generation.
        Assert.Contains("\"expectedGeneration\":1000000", reply);
    }

    [Fact]
    public void AnUnreadableRecordReleasesItsHold()
    {
        var released = false;

        // The empty JSON record is rejected, yet the release callback still runs.
        Assert.Throws<InvalidOperationException>(() => new IOSConnectionState("{}"u8.ToArray(), _ => { }, () => released = true));
        Assert.True(released);
    }
}
