namespace FrameworkExtensions
{
    /// <summary>
    /// This indicates whether or not you can retry (otherwise you should appologize and fail)
    /// </summary>
    public class ConnectionResult : IConnectionResult
    {
        /// <summary>
        /// Success is derived only from Problem being null; IsRetryPossible matters only when it is
        /// set.
        /// </summary>
        public bool Success { get { return this.Problem == null; } }
        public bool IsRetryPossible { get; set; }
        public IProblem Problem { get; set; }
    }
}
