using System;
using System.Collections.Generic;

namespace Connectivity.Base
{
    /// <summary>
    /// Argumente des Events ConnectivityTypeChanged
    /// </summary>
    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Ist das Gerät verbunden?
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Die aktuellen Verbindungsarten
        /// </summary>
        public IEnumerable<ConnectionType> ConnectionTypes { get; set; }
    }
}
