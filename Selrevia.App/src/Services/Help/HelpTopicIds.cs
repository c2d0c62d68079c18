namespace Selrevia.App.Services.Help;

/// <summary>
/// Stable names for the localized help assets referenced by context-sensitive help buttons.
/// </summary>
public static class HelpTopicIds
{
    /// <summary>Explains what the application can and cannot do.</summary>
    public const string Purpose = "purpose";

    /// <summary>Introduces the guided first-run workflow.</summary>
    public const string GettingStarted = "getting-started";

    /// <summary>Downloads and verifies the desktop application.</summary>
    public const string DesktopInstallation = "desktop-installation";

    /// <summary>Introduces virtual private servers.</summary>
    public const string VpsBasics = "vps-basics";

    /// <summary>Explains target server requirements.</summary>
    public const string VpsRequirements = "vps-requirements";

    /// <summary>Explains how the target server is prepared.</summary>
    public const string PrepareVps = "prepare-vps";

    /// <summary>Explains stable server addressing.</summary>
    public const string DomainSetup = "domain-setup";

    /// <summary>Explains HTTPS certificates and firewall exposure.</summary>
    public const string HttpsCertificate = "https-certificate";

    /// <summary>Explains reusable connection profiles.</summary>
    public const string ConnectionProfiles = "connection-profiles";

    /// <summary>Explains how recent servers simplify later work.</summary>
    public const string ServerProfiles = "server-profiles";

    /// <summary>Explains protected profile archive export and import.</summary>
    public const string ProfileArchive = "profile-archive";

    /// <summary>Introduces first-time installation.</summary>
    public const string Installation = "installation";

    /// <summary>Explains n8n, Caddy, Fail2ban, backup and update concepts.</summary>
    public const string InstallationComponents = "installation-components";

    /// <summary>Explains the optional PostgreSQL component.</summary>
    public const string PostgreSql = "postgresql";

    /// <summary>Explains the always-installed n8n workflow engine.</summary>
    public const string N8n = "n8n";

    /// <summary>Explains the always-installed HTTPS reverse proxy.</summary>
    public const string Caddy = "caddy";

    /// <summary>Explains the always-installed intrusion prevention component.</summary>
    public const string Fail2ban = "fail2ban";

    /// <summary>Explains the optional Valkey component.</summary>
    public const string Valkey = "valkey";

    /// <summary>Explains the optional Playwright component.</summary>
    public const string Playwright = "playwright";

    /// <summary>Explains the optional local monitoring component.</summary>
    public const string Monitoring = "monitoring";

    /// <summary>Explains the optional Qdrant component.</summary>
    public const string Qdrant = "qdrant";

    /// <summary>Explains the optional Docling component.</summary>
    public const string Docling = "docling";

    /// <summary>Explains the optional Gotenberg component.</summary>
    public const string Gotenberg = "gotenberg";

    /// <summary>Explains the shared Playwright browser context: lifecycle and data paths.</summary>
    public const string PlaywrightSharedBrowserContext = "playwright-shared-browser-context";

    /// <summary>Explains the first n8n start and claiming workflow.</summary>
    public const string FirstN8nStart = "first-n8n-start";

    /// <summary>Explains connecting to an existing n8n installation.</summary>
    public const string ConnectExisting = "connect-existing";

    /// <summary>Introduces the management screen.</summary>
    public const string Management = "management";

    /// <summary>Explains health and update status.</summary>
    public const string InstanceHealth = "instance-health";

    /// <summary>Explains optional n8n components.</summary>
    public const string Components = "components";

    /// <summary>Explains Availability SMTP notifications.</summary>
    public const string AvailabilitySmtp = "availability-smtp";

    /// <summary>Explains Telegram notifications.</summary>
    public const string AvailabilityTelegram = "availability-telegram";

    /// <summary>Explains Resource Calculator.</summary>
    public const string ResourceCalculator = "resource-calculator";

    /// <summary>Explains backup fundamentals.</summary>
    public const string BackupBasics = "backup-basics";

    /// <summary>Explains the master backup password.</summary>
    public const string BackupPassword = "backup-password";

    /// <summary>Introduces backup storage profiles.</summary>
    public const string BackupStorage = "backup-storage";

    /// <summary>Explains S3 storage profile concepts.</summary>
    public const string S3Storage = "s3-storage";

    /// <summary>Introduces the Synology NAS profile.</summary>
    public const string SynologyStorage = "synology-storage";

    /// <summary>Explains Synology destination and selected user preparation.</summary>
    public const string SynologyPreparation = "synology-preparation";

    /// <summary>Explains Tailscale guest membership for Synology SFTP.</summary>
    public const string SynologyTailscale = "synology-tailscale";

    /// <summary>Explains selecting an existing Synology account.</summary>
    public const string SynologySftpAccess = "synology-sftp-access";

    /// <summary>Introduces the generic SFTP storage profile.</summary>
    public const string OtherSftpStorage = "other-sftp-storage";

    /// <summary>Explains generic SFTP path and account preparation.</summary>
    public const string OtherSftpPreparation = "other-sftp-preparation";

    /// <summary>Explains generic SFTP reachability and host-key pinning.</summary>
    public const string OtherSftpNetwork = "other-sftp-network";

    /// <summary>Explains generic SFTP authentication material.</summary>
    public const string OtherSftpAccess = "other-sftp-access";

    /// <summary>Introduces backup setup.</summary>
    public const string BackupSetup = "backup-setup";

    /// <summary>Explains backup cadence and retention.</summary>
    public const string BackupSchedule = "backup-schedule";

    /// <summary>Explains running a backup.</summary>
    public const string Backup = "backup";

    /// <summary>Explains managing stored backups.</summary>
    public const string BackupManagement = "backup-management";

    /// <summary>Explains restore preconditions.</summary>
    public const string RestorePlanning = "restore-planning";

    /// <summary>Explains restoring services and the primary domain.</summary>
    public const string RestoreDomain = "restore-domain";

    /// <summary>Explains restore execution.</summary>
    public const string Restore = "restore";

    /// <summary>Explains post-restore verification.</summary>
    public const string WorkflowAfterRestore = "workflow-after-restore";

    /// <summary>Explains updates and rollback.</summary>
    public const string Updates = "updates";

    /// <summary>Explains protected data and local security.</summary>
    public const string DataAndSecurity = "data-and-security";

    /// <summary>Explains encrypted server identity backup.</summary>
    public const string ServerIdentity = "server-identity";

    /// <summary>Helps resolve common problems.</summary>
    public const string Troubleshooting = "troubleshooting";

    /// <summary>Explains backup operation locking and recovery.</summary>
    public const string OperationInterruption = "operation-interruption";
    /// <summary>Explains diagnostic log retention, content and retraction.</summary>
    public const string DiagnosticLog = "diagnostic-log";

    /// <summary>Explains direct feedback and local retention during its public beta.</summary>
    public const string Feedback = "feedback";

    /// <summary>Explains the legal notice.</summary>
    public const string LegalInformation = "legal-information";

    /// <summary>Explains temporary assistant context handling.</summary>
    public const string AssistantContextRetention = "assistant-context-retention";

    /// <summary>Explains deletion, export and future personal-data requests.</summary>
    public const string PersonalDataRequests = "personal-data-requests";
}
