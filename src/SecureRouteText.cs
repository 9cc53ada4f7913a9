namespace CompetitiveRounds {
    /// Wording for the secure-route message-board lines, in the mod's own voice.
    internal static class SecureRouteText {
        /// The diagnostic's opening line.
        internal static string Checking() =>
            I18n.Tr("Checking the secure connection...");

        /// The line shown when the secure connection is back and the portal opens.
        internal static string RestoredOpeningPortal() =>
            I18n.Tr("Secure connection restored - opening the portal.");

        /// A portal click refused because the configured server address is
        /// plaintext; the line says which address is in use.
        internal static string PlaintextOverride(string baseUrl) =>
            I18n.TrF(
                "Can't open the portal - it only opens over a secure connection, " +
                "and this install's server address is {0}.",
                baseUrl);

        /// The line for a failed secure connection. host:port names which
        /// endpoint was tried, so the player learns what the client attempted,
        /// not only that it failed.
        internal static string Failure(
            SecureRouteRules.Outcome outcome, string hostPort, int timeoutSeconds,
            long httpCode) {
            // Each case returns a full sentence rather than appending a shared tail, so every
            // message is looked up by I18n as one whole string.
            switch (outcome) {
                case SecureRouteRules.Outcome.TimedOut:
                    // timeoutSeconds is only used here, shown as given with an "s" suffix; a zero
                    // or negative value is printed as is.
                    return I18n.TrF(
                        "The secure connection to {0} timed out after {1} s. The " +
                        "portal needs it; the game keeps working on the backup " +
                        "connection.", hostPort, timeoutSeconds);
                case SecureRouteRules.Outcome.Refused:
                    return I18n.TrF(
                        "The secure connection to {0} was refused. The portal " +
                        "needs it; the game keeps working on the backup connection.",
                        hostPort);
                case SecureRouteRules.Outcome.NameNotFound:
                    return I18n.TrF(
                        "The secure connection to {0} failed: the address could " +
                        "not be looked up. The portal needs it; the game keeps " +
                        "working on the backup connection.", hostPort);
                case SecureRouteRules.Outcome.SecurityCheckFailed:
                    return I18n.TrF(
                        "The secure connection to {0} failed its security check. " +
                        "The portal needs it; the game keeps working on the backup " +
                        "connection.", hostPort);
                case SecureRouteRules.Outcome.ServerError:
                    // httpCode is only read in this case; the other outcomes ignore it, so callers
                    // may pass any value when there is no HTTP answer.
                    return I18n.TrF(
                        "The secure connection to {0} answered with an error " +
                        "(HTTP {1}). The portal needs it; the game keeps working " +
                        "on the backup connection.", hostPort, httpCode);
                case SecureRouteRules.Outcome.NotTheServer:
                    // Here the endpoint did reply, unlike the cases above, but the reply was not
                    // accepted as coming from the SCR server.
                    return I18n.TrF(
                        "The secure connection to {0} answered, but not as the SCR " +
                        "server. The portal needs it; the game keeps working on the " +
                        "backup connection.", hostPort);
                // Any outcome without its own case, including one added to the enum later, falls
                // here and still names host:port and the backup connection.
                default:
                    return I18n.TrF(
                        "The secure connection to {0} could not be opened. The " +
                        "portal needs it; the game keeps working on the backup " +
                        "connection.", hostPort);
            }
        }
    }
}
