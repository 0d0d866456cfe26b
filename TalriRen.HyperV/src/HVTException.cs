/*
 * Exception that carries a numeric error class beside its message, optionally wrapping the
 * exception that caused it.
 */
using System;

namespace TalriRen.HyperV
{
    public class HVTException : System.Exception
    {
        /// <summary>
        /// Error classes are negative integers; ErrorClass holds one of them but accepts any int
        /// and stays settable after construction.
        /// </summary>
        public const int BAD_ARGS = -1;
        public const int ENV_FAIL = -2;
        public const int SNAP_FAIL = -3;
        public const int CONNECT_FAIL = -4;
        public const int CLEANUP_FAIL = -5;
        public const int DOWNLOAD_FAIL = -6;
        public const int LICENSE_FAIL = -7;
        public const int DUPLICATE_IMAGE = -8;
        public const int IMPORT_FAILURE = -9;
        public const int MEM_FAIL = -10;
        public const int TMP_DIR_FAIL = -11;
        public const int AUTH_FAIL = -12;
        public const int HVL_ERROR = -14;

        private int error_class;
        public int ErrorClass
        {
            get { return error_class; }
            set { error_class = value; }
        }

        public HVTException(int errorClass, string message, System.Exception innerException) : base(message, innerException) 
        {
            // Both constructors store the class through the property after the base constructor
            // has stored the message.
            ErrorClass = errorClass;
        }
        public HVTException(int errorClass, string message) : base(message) 
        {
            ErrorClass = errorClass;
        }
    }
}
