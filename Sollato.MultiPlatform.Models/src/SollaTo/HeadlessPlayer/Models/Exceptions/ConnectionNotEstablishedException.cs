/*
 * Exception type whose one constructor just passes the message to Exception.
 */
using System;

namespace SollaTo.HeadlessPlayer.Models.Exceptions
{
    public class ConnectionNotEstablishedException : Exception
    {
        public ConnectionNotEstablishedException(string message) : base(message)
        {
        }
    }
}
