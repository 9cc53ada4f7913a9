using System;
using System.Text;
using Steamworks;
using UnityEngine;

namespace CompetitiveRounds
{
    // The player's session with the mod's server: a Steam ticket for the local id is exchanged for
    // a token, which every request carries (ApiClient).
    internal static class SteamAuth
    {
        internal static string SessionToken { get; private set; }

        // The account's key for signing match evidence, as the server gave it at sign-in; it
        // outlives the session, so a record made while signed out is still signed.
        internal static string EvidenceKey { get; private set; }

        // The id to sign in with when Steam's own can't be read.
        internal static string FallbackIdentity;

        internal static bool Refreshing { get; private set; }

        internal const string SessionPath = "/api/v1/session";

        private static float _retryAt;
        private const float RetrySeconds = 10f;

        // A refused session: the next MaybeRefresh signs in again at once.
        internal static void Reject()
        {
            SessionToken = null;
            _retryAt = 0f;
        }

        // Test lever: a token the server never gave.
        internal static void DevStaleToken()
        {
            SessionToken = "stale-" + Guid.NewGuid().ToString("N");
        }

        // Signs in when there is no session, at most once every ten seconds after a failure.
        internal static void MaybeRefresh()
        {
            if (Refreshing || !string.IsNullOrEmpty(SessionToken) || ApiClient.BaseUrl.Length == 0
                || Time.realtimeSinceStartup < _retryAt) return;
            string steamId = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(steamId)) steamId = FallbackIdentity;
            if (string.IsNullOrEmpty(steamId)) return;
            string ticket;
            try
            {
                var buf = new byte[1024];
                SteamUser.GetAuthSessionTicket(buf, buf.Length, out uint len);
                var hex = new StringBuilder((int)len * 2);
                for (int i = 0; i < len; i++) hex.Append(buf[i].ToString("x2"));
                ticket = hex.ToString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[AUTH] no Steam ticket: " + ex.Message);
                _retryAt = Time.realtimeSinceStartup + RetrySeconds;
                return;
            }
            Refreshing = true;
            string body = "{\"steam_id\":\"" + ApiClient.JsonEscapeFull(steamId) + "\",\"ticket\":\"" + ticket
                + "\",\"name\":\"" + ApiClient.JsonEscapeFull(MatchTracker.LocalDisplayName) + "\"}";
            ApiClient.Post(SessionPath, body, (status, resp) =>
            {
                Refreshing = false;
                string token = status == 200 ? ApiClient.ExtractJsonString(resp, "token") : null;
                if (string.IsNullOrEmpty(token))
                {
                    _retryAt = Time.realtimeSinceStartup + RetrySeconds;
                    Plugin.Log.LogWarning("[AUTH] sign-in failed (" + status + "): " + resp);
                    return;
                }
                SessionToken = token;
                EvidenceKey = ApiClient.ExtractJsonString(resp, "evidence_key") ?? EvidenceKey;
                Plugin.Log.LogInfo("[AUTH] signed in as " + steamId);
            });
        }
    }
}
