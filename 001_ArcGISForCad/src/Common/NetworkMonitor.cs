using System;
using System.Net.NetworkInformation;

namespace ArcGISForCad.Common
{
    public enum NetworkStatus
    {
        Disconnected,
        Connected
    }

    public class NetworkStatusArgs : EventArgs
    {
        public NetworkStatusArgs(NetworkStatus newState)
        {
            NewState = newState;
        }

        public NetworkStatus NewState { get; }
    }

    /// <summary>
    /// Follows the machine's network availability. A forced disconnection (for tests) makes the
    /// application behave as offline whatever the network does.
    /// </summary>
    public class NetworkMonitor
    {
        private static bool _forcedDisconnected;

        public NetworkMonitor(bool forceDisconnected)
        {
            _forcedDisconnected = forceDisconnected;
        }

        public event EventHandler<NetworkStatusArgs> StatusChanged;

        public NetworkStatus Status => IsConnected() ? NetworkStatus.Connected : NetworkStatus.Disconnected;

        public static bool IsConnected() => !_forcedDisconnected && NetworkInterface.GetIsNetworkAvailable();

        public static bool Disconnected() => !IsConnected();

        /// <summary>
        /// Starts raising StatusChanged when the network comes or goes.
        /// </summary>
        public void StartMonitor()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        public void ForceChangeOfConnection(bool disconnect)
        {
            _forcedDisconnected = disconnect;
            StatusChanged?.Invoke(this, new NetworkStatusArgs(Status));
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            StatusChanged?.Invoke(this, new NetworkStatusArgs(Status));
        }
    }
}
