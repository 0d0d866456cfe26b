using System;

namespace NimbusCommon
{
    /// <summary>
    /// The native DAO refused a call or failed (for example an unknown or malformed object).
    /// </summary>
    public class DaoException : Exception
    {
        public DaoException(String message) : base(message)
        {
        }
    }

    /// <summary>
    /// A product key could not be activated (already activated, or the activation was refused).
    /// </summary>
    public class ActivationException : Exception
    {
        public ActivationException(String message) : base(message)
        {
        }
    }

    /// <summary>
    /// A licence rule refused the operation; the message tells the user why.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(String message) : base(message)
        {
        }
    }
}
