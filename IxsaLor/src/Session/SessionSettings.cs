namespace IxsaLor.Session
{
    using System;
    using System.ComponentModel;

    using FrameworkExtensions;

    /// <summary>
    /// Every setter goes through Fire so bound screens learn of changes. The seconds properties
    /// hold no state and read through the TimeSpan fields.
    /// </summary>
    public class SessionSettings : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Properties
        #region IsPinging
        private bool isPinging;
        public bool IsPinging
        {
            get { return this.isPinging; }
            set { this.PropertyChanged.Fire(this, () => this.isPinging = value, () => this.isPinging != value); }
        }
        #endregion
        #region TimeSpan PingInterval
        /// <summary>
        /// Default of 3 seconds, which PingIntervalInSeconds reads as 3.0.
        /// </summary>
        private TimeSpan pingInterval = TimeSpan.FromSeconds(3);
        public TimeSpan PingInterval
        {
            get { return this.pingInterval; }
            // Both names are raised because PingIntervalInSeconds is derived from this field and
            // has no notification of its own. Dropping the second name would leave screens bound
            // to the seconds view stale.
            set { this.PropertyChanged.Fire(this, () => this.pingInterval = value, () => this.pingInterval != value, "PingInterval", "PingIntervalInSeconds"); }
        }
        public double PingIntervalInSeconds
        {
            get { return this.PingInterval.TotalSeconds; }
            // FromSeconds rounds to the nearest millisecond, so 0.0004 becomes zero. NaN throws
            // ArgumentException, and values beyond the TimeSpan range throw OverflowException.
            // Negative values are passed on unchecked.
            set { this.PingInterval = TimeSpan.FromSeconds(value); }
        }
        #endregion
        #region TimeSpan ConnectionInterval
        /// <summary>
        /// Default of 5 seconds between connection attempts, which ConnectionIntervalInSeconds
        /// reads as 5.0.
        /// </summary>
        private TimeSpan connectionInterval = TimeSpan.FromSeconds(5);
        public TimeSpan ConnectionInterval
        {
            get { return this.connectionInterval; }
            // As with PingInterval, the seconds view changes whenever this field does, so both
            // names are raised.
            set { this.PropertyChanged.Fire(this, () => this.connectionInterval = value, () => this.connectionInterval != value, "ConnectionInterval", "ConnectionIntervalInSeconds"); }
        }
        public double ConnectionIntervalInSeconds
        {
            get { return this.ConnectionInterval.TotalSeconds; }
            // Same rounding and exceptions as PingIntervalInSeconds, so 2.5 becomes 2500 ms.
            set { this.ConnectionInterval = TimeSpan.FromSeconds(value); }
        }
        #endregion
        /// <summary>
        /// Whether or not to log the incoming communication stream between the 
        /// SessionManager and the server.
        /// </summary>
        #region bool IsLoggingInStream
        private bool isLoggingInStream;
        public bool IsLoggingInStream
        {
            get { return this.isLoggingInStream; }
            set { this.PropertyChanged.Fire(this, () => this.isLoggingInStream = value); }
        }
        #endregion
        /// <summary>
        /// Whether or not to log the outgoing communication stream between the 
        /// SessionManager and the server.
        /// </summary>
        #region bool IsLoggingOutStream
        private bool isLoggingOutStream;
        public bool IsLoggingOutStream
        {
            get { return this.isLoggingOutStream; }
            set { this.PropertyChanged.Fire(this, () => this.isLoggingOutStream = value); }
        }
        #endregion
        /// <summary>
        /// Whether or not to log the messages coming in from the server stream.
        /// </summary>
        #region bool IsLoggingInMessages
        private bool isLoggingInMessages;
        public bool IsLoggingInMessages
        {
            get { return this.isLoggingInMessages; }
            set { this.PropertyChanged.Fire(this, () => this.isLoggingInMessages = value); }
        }
        #endregion
        /// <summary>
        /// Whether or not to log the messages being prepared and sent to the 
        /// server from the client app.
        /// </summary>
        #region bool IsLoggingOutMessages
        private bool isLoggingOutMessages;
        public bool IsLoggingOutMessages
        {
            get { return this.isLoggingOutMessages; }
            set { this.PropertyChanged.Fire(this, () => this.isLoggingOutMessages = value); }
        }
        #endregion
        /// <summary>
        /// Whether or not to log the messages sent out in the ping cycle.
        /// </summary>
        #region bool IsLoggingHighFrequency
        private bool isLoggingHighFrequency;
        public bool IsLoggingHighFrequency
        {
            get { return this.isLoggingHighFrequency; }
            set { this.PropertyChanged.Fire(this, () => this.isLoggingHighFrequency = value); }
        }
        #endregion
        /// <summary>
        /// Whether or not to log the ping messages being sent and received by 
        /// the client.
        /// </summary>
        #region bool IsLoggingPings
        private bool isLoggingPings;
        public bool IsLoggingPings
        {
            get { return this.isLoggingPings; }
            set { this.PropertyChanged.Fire(this, () => this.isLoggingPings = value); }
        }
        #endregion
        #region bool IsSessionPinging
        private bool isSessionPinging;
        public bool IsSessionPinging
        {
            get { return this.isSessionPinging; }
            set { this.PropertyChanged.Fire(this, () => this.isSessionPinging = value); }
        }
        #endregion

        #region IsDeveloping
        private bool isDeveloping;
        public bool IsDeveloping
        {
            get { return this.isDeveloping; }
            set { this.PropertyChanged.Fire(this, () => this.isDeveloping = value); }
        }
        #endregion
        #endregion

        public SessionSettings()
        {
        }
    }
}
