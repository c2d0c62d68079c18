namespace Selrevia.Core.Backup
{
    /// <summary>
    /// Defines an asset that can be reconstructed from another online or
    /// offline asset, such as a container rebuilt from a stored file.
    /// </summary>
    public sealed record ReconstructibleBackupAssetContract : BackupAssetContract
    {
        /// <summary>
        /// Gets the asset required to perform the reconstruction.
        /// </summary>
        public string DeclarationAssetId { get; init; }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="ReconstructibleBackupAssetContract"/> class.
        /// </summary>
        /// <param name="AssetId">The unique asset identifier.</param>
        /// <param name="DeclarationAssetId">
        /// The asset required to reconstruct the target asset.
        /// </param>
        /// <param name="ContainsSecrets">
        /// A value indicating whether the original asset contains secrets.
        /// </param>
        public ReconstructibleBackupAssetContract(
            string AssetId,
            string DeclarationAssetId,
            bool ContainsSecrets = false)
            : base(AssetId, ContainsSecrets)
        {
            // The constructor does not check this value; the validator accepts it only when it
            // matches the identifier pattern and names an online asset of the same module.
            this.DeclarationAssetId = DeclarationAssetId;
        }
    }
}
