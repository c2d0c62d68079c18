using Selrevia.Core.Deployment;

namespace Selrevia.App.Services.Dialogs;

/// <summary>The existing apex domain and persisted non-sensitive Caddy settings to edit.</summary>
/// <param name="Caddy">The current Caddy TLS email and DNS provider configuration.</param>
/// <param name="PrimaryDomain">The selected installation's existing apex domain.</param>
public sealed record CaddySettingsPrompt(CaddyConfiguration Caddy, string PrimaryDomain);

/// <summary>The replacement non-sensitive Caddy settings.</summary>
/// <param name="Caddy">The validated TLS email and DNS provider configuration.</param>
public sealed record CaddySettingsResult(CaddyConfiguration Caddy);
