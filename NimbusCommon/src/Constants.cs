using System;

namespace NimbusCommon
{
    /// <summary>
    /// Error codes the native mailer reports: libcurl's CURLcode values and SMTP reply codes.
    /// </summary>
    public static class Constants
    {
        public const int CURLE_COULDNT_RESOLVE_PROXY = 5;
        public const int CURLE_COULDNT_RESOLVE_HOST = 6;
        public const int CURLE_COULDNT_CONNECT = 7;
        public const int CURLE_REMOTE_ACCESS_DENIED = 9;
        public const int CURLE_SSL_CONNECT_ERROR = 35;
        public const int CURLE_LOGIN_DENIED = 67;
        public const int SMTP_ERROR_REPLY_421 = 421;
        public const int SMTP_ERROR_REPLY_530 = 530;
        public const int SMTP_ERROR_REPLY_535 = 535;
        public const int SMTP_ERROR_REPLY_553 = 553;
    }
}
