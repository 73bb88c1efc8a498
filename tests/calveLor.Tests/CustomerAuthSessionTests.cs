/*
 * Tests the process-wide bearer store. Clear returns a generation, and Set succeeds only with the
 * latest one, so a sign-in begun before a later Clear is refused. A token is given only for its
 * origin and its exact, case-sensitive account after trimming, and only until it expires.
 * Invalidate drops the token only when it names the current one.
 */
using calveLor.Services;

namespace calveLor.Tests;

/// <summary>The bearer rules the API client rests on; the session is process-wide.</summary>
[Collection(nameof(CustomerAuthSession))]
public sealed class CustomerAuthSessionTests
{
    private const string Base = ClientEnvironment.ApiBaseUrl;

    private static long InAMinute => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000;

    [Fact]
    public void ASignInBegunBeforeALaterClearCannotStoreItsBearer()
    {
        // The second Clear makes the generation from the first one stale.
        var cancelled = CustomerAuthSession.Clear();
        CustomerAuthSession.Clear();

        Assert.Throws<InvalidOperationException>(() => CustomerAuthSession.Set(cancelled, Base, "alice", "t1", InAMinute));
        Assert.Null(CustomerAuthSession.GetToken(Base, "alice"));
    }

    [Fact]
    public async Task TheBearerIsGivenOnlyForItsOriginAndAccountUntilItExpires()
    {
        CustomerAuthSession.Set(CustomerAuthSession.Clear(), "https://api.service.example", "alice", "t1", InAMinute);

        Assert.Equal("t1", CustomerAuthSession.GetToken(Base, " alice "));
        Assert.Null(CustomerAuthSession.GetToken("https://api.other.example/", "alice"));
        Assert.Null(CustomerAuthSession.GetToken(Base, "Alice"));
        var generation = CustomerAuthSession.Clear();
        // An expiry equal to the current time is refused.
        Assert.Throws<InvalidOperationException>(() => CustomerAuthSession.Set(generation, Base, "alice", "t2",
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

        CustomerAuthSession.Set(generation, Base, "alice", "t3", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 200);
        // The token was set to expire after 200 ms, so the 400 ms wait gives it time to lapse.
        await Task.Delay(400);
        Assert.Null(CustomerAuthSession.GetToken(Base, "alice"));
    }

    [Fact]
    public void OnlyTheCurrentBearerIsInvalidated()
    {
        CustomerAuthSession.Set(CustomerAuthSession.Clear(), Base, "alice", "new", InAMinute);

        CustomerAuthSession.Invalidate("old");
        Assert.Equal("new", CustomerAuthSession.GetToken(Base, "alice"));

        CustomerAuthSession.Invalidate("new");
        Assert.Null(CustomerAuthSession.GetToken(Base, "alice"));
    }
}
