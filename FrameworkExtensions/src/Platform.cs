namespace FrameworkExtensions
{
    /// <summary>
    /// Platform abstract, such as CpuUsage, MemoryUsage, Diskspace, and so forth.
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// Specifies platform services that Framework isn't able to provide, such as CPU, memory, etc.
        /// </summary>
        public static IPlatformServices Services
        {
            // Only this library can read the services; the getter returns null until a host
            // assigns them.
            internal get;
            set;
        }
    }
}
