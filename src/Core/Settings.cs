/*
 * Holds application settings, with strings defaulting to empty. Only BlockGatewaysCommunication
 * notifies listeners, and its event is raised just when the stored value actually changes.
 */
using System;

namespace Rentador.Core
{
    public class Settings
    {
        private bool blockGatewaysCommunication;
        public event EventHandler BlockGatewaysCommunicationChanged;

        public string Version { get; set; } = "";
        public string StartupPage { get; set; } = "";
        public string StartupObj { get; set; } = "";
        public string ScadaIP { get; set; } = "";
        public string ScadaUnit { get; set; } = "";
        public string ScadaTimeout { get; set; } = "";
        public int ScadaHeartbeatAddress { get; set; } = -1;
        public bool ScadaON { get; set; }
        public bool BlockGatewaysCommunication
        {
            get
            {
                return blockGatewaysCommunication;
            }

            set
            {
                // Skipping equal assignments keeps repeated writes of the same value from firing
                // the handlers again.
                if (blockGatewaysCommunication != value)
                {
                    blockGatewaysCommunication = value;
                    BlockGatewaysCommunicationChanged?.Invoke(this, new EventArgs());
                }
            }
        }
        public bool ServiceMode { get; set; }
        public bool PauseAutoRegulation { get; set; }
    }
}
