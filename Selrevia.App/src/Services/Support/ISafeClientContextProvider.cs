namespace Selrevia.App.Services.Support;

/// <summary>
/// Gets client context that is safe to share.
/// </summary>
public interface ISafeClientContextProvider
{
    /// <summary>Creates the client context.</summary>
    SafeClientContext Get(string applicationVersion);
}
