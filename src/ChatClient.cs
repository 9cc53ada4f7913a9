using System;
using System.Collections;
using UnityEngine;

namespace CompetitiveRounds
{
    // The chat channel of the player's language, relayed by the mod's server: Connect polls it
    // for new messages and hands each to OnMessage. It runs only while data consent is granted.
    internal static class ChatClient
    {
        internal sealed class Message
        {
            internal int Id;
            internal string SteamId;
            internal string Name;
            internal string Text;
        }

        internal static Action<Message> OnMessage;
        internal static bool Connected { get; private set; }

        private static int _after;
        private static int _generation;
        private const float PollSeconds = 2f;

        internal static void Connect()
        {
            if (Connected || Plugin.Instance == null) return;
            Connected = true;
            _after = 0;
            Plugin.Log.LogInfo("[CHAT] connected (" + I18n.Locale + ")");
            Plugin.Instance.StartCoroutine(Listen(++_generation));
        }

        // A typed line to the channel; a line that can't go, or that the server refuses, says
        // why in a notification.
        internal static void Send(string text)
        {
            if (!Plugin.DataConsentGranted) { Refused(I18n.Tr("Chat needs data consent")); return; }
            Post("\"text\":\"" + ApiClient.JsonEscapeFull(text) + "\"", Refused);
        }

        private static void Refused(string why) => CompetitiveUI.ShowNotification(I18n.TrF("Chat: {0}", why), Color.white, 5f);

        // A line to the relay, named and in the player's language: a typed text or a quick-chat
        // id as its first member; refused hears a refusal in the player's words.
        internal static void Post(string member, Action<string> refused)
        {
            string body = "{" + member + ",\"name\":\"" + ApiClient.JsonEscapeFull(MatchTracker.LocalDisplayName)
                + "\",\"locale\":\"" + ApiClient.JsonEscapeFull(I18n.Locale) + "\"}";
            ApiClient.Post("/api/v1/chat", body, (status, resp) => { if (status != 200) refused(RefusalWords(resp)); });
        }

        // A refusal ServerTextRules knows in the player's language; one it does not know keeps
        // the server's own sentence (its detail), not the raw answer.
        internal static string RefusalWords(string resp)
        {
            string detail = ServerTextRules.Read(resp)?.Detail;
            return ServerTextRules.TrRefusal(resp) ?? (string.IsNullOrEmpty(detail) ? resp : I18n.Tr(detail));
        }

        // The language decides the channel: a change starts over on the new one.
        internal static void ResubscribeAndRefresh()
        {
            if (!Connected) return;
            Connected = false;
            Connect();
        }

        private static IEnumerator Listen(int generation)
        {
            while (Connected && generation == _generation)
            {
                if (!Plugin.DataConsentGranted)
                {
                    Connected = false;
                    Plugin.Log.LogInfo("[CHAT] disconnected: data consent is not granted");
                    yield break;
                }
                bool answered = false;
                ApiClient.Get("/api/v1/chat?locale=" + Uri.EscapeDataString(I18n.Locale) + "&after=" + _after, (status, body) =>
                {
                    answered = true;
                    if (status != 200 || generation != _generation) return;
                    foreach (string m in ApiClient.JsonArrayItems(body, "messages"))
                    {
                        var msg = new Message
                        {
                            Id = ApiClient.ExtractJsonInt(m, "id", 0),
                            SteamId = ApiClient.ExtractJsonString(m, "steam_id"),
                            Name = ApiClient.ExtractJsonString(m, "name"),
                            Text = ApiClient.ExtractJsonString(m, "text"),
                        };
                        if (msg.Id <= _after) continue;
                        _after = msg.Id;
                        try { OnMessage?.Invoke(msg); }
                        catch (Exception ex) { Plugin.Log.LogWarning("[CHAT] message handler: " + ex.Message); }
                    }
                });
                while (!answered) yield return null;
                yield return new WaitForSecondsRealtime(PollSeconds);
            }
        }
    }
}
