namespace NortaFen.Core
{
    internal static class CoreVersionInfo
    {
        /// <summary>
        /// Release version of the tool.
        /// </summary>
        internal const string Version = "1.0.7";
        /// <summary>
        /// Version of the request and response protocol over the pipe.
        /// </summary>
        internal const int ProtocolVersion = 1;
    }
}
