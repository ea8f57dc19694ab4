namespace MetroPlayOutServer.Model
{
    /// <summary>
    /// Download states in order: ready for download, in progress, ready; None is the default value
    /// of 0.
    /// </summary>
    public enum MovieState
    {
        None = 0,

        /// <summary>
        /// Готов к закачке
        /// </summary>
        ReadyForDownload = 1,

        /// <summary>
        /// Закачивается
        /// </summary>
        InProgress = 2,

        /// <summary>
        /// Закачался
        /// </summary>
        Ready = 3,
    }
 }
