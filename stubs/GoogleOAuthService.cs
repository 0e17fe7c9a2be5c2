// Stand-in for Google sign-in, a sign-in service that is not rebuilt here. It is compiled into
// the program so that ProfilePanel's Google button runs, and it fails at once.
namespace GaldaRen.WPF.Services;

public sealed record GoogleOAuthResult(string IdToken);

public static class GoogleOAuthService
{
    public static Task<GoogleOAuthResult> LoginAsync(CancellationToken cancellationToken, int timeoutSeconds) =>
        Task.FromException<GoogleOAuthResult>(
            new NotSupportedException("Google sign-in is not available in this build."));
}
