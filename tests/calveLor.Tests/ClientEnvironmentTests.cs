/*
 * Checks that ResolveApiUri throws InvalidOperationException for each path that is empty, lacks
 * the api/ prefix, or holds an empty, dot, escaped-dot or backslash segment, a query, a fragment
 * or a space.
 */
using calveLor.Services;

namespace calveLor.Tests;

/// <summary>Every API call resolves its path here; none may leave the service's api/.</summary>
public sealed class ClientEnvironmentTests
{
    [Theory]
    [InlineData("")]
    [InlineData("user/info")]
    [InlineData("api//user/info")]
    [InlineData("api/./user/info")]
    [InlineData("api/user/../../admin")]
    [InlineData("api/%2e%2e/admin")]
    [InlineData(@"api\..\admin")]
    [InlineData("api/user/info?as=admin")]
    [InlineData("api/user/info#x")]
    [InlineData("api/user/ info")]
    public void APathThatCouldLeaveApiIsRefused(string path)
    {
        Assert.Throws<InvalidOperationException>(() => ClientEnvironment.ResolveApiUri(ClientEnvironment.ApiBaseUrl, path));
    }
}
