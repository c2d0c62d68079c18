namespace Selrevia.App.ViewModels;

/// <summary>Represents one localized deployment-preflight line.</summary>
public sealed record ReadinessCheckItem(
    string Marker,
    string Name,
    string Status,
    string Detail);
