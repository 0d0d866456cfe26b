/*
 * Defines a download event handler signature and its empty argument type.
 */
using System;

namespace NimbusCommon
{
    /************************************************************************
     * Delegate Definitions
     ***********************************************************************/
    // Event Handler for Download Events
    public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);

    /// <summary>
    /// Carries no data, so handlers learn only the sender.
    /// </summary>
    public class DownloadEventArgs : EventArgs { }
}
