/*
 * Collects the string keys under which settings and last-send timestamps are stored, so readers
 * and writers share one name; changing a value here leaves anything saved under the old key
 * unread.
 */
using System;

namespace MobileLayer.Tools.GlobalProperty
{
    public class GlobalPropertyKeys
    {
        public const string LAST_NAVBARTYPE_KEY = "LastNavBarTypKey";
        public const string LAST_OPENED_AUFTRAG_KEY = "LastOpenedAuftragKey";
        public const string LAST_OPENED_ANLAGE_KEY = "LastOpenedAnlageKey";
		public const string LAST_OPENED_MAIL_KEY = "LastOpenedMailKey";

        public const string IS_SA_ROTATION_ENABLED_KEY = "IsSARotation";
        public const string IS_IMAGE_COMPRESSION_ENABLED_KEY = "IsImageCompressionEnabled";
		// LogFile in Byte
		public const string MAX_LOGFILE_SIZE_KEY = "MaxLogFileSize";
        public const string IS_GRID_SQL_ACTIVE_KEY = "IsGridSql";
        public const string LASTSEND_SERVICE_ACTION_KEY = "LastSendServiceAction";
        /// <summary>
        /// Holds the last automatic log-file send time that FileNotificationManager writes and
        /// checks.
        /// </summary>
        public const string LASTSEND_NOTIFICATION_FILE_KEY = "LastSendNotificationFile";
        public const string LASTSEND_WORKTIME_KEY = "LastSendWorktime";
    }
}
