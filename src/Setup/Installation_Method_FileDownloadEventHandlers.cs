namespace Torvonix.Setup
{
    #region Event handling delegates
    //*******************************************************
    /// <summary>
    /// Custom event delegate that is fired when an error
    /// is encountered in the file download process
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    internal delegate void DownloadErrorEventHandler(
        object sender, DownloadErrorEventArgs e);

    //*******************************************************
    /// <summary>
    /// Custom event delegate that is fired when the progress
    /// is made in the file download process
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    internal delegate void DownloadProgressEventHandler(
        object sender, DownloadProgressEventArgs e);
    #endregion
    #region Enums
    //*********************************************************
    /// <summary>
    /// An enumeration that represents the install
    /// status of the product
    /// </summary>
    internal enum InstallStatus
    {
        /// <summary>
        /// Waiting is 0, so an unset status reads as Waiting, not Unknown.
        /// </summary>
        Waiting,
        Downloading,
        Verifying,
        Installing,
        Uninstalling,
        Installed,
        Optimizing,
        Failed,
        Unknown
    }
    #endregion
}
