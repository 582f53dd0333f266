namespace Brarovo.Front.Api.Transport.Infrastructure {
    /// <summary>
    /// Represents a exception report type. 
    /// </summary>
    public enum ReportExceptionType {
        /// <summary>
        /// Exception was caught while starting with iiko transport plugin. 
        /// </summary>
        LaunchingException, 

        /// <summary>
        /// Unhandled exception caught while working with iiko transport. 
        /// </summary>
        UnhandledException
    }
}
