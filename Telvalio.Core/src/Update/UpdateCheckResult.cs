namespace Telvalio.Core.Update
{
    /// <summary>
    /// Evaluate produces MandatoryUpdate either from the release flag or when the current version
    /// is below minSupportedVersion.
    /// </summary>
    public enum UpdateCheckStatus
    {
        /// <summary>La versione corrente è già l'ultima del canale.</summary>
        UpToDate,
        /// <summary>Disponibile un aggiornamento (facoltativo).</summary>
        UpdateAvailable,
        /// <summary>Aggiornamento forzato: la versione corrente è sotto la minima supportata.</summary>
        MandatoryUpdate,
        /// <summary>Verifica fallita (rete, feed malformato, hash assente…).</summary>
        Error
    }

    /// <summary>
    /// Esito della verifica update — immutabile, senza I/O né stato mutabile.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        /// <summary>
        /// The constructor is private so that results come only from the three factories, which
        /// keep status and the nullable fields consistent.
        /// </summary>
        private UpdateCheckResult(
            UpdateCheckStatus status,
            AppVersion currentVersion,
            AppVersion? availableVersion,
            UpdateRelease? release,
            string? packageUrl,
            string? errorMessage)
        {
            Status = status;
            CurrentVersion = currentVersion;
            AvailableVersion = availableVersion;
            Release = release;
            PackageUrl = packageUrl;
            ErrorMessage = errorMessage;
        }

        public UpdateCheckStatus Status { get; }
        public AppVersion CurrentVersion { get; }
        public AppVersion? AvailableVersion { get; }
        public UpdateRelease? Release { get; }
        /// <summary>Url assoluto del pacchetto da scaricare (o null se non applicabile).</summary>
        public string? PackageUrl { get; }
        public string? ErrorMessage { get; }

        public bool HasUpdate => Status == UpdateCheckStatus.UpdateAvailable || Status == UpdateCheckStatus.MandatoryUpdate;
        public bool IsMandatory => Status == UpdateCheckStatus.MandatoryUpdate;

        /// <summary>
        /// Up to date and Failed results carry no release, url or available version; only Available
        /// fills them.
        /// </summary>
        public static UpdateCheckResult UpToDate(AppVersion current)
            => new UpdateCheckResult(UpdateCheckStatus.UpToDate, current, null, null, null, null);

        /// <summary>
        /// PackageUrl here is the already resolved absolute url, not the raw value in the feed.
        /// </summary>
        public static UpdateCheckResult Available(AppVersion current, AppVersion available, UpdateRelease release, string packageUrl, bool mandatory)
            => new UpdateCheckResult(
                mandatory ? UpdateCheckStatus.MandatoryUpdate : UpdateCheckStatus.UpdateAvailable,
                current, available, release, packageUrl, null);

        /// <summary>
        /// The message is the only payload of an Error result and comes from the exception or the
        /// validation step that failed.
        /// </summary>
        public static UpdateCheckResult Failed(AppVersion current, string message)
            => new UpdateCheckResult(UpdateCheckStatus.Error, current, null, null, null, message);
    }
}
