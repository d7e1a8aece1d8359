namespace LANNOLOR.Amelia.Tools.ImportTool.ImportEngine
{
    /// <summary> The transfer mode enum. </summary>
    public enum TransferMode
    {
        /// <summary>
        /// All new data is appended to the existing.
        /// </summary>
        Append,
        /// <summary>
        /// The existing data is deleted and the new is imported.
        /// </summary>
        Replace,
        /// <summary>
        /// The data is synced with the existing data. New data is imported, changes are made to the existing data if it changed compared to the source and data that is no longer in the source is deleted from the target.
        /// </summary>
        Update,
        /// <summary>
        /// The data is synchronised so that only new data is added and old data is deleted. No data is overwritten.
        /// </summary>
        Sync
    }

    /// <summary> The validation priority enum. </summary>
    public enum MsgPriority
    {
        /// <summary>
        /// The message is purely informational.
        /// </summary>
        Information,
        /// <summary>
        /// The message is a warning, but conversion can continue:.
        /// </summary>
        Warning,
        /// <summary>
        /// The message is an error, conversion can't continue.
        /// </summary>
        Error
    }

    /// <summary>
    /// The convert mode enum.
    /// </summary>
    public enum ConvertMode
    {
        /// <summary>
        /// Import data.
        /// </summary>
        Import,
        /// <summary>
        /// Export data.
        /// </summary>
        Export,
        /// <summary>
        /// Convert data
        /// </summary>
        Convert,
    }
}
