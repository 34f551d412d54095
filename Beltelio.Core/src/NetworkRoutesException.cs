/*
 * Thrown when the background layer could not set up or restore the network routes; the message
 * tells which.
 */
using System;

namespace Beltelio.Core
{
    public sealed class NetworkRoutesException : Exception
    {
        public NetworkRoutesException(string message) : base(message) { }
    }
}
