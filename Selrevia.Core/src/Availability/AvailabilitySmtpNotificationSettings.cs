namespace Selrevia.Core.Availability
{
    /// <summary>
    /// Defines SMTP diagnostic settings for an Availability e-mail alert.
    /// </summary>
    /// <param name="Host">The SMTP server host.</param>
    /// <param name="Port">The SMTP server port.</param>
    /// <param name="Security">The transport security mode.</param>
    /// <param name="Username">The authentication username.</param>
    /// <param name="From">The sender e-mail address.</param>
    /// <param name="To">The recipient e-mail address.</param>
    public sealed record AvailabilitySmtpNotificationSettings(
        string Host,
        int Port,
        AvailabilitySmtpSecurity Security,
        string Username,
        string From,
        string To);
}
