namespace OriginsLauncher
{
    /// <summary>The launcher's texts.</summary>
    internal static class L
    {
        internal static class S
        {
            public const string Title = "Origins Conquer";
            public const string Play = "Play";
            public const string Checking = "Checking for updates…";
            public const string Downloading = "Downloading the game files…";
            public const string Ready = "The game is up to date.";
            public const string UpdateFailed = "The update failed.";
            public const string NoServer = "The game's server is not known yet.";
            public const string Playing = "The game is running.";
            public const string UninstallTitle = "Uninstall Origins Conquer";
            public const string UninstallConfirm = "Remove Origins Conquer from {0}?\n\nOnly the files the launcher installed are removed.";
            public const string UninstallGameOpen = "Close the game before uninstalling.";
            public const string UninstallDone = "Origins Conquer has been removed.";
        }
    }
}
