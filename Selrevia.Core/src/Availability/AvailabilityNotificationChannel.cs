/*
 * Describes a notification channel: its id, name, provider, enabled flag, and optional Telegram or
 * SMTP settings.
 */
namespace Selrevia.Core.Availability;

public sealed record AvailabilityNotificationChannel(
    string Id,
    string Name,
    AvailabilityNotificationProvider Provider,
    bool Enabled,
    AvailabilityTelegramNotificationSettings? Telegram = null,
    AvailabilitySmtpNotificationSettings? Smtp = null);
