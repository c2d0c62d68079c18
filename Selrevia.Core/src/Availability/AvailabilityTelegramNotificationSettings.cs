namespace Selrevia.Core.Availability
{
    /// <summary>
    /// Defines Telegram destination diagnostics for Availability alerts.
    /// </summary>
    /// <param name="ChatId">The Telegram chat identifier.</param>
    /// <param name="MessageThreadId">The optional message thread identifier.</param>
    public sealed record AvailabilityTelegramNotificationSettings(
        string ChatId,
        string? MessageThreadId = null);
}
