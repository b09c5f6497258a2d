using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    /// <summary>Hands out the loggers of the library; they all write to the console.</summary>
    public static class AppLogger
    {
        private static readonly ILoggerFactory S_factory = LoggerFactory.Create(builder => builder.AddConsole());

        /// <summary>Creates a logger named after the given type.</summary>
        public static ILogger CreateLogger(Type type)
        {
            return S_factory.CreateLogger(type);
        }
    }
}
