/*
 * Holds one process-wide bearer token bound to an API origin, an account and an expiry, all
 * guarded by a single lock. A generation counter rejects a login that was started before a later
 * Clear: the caller keeps the value that Clear returns and passes it to Set. GetToken hands the
 * token back only while the origin, account and expiry all still match.
 */
namespace calveLor.Services;

public static class CustomerAuthSession
{
    private static readonly object Gate = new();
    private static string? origin;
    private static string? account;
    private static string? token;
    private static long expiresAt;
    private static long generation;

    public static long Clear()
    {
        lock (Gate)
        {
            token = null;
            account = null;
            origin = null;
            expiresAt = 0;
            return ++generation;
        }
    }

    public static void Set(long expectedGeneration, string baseUrl, string authenticatedAccount, string bearer, long expiry)
    {
        lock (Gate)
        {
            if (expectedGeneration != generation)
                throw new InvalidOperationException("登录已取消，请重新登录。");
            if (string.IsNullOrWhiteSpace(authenticatedAccount) || string.IsNullOrWhiteSpace(bearer)
                || expiry <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                throw new InvalidOperationException("服务器未返回有效登录凭据，请联系管理员。");
            origin = ClientEnvironment.RequireApiBase(baseUrl);
            account = authenticatedAccount;
            token = bearer;
            expiresAt = expiry;
        }
    }

    public static string? GetToken(string baseUrl, string requestedAccount)
    {
        lock (Gate)
        {
            // The base URL gets exactly one trailing slash before an ordinal match against the
            // stored origin, and the account is trimmed but compared case-sensitively.
            if (!string.Equals(origin, baseUrl.TrimEnd('/') + "/", StringComparison.Ordinal)
                || !string.Equals(account, requestedAccount.Trim(), StringComparison.Ordinal)
                || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                return null;
            return token;
        }
    }

    public static void Invalidate(string bearer)
    {
        lock (Gate)
        {
            // Only a matching token is dropped, so a newer login that has already replaced it
            // survives. Clear takes the same lock again, which Monitor allows on the same thread.
            if (string.Equals(token, bearer, StringComparison.Ordinal))
                Clear();
        }
    }
}
