using System;
using UnityEngine;

namespace CompetitiveRounds
{
    // The queue view: a row per queue (ranked, 2v2, 1v2, FFA) with its state and Join or Leave,
    // and the queue counts the host behaviour fetches while the menu is open. The rows are
    // painted again whenever what they show changes.
    internal static partial class NativeUI
    {
        internal const int QueueTab = 1;

        private sealed class QueueRow
        {
            internal string Mode, Label;
            internal Func<bool> Polling;
            internal Func<string> Status;
            internal Func<string, bool> Join;
            internal Action<string> Leave;
            // The row's text and button while the view shows.
            internal object Text;
            internal GameObject Button;
        }

        // Ranked is the player's standing toggle (RankedEnabled), so its Join and Leave set it too.
        private static readonly QueueRow[] QueueRows =
        {
            new QueueRow { Mode = "ranked", Label = "Ranked 1v1", Polling = () => ApiClient.IsQueuePolling, Status = () => "",
                Join = sid => SetRanked(sid, true), Leave = sid => SetRanked(sid, false) },
            new QueueRow { Mode = "team", Label = "2v2", Polling = () => ApiClient.IsTeamQueuePolling, Status = () => "",
                Join = ApiClient.TeamJoinQueue, Leave = ApiClient.LeaveQueue },
            new QueueRow { Mode = "ovt", Label = "1v2", Polling = () => ApiClient.IsOvtQueuePolling, Status = () => ApiClient.OvtQueueStatus,
                Join = ApiClient.OvtJoinQueue, Leave = ApiClient.OvtLeaveQueue },
            new QueueRow { Mode = "ffa", Label = "FFA", Polling = () => ApiClient.IsFfaQueuePolling, Status = () => ApiClient.FfaQueueStatus,
                Join = ApiClient.FfaJoinQueue, Leave = sid => ApiClient.FfaLeaveQueue(sid, "player_left") },
        };

        private static object _queueCounts;
        private static object _queueStatus;
        private static string _queueLine = "";
        private static string _queuePainted;

        private static bool SetRanked(string sid, bool on)
        {
            Plugin.RankedEnabled.Value = on;
            ApiClient.ToggleRanked(sid, on);
            return ApiClient.IsQueuePolling == on;
        }

        // The menu's panel with the view's title; the views place their rows over it.
        private static GameObject ViewPanel(string title)
        {
            float left = (Screen.width - RowWidth) / 2f;
            GameObject panel = UIFactory.CreatePanel("Panel", _root.transform, C_PANEL);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(RowWidth + 40f, Screen.height - 40f);
            panel.transform.position = new Vector3(left - 20f, 20f, 0f);
            UIFactory.CreateText("Title", panel.transform, title, 26f, C_TEXT, 0, new Vector2(RowWidth, 40f));
            return panel;
        }

        // A view opened from the settings: its way back to them, and Close.
        private static void BackButtons()
        {
            float left = (Screen.width - RowWidth) / 2f;
            GameObject settings = UIFactory.CreateButton("Settings", _root.transform, I18n.Tr("Settings"), 16f, C_TEXT, C_ROW,
                () => Open(SettingsTab), new Vector2(160f, RowHeight));
            settings.transform.position = new Vector3(left, 40f, 0f);
            GameObject close = UIFactory.CreateButton("Close", _root.transform, I18n.Tr("Close"), 16f, C_TEXT, C_ROW,
                Close, new Vector2(160f, RowHeight));
            close.transform.position = new Vector3(left + RowWidth - 160f, 40f, 0f);
        }

