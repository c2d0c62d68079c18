/*
 * Turns operation progress into user-facing text. GetMessage maps a phase id to a localization
 * key. GetImagePullMessage reads a JSON progress payload and builds a formatted per-image line.
 * That method validates the payload, picks a message key from the status, resolves a component
 * display name and then formats; if any step fails it returns null. ReadString supplies the
 * payload's string fields.
 */
namespace Selrevia.App.ViewModels;

using System.Globalization;
using System.Text.Json;
using Selrevia.App.Services.Localization;

/// <summary>Maps operation phases and image progress to localized status messages.</summary>
internal static class OperationPhaseStatus
{
    /// <summary>
    /// Known phase ids get a key made of "OperationStatus_" plus the id. Any other id, including
    /// null, uses fallbackKey, so the caller decides the text for unrecognized phases.
    /// </summary>
    public static string GetMessage(
        ILocalizationService localization,
        string phaseId,
        string fallbackKey) =>
        localization[
            phaseId switch
            {
                "prepare_workspace" => "OperationStatus_prepare_workspace",
                "access_protection" => "OperationStatus_access_protection",
                "start_application" => "OperationStatus_start_application",
                "download_snapshot" => "OperationStatus_download_snapshot",
                "update_system" => "OperationStatus_update_system",
                "save_manifest" => "OperationStatus_save_manifest",
                "verify_backup" => "OperationStatus_verify_backup",
                "restore_stack" => "OperationStatus_restore_stack",
                "install_docker" => "OperationStatus_install_docker",
                "initial_backup" => "OperationStatus_initial_backup",
                "restore_qdrant" => "OperationStatus_restore_qdrant",
                "configure_stack" => "OperationStatus_configure_stack",
                "pull_images" => "OperationStatus_pull_images",
                "start_postgresql" => "OperationStatus_start_postgresql",
                "configure_backup" => "OperationStatus_configure_backup",
                "check_repository" => "OperationStatus_check_repository",
                "restore_webhooks" => "OperationStatus_restore_webhooks",
                "verify_stack" => "OperationStatus_verify_stack",
                "configure_private_access" => "OperationStatus_configure_private_access",
                "activate_backup_schedule" => "OperationStatus_activate_backup_schedule",
                "verify_backup_storage" => "OperationStatus_verify_backup_storage",
                "restore_postgresql" => "OperationStatus_restore_postgresql",
                "restore_qdrant_configuration" => "OperationStatus_restore_qdrant_configuration",
                _ => fallbackKey,
            }];

    public static string? GetImagePullMessage(
        ILocalizationService localization,
        JsonElement data)
    {
        // The object check must come first because TryGetProperty throws on a non-object element.
        // The short-circuiting || chain keeps later reads from running on anything else. The
        // counts must satisfy 0 <= completed <= total, with total > 0.
        if (data.ValueKind is not JsonValueKind.Object ||
            ReadString(data, "phaseId") is not ("pull_images" or "download_updates") ||
            !data.TryGetProperty("completed", out var completedElement) ||
            completedElement.ValueKind is not JsonValueKind.Number ||
            !completedElement.TryGetInt32(out var completed) ||
            !data.TryGetProperty("total", out var totalElement) ||
            totalElement.ValueKind is not JsonValueKind.Number ||
            !totalElement.TryGetInt32(out var total) ||
            completed < 0 ||
            total <= 0 ||
            completed > total)
        {
            // Null means no image message applies here; it does not signal an error.
            return null;
        }

        var status = ReadString(data, "status");
        var key = status switch
        {
            "checking" => "OperationImageChecking",
            "downloading" => "OperationImageDownloading",
            "ready" => "OperationImageReady",
            _ => null,
        };
        // A "ready" event needs at least one finished image, while "checking" and "downloading"
        // need one still pending. For example, completed 3 of total 3 while downloading is
        // rejected.
        if (key is null ||
            (status == "ready" ? completed == 0 : completed == total))
        {
            return null;
        }

        // Most ids map to fixed product names, but the task-runner and monitoring-summary entries
        // are localized. Unknown ids give null.
        var component = ReadString(data, "componentId") switch
        {
            "postgres" or "postgresql" => "PostgreSQL",
            "n8n" => "n8n",
            "n8n-runner" => localization["OperationImageTaskRunners"],
            "valkey" => "Valkey",
            "playwright" => "Playwright",
            "qdrant" => "Qdrant",
            "docling" => "Docling",
            "gotenberg" => "Gotenberg",
            "caddy" => "Caddy",
            "prometheus" => "Prometheus",
            "node-exporter" => "node exporter",
            "cadvisor" => "cAdvisor",
            "postgres-exporter" => "postgres_exporter",
            "redis-exporter" => "redis_exporter",
            "monitoring-summary" => localization["OperationImageMonitoringSummary"],
            _ => null,
        };
        // The arguments are the component, an ordinal and the total. Pending states show the image
        // in progress, so completed 2 of total 5 while downloading gives 3 and 5. Ready shows the
        // finished count, so completed 2 gives 2 and 5.
        return component is null
            ? null
            : string.Format(
                CultureInfo.CurrentCulture,
                localization[key],
                component,
                status == "ready" ? completed : completed + 1,
                total);
    }

    /// <summary>
    /// Missing properties and non-string values both return null. The data must be an object, or
    /// TryGetProperty throws.
    /// </summary>
    internal static string? ReadString(JsonElement data, string property) =>
        data.TryGetProperty(property, out var value) &&
        value.ValueKind is JsonValueKind.String
            ? value.GetString()
            : null;
}
