/*
 * Resolves HTTPS support endpoints, then posts feedback and assistant questions to them as JSON. A
 * single HTTP client does the posting, and each call gets its own timeout. A website origin read
 * from the environment sets the feedback endpoint, while the assistant endpoint always comes from
 * the official origin. A null endpoint means the matching interface reports itself unconfigured,
 * and calls to it throw. Transport, timeout and JSON failures are wrapped in one exception type. A
 * client identifier is persisted in settings so it stays the same across runs, or held only in
 * memory by the in-memory variant.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrevia.App.Services.Support;

/// <summary>Validated support-service origins provided by application configuration.</summary>
internal sealed record SupportEndpointOptions
{
    /// <summary>The canonical public support origin.</summary>
    internal static readonly Uri OfficialWebsiteUrl = new("https://selrevia.example");

    /// <summary>
    /// Each endpoint may be null, which switches that feature off. Any non-null endpoint must be
    /// absolute HTTPS, or the constructor throws with the offending parameter's name.
    /// </summary>
    public SupportEndpointOptions(Uri? websiteUrl, Uri? feedbackApiUrl, Uri? assistantApiUrl)
    {
        WebsiteUrl = ValidateHttps(websiteUrl, nameof(websiteUrl));
        FeedbackApiUrl = ValidateHttps(feedbackApiUrl, nameof(feedbackApiUrl));
        AssistantApiUrl = ValidateHttps(assistantApiUrl, nameof(assistantApiUrl));
    }

    public Uri? WebsiteUrl { get; }
    public Uri? FeedbackApiUrl { get; }
    public Uri? AssistantApiUrl { get; }

    public static SupportEndpointOptions FromEnvironment()
    {
        Uri websiteUrl = ReadHttpsUri("SELREVIA_WEBSITE_URL") ?? OfficialWebsiteUrl;
        // The assistant endpoint always derives from the official origin, so SELREVIA_WEBSITE_URL
        // redirects only the website and feedback endpoints.
        Uri assistantUrl = CreateWebsiteAssistantUrl(OfficialWebsiteUrl);

        return new SupportEndpointOptions(
            websiteUrl,
            CreateWebsiteFeedbackUrl(websiteUrl),
            assistantUrl);
    }

    /// <summary>Forms the Website feedback endpoint.</summary>
    internal static Uri? CreateWebsiteFeedbackUrl(Uri? websiteUrl) =>
        websiteUrl is null ? null : new Uri(websiteUrl, "/api/feedback");

    /// <summary>Forms the Website Assistant endpoint.</summary>
    internal static Uri? CreateWebsiteAssistantUrl(Uri? websiteUrl) =>
        websiteUrl is null ? null : new Uri(websiteUrl, "/api/assistant");

    /// <summary>
    /// Unlike ValidateHttps, an invalid value is dropped quietly rather than throwing.
    /// </summary>
    private static Uri? ReadHttpsUri(string variableName) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(variableName), UriKind.Absolute, out Uri? uri)
        && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? uri
            : null;

    /// <summary>
    /// A null endpoint passes through unchanged, so an endpoint can be left unconfigured.
    /// </summary>
    private static Uri? ValidateHttps(Uri? uri, string parameterName)
    {
        if (uri is not null && (!uri.IsAbsoluteUri || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Support endpoints must use absolute HTTPS addresses.", parameterName);
        }

        return uri;
    }
}

/// <summary>Posts feedback and assistant requests to the configured support endpoints.</summary>
/// <remarks>The underlying client has no deadline; each request is limited by its own timeout.</remarks>
internal sealed class HttpSupportClient : IFeedbackSubmissionService, IAssistantClient, IDisposable
{
    private static readonly TimeSpan FeedbackTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AssistantTimeout = TimeSpan.FromSeconds(45);

    private readonly SupportEndpointOptions _options;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The client's own timeout is infinite, so only the per-request cancellation source created in
    /// PostAsync can end a request on time.
    /// </summary>
    public HttpSupportClient(SupportEndpointOptions options)
        : this(options, new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
    {
    }

    /// <summary>
    /// This client takes ownership of the supplied HttpClient and disposes it in Dispose.
    /// </summary>
    internal HttpSupportClient(SupportEndpointOptions options, HttpClient httpClient)
    {
        _options = options;
        _httpClient = httpClient;
    }

    bool IFeedbackSubmissionService.IsConfigured => _options.FeedbackApiUrl is not null;
    bool IAssistantClient.IsConfigured => _options.AssistantApiUrl is not null;

    public async Task<FeedbackReceipt> SubmitAsync(
        FeedbackSubmission submission,
        CancellationToken cancellationToken = default)
    {
        Uri endpoint = _options.FeedbackApiUrl
            ?? throw new SupportServiceException("The feedback endpoint is not configured.");

        return await PostAsync<FeedbackSubmission, FeedbackReceipt>(
            endpoint,
            submission,
            FeedbackTimeout,
            "The feedback service returned an empty response.",
            "The feedback request could not be completed.",
            cancellationToken
        );
    }

    public async Task<AssistantAnswer> AskAsync(
        AssistantQuestion question,
        CancellationToken cancellationToken = default)
    {
        Uri endpoint = _options.AssistantApiUrl
            ?? throw new SupportServiceException("The assistant endpoint is not configured.");

        return await PostAsync<AssistantQuestion, AssistantAnswer>(
            endpoint,
            question,
            AssistantTimeout,
            "The assistant service returned an empty response.",
            "The assistant request could not be completed.",
            cancellationToken
        );
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Serializes the request and posts it, then requires a success status and deserializes the
    /// body. The body is read under the same linked token, so the timeout covers the whole
    /// exchange, not just the send.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(
        Uri endpoint,
        TRequest request,
        TimeSpan requestTimeout,
        string emptyResponseMessage,
        string requestFailedMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            using CancellationTokenSource timeout = CreateTimeout(requestTimeout, cancellationToken);
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                endpoint,
                request,
                SerializerOptions,
                timeout.Token);
            // A non-success status throws HttpRequestException, which the filter below wraps as a
            // request failure.
            response.EnsureSuccessStatusCode();

            // A JSON null body gives the empty-response exception, which the filter does not
            // catch. An empty or malformed body throws JsonException, which is reported as a
            // request failure instead.
            return await response.Content.ReadFromJsonAsync<TResponse>(SerializerOptions, timeout.Token)
                ?? throw new SupportServiceException(emptyResponseMessage);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The filter cannot tell whether a TaskCanceledException came from the timeout or from
            // the caller's token, so both are reported as the same request failure.
            throw new SupportServiceException(requestFailedMessage, exception);
        }
    }

    private static CancellationTokenSource CreateTimeout(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Cancellation comes from the caller's token or from the timeout, whichever fires first.
        // For feedback, a 30-second request cancels at 30 seconds unless the caller cancels
        // sooner.
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(timeout);
        return source;
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        JsonSerializerOptions options = new(JsonSerializerDefaults.Web);
        // Web defaults give camelCase, case-insensitive property names. Enums are written as
        // camelCase strings, and integer enum values are still accepted on read.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        return options;
    }

    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();
}

/// <summary>Supplies a client-controlled identifier persisted with user settings.</summary>
internal sealed class SupportClientIdentity : ISupportClientIdentity
{
    /// <summary>
    /// A stored id that does not parse in the 32-hex-digit "N" format, such as a hyphenated one, is
    /// replaced with a new id and saved.
    /// </summary>
    public SupportClientIdentity(Storage.IAppSettingsStore settings)
    {
        if (Guid.TryParseExact(settings.Current.SupportClientId, "N", out Guid persistedId))
        {
            // Parsing accepts either case, so an uppercase stored id comes out lowercase here
            // without being saved again.
            Id = persistedId.ToString("N");
            return;
        }

        Id = Guid.NewGuid().ToString("N");

        settings.Update(current => current with
        {
            SupportClientId = Id
        });
    }

    public string Id { get; }
}

/// <summary>
/// This variant is never persisted, so every call to Create gives a different id.
/// </summary>
internal sealed record InMemorySupportClientIdentity(string Id) : ISupportClientIdentity
{
    public static InMemorySupportClientIdentity Create() => new(Guid.NewGuid().ToString("N"));
}

/// <summary>Supplies the operating system's current client environment description.</summary>
internal sealed class SafeClientContextProvider : ISafeClientContextProvider
{
    /// <summary>
    /// The result combines the caller's version with the OS description, the architecture and the
    /// current UI culture name.
    /// </summary>
    public SafeClientContext Get(string applicationVersion) =>
        new(
            applicationVersion,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            System.Globalization.CultureInfo.CurrentUICulture.Name);
}

/// <summary>Raised when a support transport cannot produce a valid service response.</summary>
public sealed class SupportServiceException : Exception
{
    /// <summary>
    /// Used when no underlying exception exists, as with a missing endpoint or a null response
    /// body.
    /// </summary>
    public SupportServiceException(string message) : base(message)
    {
    }

    public SupportServiceException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>The confirmation returned after feedback has been accepted.</summary>
public sealed record FeedbackReceipt(string Reference);
