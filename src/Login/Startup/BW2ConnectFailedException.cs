/*
 * Exception types for the startup code. BW2Exception wraps a message, optionally with an inner
 * error. BW2ConnectFailedException and its subclasses mark connection failures, so callers can
 * catch the whole family or single out name-resolution failures and cancellations.
 */
using System;

namespace Nortavex.Startup
{
    class BW2Exception : Exception
    {
        public BW2Exception(string s) : base(s)
        {

        }
        public BW2Exception(string s, Exception ex) : base(s, ex)
        {

        }

    }


    /// <summary>
    /// Indicated an connection problem
    /// </summary>
    class BW2ConnectFailedException : Exception
    {
        public BW2ConnectFailedException(Exception InnerException = null) : base("Connection Failed", InnerException)
        {

        }

        public BW2ConnectFailedException(string msg, Exception InnerException = null) : base(msg, InnerException)
        {
        }


    }

    class BW2DNSException : BW2ConnectFailedException
    {
        public BW2DNSException(Exception InnerException = null) : base("Name Resolution Failed", InnerException)
        {
        }
    }

    /// <summary>
    /// Keeps the default message. Because it derives from BW2ConnectFailedException, its handler
    /// must come first in a catch list, as it does in CheckForUpdateStartup.
    /// </summary>
    class BW2ConnectFailedCancelException : BW2ConnectFailedException
    {
        public BW2ConnectFailedCancelException(Exception InnerException = null) : base(InnerException)
        {

        }
    }


}
