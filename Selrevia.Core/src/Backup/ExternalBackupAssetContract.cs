namespace Selrevia.Core.Backup
{
    /// <summary>
    /// Defines a named remote provider that performs the content transfer.
    /// </summary>
    public sealed record ExternalBackupAssetContract : BackupAssetContract
    {
        /// <summary>
        /// Gets the provider identifier.
        /// </summary>
        public string Provider { get; init; }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="ExternalBackupAssetContract"/> class.
        /// </summary>
        /// <param name="AssetId">The unique asset identifier.</param>
        /// <param name="Provider">The external provider identifier.</param>
        /// <param name="ContainsSecrets">
        /// A value indicating whether the asset contains secrets.
        /// </param>
        public ExternalBackupAssetContract(
            string AssetId,
            string Provider,
            bool ContainsSecrets = false)
            : base(AssetId, ContainsSecrets)
        {
            // The constructor accepts a null or blank provider; the validator reports it as an
            // error instead of throwing here.
            this.Provider = Provider;
        }
    }
}
