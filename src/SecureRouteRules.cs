using System;
using System.Net.Sockets;
using System.Security.Authentication;

namespace CompetitiveRounds
{
    // What a secure-connection check came to, read from how it ended.
    internal static class SecureRouteRules
    {
        internal enum Outcome { Ok, TimedOut, Refused, NameNotFound, SecurityCheckFailed, ServerError, NotTheServer, Failed }

        // error: what the connection threw (null when it answered); code: the HTTP status;
        // version: the version the answer named, which only the mod's server names.
        internal static Outcome Classify(Exception error, long code, string version)
        {
            for (Exception e = error; e != null; e = e.InnerException)
            {
                if (e is TimeoutException || e is OperationCanceledException) return Outcome.TimedOut;
                if (e is AuthenticationException) return Outcome.SecurityCheckFailed;
                if (e is SocketException se)
                {
                    if (se.SocketErrorCode == SocketError.ConnectionRefused) return Outcome.Refused;
                    if (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData
                        || se.SocketErrorCode == SocketError.TryAgain) return Outcome.NameNotFound;
                    if (se.SocketErrorCode == SocketError.TimedOut) return Outcome.TimedOut;
                }
            }
            if (error != null) return Outcome.Failed;
            if (code >= 500) return Outcome.ServerError;
            if (code != 200 || string.IsNullOrEmpty(version)) return Outcome.NotTheServer;
            return Outcome.Ok;
        }
    }
}