        private static void OpenQueues()
        {
            foreach (Transform child in _root.transform) UnityEngine.Object.Destroy(child.gameObject);
            _queueLine = "";
            ViewPanel(I18n.Tr("Queues"));
            float left = (Screen.width - RowWidth) / 2f;
            float top = Screen.height - 80f;
            _queueCounts = UIFactory.CreateText("QueueCounts", _root.transform, "", 18f, C_TEXT, 0, new Vector2(RowWidth, RowHeight));
            if (_queueCounts is Component counts) counts.transform.position = new Vector3(left, top, 0f);
            _queueStatus = UIFactory.CreateText("QueueStatus", _root.transform, "", 16f, C_TEXT, 0, new Vector2(RowWidth, RowHeight), true);
            if (_queueStatus is Component status) status.transform.position = new Vector3(left, top - RowHeight - 4f, 0f);
            // The rows are placed as the settings rows are, so a click lands on its own button; a
            // paint changes their words and leaves them in place.
            float y = top - 2f * (RowHeight + 4f) - 12f;
            foreach (QueueRow q in QueueRows)
            {
                GameObject row = UIFactory.CreatePanel("Queue_" + q.Mode, _root.transform, C_ROW);
                ((RectTransform)row.transform).sizeDelta = new Vector2(RowWidth, RowHeight);
                row.transform.position = new Vector3(left, y, 0f);
                q.Text = UIFactory.CreateText("Queue_" + q.Mode + "Text", row.transform, "", 18f, C_TEXT, 0, new Vector2(RowWidth - 140f, RowHeight));
                QueueRow target = q;
                q.Button = UIFactory.CreateButton("QueueJoin_" + q.Mode, _root.transform, "", 16f, C_TEXT, C_FOCUS,
                    () => PressQueue(target), new Vector2(120f, RowHeight));
                q.Button.transform.position = new Vector3(left + RowWidth - 120f, y, 0f);
                y -= RowHeight + 4f;
            }
            BackButtons();
            PaintQueues();
            Plugin.Log.LogInfo("[UI] queues opened");
        }

        // A row's state: the server's word for the 1v2 and FFA queues, else whether it polls.
        private static string QueueState(QueueRow q)
        {
            string status = q.Status();
            return I18n.Tr(!string.IsNullOrEmpty(status) ? status : q.Polling() ? "queued" : "not queued");
        }

        private static string QueueSignature()
        {
            var sb = new System.Text.StringBuilder(_queueLine).Append('|').Append(ApiClient.QueueCount).Append('|').Append(ApiClient.TeamQueueCount);
            foreach (QueueRow q in QueueRows) sb.Append('|').Append(q.Polling()).Append(q.Status());
            return sb.ToString();
        }

        // Every frame while the view shows: what the rows show changed since they were painted.
        private static void TickQueues()
        {
            if (_tab == QueueTab && QueueSignature() != _queuePainted) MarkDirty();
        }

        private static void PaintQueues()
        {
            _queuePainted = QueueSignature();
            foreach (QueueRow q in QueueRows)
            {
                bool leave = q.Polling();
                UIFactory.SetTextRaw(q.Text, I18n.Tr(q.Label) + "   " + QueueState(q));
                q.Button.name = (leave ? "QueueLeave_" : "QueueJoin_") + q.Mode;
                UIFactory.SetTextRaw(UIFactory.GetButtonText(q.Button), I18n.Tr(leave ? "Leave" : "Join"));
            }
            UIFactory.SetTextRaw(_queueCounts, I18n.TrF("Queued now: ranked {0}, 2v2 {1}", ApiClient.QueueCount, ApiClient.TeamQueueCount));
            UIFactory.SetTextRaw(_queueStatus, _queueLine);
        }

        // A row's button leaves the queue it polls, else joins it.
        private static void PressQueue(QueueRow q)
        {
            string sid = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(sid)) return;
            bool leave = q.Polling();
            if (leave) q.Leave(sid);
            else if (!q.Join(sid)) _queueLine = I18n.Tr("Joining a queue needs data consent (Settings: Data consent)");
            else _queueLine = "";
            Plugin.Log.LogInfo("[UI] queue " + q.Mode + (leave ? " leave" : " join") + " pressed");
            MarkDirty();
        }

        // The settings row "Leave every queue": every queue's own leave, whether or not it is in.
        internal static void LeaveEveryQueue()
        {
            string sid = MatchTracker.LocalSteamId;
            if (string.IsNullOrEmpty(sid)) return;
            foreach (QueueRow q in QueueRows) q.Leave(sid);
        }
    }
}
