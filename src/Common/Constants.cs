namespace BravaDex.Common
{
    public static class Constants
    {
        public const string UPDATE_SUBDIR = "Update";
        public const string UPDATE_FILE_NAME = "update.zip";
        public const string UPDATE_PROGRAMM_FILE_NAME = "BravaDex.Updater.exe";
        public const string TMP_NAME_POSTFIX = ".tmp";
        public const string BACKUP_NAME_POSTFIX = ".bak";
        /// <summary>
        /// Selects the program files to replace; it also matches their .bak copies, which the code
        /// tells apart by suffix.
        /// </summary>
        public const string WELNEVIA_EXE_FILES_MASK = "Welnevia*.*";
        /// <summary>
        /// Name of the Windows service that the updater stops and starts again.
        /// </summary>
        public const string SERVICE_NAME = "BravaDex";
    }
}
