namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        /// <summary>
        /// Class to hold status of NXP Comms
        /// </summary>
        public partial class StatusInfo
        {
            private CmdStatus _cmdStatus;
            /// <summary>
            /// Command completion status.
            /// </summary>
            public CmdStatus CommandStatus
            {
                get { return this._cmdStatus; }
                set { this._cmdStatus = value; }
            }

            private CmdProcessingStatus _cmdProcessingStatus;
            /// <summary>
            /// Processing status.
            /// </summary>
            public CmdProcessingStatus CommandProcessStatus
            {
                get { return this._cmdProcessingStatus; }
                set { this._cmdProcessingStatus = value; }
            }

            private CmdErrorStatus _cmdErrorStatus;
            /// <summary>
            /// Error status.
            /// </summary>
            public CmdErrorStatus CommandErrorStatus
            {
                get { return this._cmdErrorStatus; }
                set { this._cmdErrorStatus = value; }
            }

            /// <summary>
            /// No access modifier, so this field is private. Outside the class it can only be read
            /// through ConnectedStatus, which has no setter; in this file only Initialise assigns
            /// it.
            /// </summary>
            ConnectionStatus _connectionStatus;
            /// <summary>
            /// Connection status, can be used before command is sent.
            /// </summary>
            public ConnectionStatus ConnectedStatus
            {
                get { return this._connectionStatus; }
            }
            /// <summary>
            /// Sets all statuses to their initial values.
            /// </summary>
            public StatusInfo()
            {
                // A new instance reports None for all command statuses and Disconnected for the
                // connection until something else updates them.
                Initialise();
            }


            private void Initialise()
            {
                // Command, processing and error statuses reset together so no stale result
                // survives.
                this._cmdStatus = CmdStatus.None;
                this._cmdProcessingStatus = CmdProcessingStatus.None;
                this._cmdErrorStatus = CmdErrorStatus.None;
                this._connectionStatus = ConnectionStatus.Disconnected;
            }
        }
    }
}
