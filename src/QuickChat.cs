using System;
using System.Collections.Generic;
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
            ChatClient.Post("\"quick_id\":" + id, refusal =>
            {
                LastRefusal = refusal;
                Plugin.Log.LogInfo("[QUICKCHAT] refused: " + LastRefusal);
            });
            return true;
        }

        // The wheel's pages ("main", "more"): each page's phrases (id, text) as the server last
        // gave them; a page is asked for when the wheel opens on it.
        internal static readonly Dictionary<string, List<KeyValuePair<int, string>>> Phrases = new Dictionary<string, List<KeyValuePair<int, string>>>();

        internal static void FetchPage(string page)
        {
            ApiClient.Get("/api/v1/chat/quick?page=" + Uri.EscapeDataString(page), (status, body) =>
            {
                if (status != 200) return;
                var list = new List<KeyValuePair<int, string>>();
                foreach (string p in ApiClient.JsonArrayItems(body, "phrases"))
                    list.Add(new KeyValuePair<int, string>(ApiClient.ExtractJsonInt(p, "id", -1), ApiClient.ExtractJsonString(p, "text")));
                Phrases[page] = list;
                Plugin.Log.LogInfo("[QUICKCHAT] page " + page + ": " + list.Count + " phrases");
            });
        }
    }
}
