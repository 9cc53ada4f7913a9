using UnityEngine;

namespace CompetitiveRounds
{
    // The quick-chat phrases: an id of the server's phrase list goes to the chat channel.
    internal static class QuickChat
    {
        // Why the last send did not go, or the server's refusal; empty after a send that went.
        internal static string LastRefusal { get; private set; } = "";

        private static float _nextAt;
        private const float CooldownSeconds = 3f;

        internal static bool Send(int id)
        {
            if (!Plugin.DataConsentGranted) { LastRefusal = I18n.Tr("Chat needs data consent"); return false; }
            if (Time.realtimeSinceStartup < _nextAt) { LastRefusal = I18n.Tr("Wait a moment before the next quick chat"); return false; }
            _nextAt = Time.realtimeSinceStartup + CooldownSeconds;
            LastRefusal = "";
            string body = "{\"quick_id\":" + id + ",\"name\":\"" + ApiClient.JsonEscapeFull(MatchTracker.LocalDisplayName)
                + "\",\"locale\":\"" + ApiClient.JsonEscapeFull(I18n.Locale) + "\"}";
            ApiClient.Post("/api/v1/chat", body, (status, resp) =>
            {
                if (status == 200) return;
                LastRefusal = ServerTextRules.TrRefusal(resp) ?? resp;
                Plugin.Log.LogInfo("[QUICKCHAT] refused: " + LastRefusal);
            });
            return true;
        }
    }
}
