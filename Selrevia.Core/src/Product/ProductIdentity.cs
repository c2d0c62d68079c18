/*
 * Holds the product's display name and tagline, with one shared default instance.
 */
using System.Text.Json.Serialization;

namespace Selrevia.Core.Product;

public sealed record ProductIdentity(string Name, string Tagline)
{
    public static ProductIdentity Default { get; } = new("Selrevia", "Automation you own.");
}
