namespace Selrevia.Core.Availability;

/// <summary>
/// The step an availability hub operation carries out on its server.
/// </summary>
public enum AvailabilityHubAction
{
    /// <summary>Sets the hub up, or brings an existing one to the given targets and channels.</summary>
    Install,

    /// <summary>Sends a test message through the channel named by TestNotificationId.</summary>
    TestNotification
}

/// <summary>
/// The service that delivers an availability notification.
/// </summary>
public enum AvailabilityNotificationProvider
{
    Telegram,
    Smtp
}

/// <summary>
/// Transport security of an SMTP notification channel.
/// </summary>
public enum AvailabilitySmtpSecurity
{
    None,
    StartTls,
    Tls
}
