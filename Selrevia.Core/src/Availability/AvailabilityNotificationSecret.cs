/*
 * Holds a channel's optional Telegram bot token and SMTP password, both null by default.
 */
namespace Selrevia.Core.Availability;

public sealed record AvailabilityNotificationSecret(
    string ChannelId,
    string? TelegramBotToken = null,
    string? SmtpPassword = null);
