using System;

namespace Connectivity.Base
{
    /// <summary>
    /// Argumente des Events ConnectivityChanged
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Ist das Gerät verbunden?
        /// </summary>
        public bool IsConnected { get; set; }
    }
}
