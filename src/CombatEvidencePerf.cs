/*
 * Records frame times into a histogram of 100 µs bins, cuts them into 600-frame windows and logs
 * each window's p50, p99 and max, then a summary comparison. Frame must be called once per frame;
 * its first call reads the config lever, and nothing else runs unless the mode is menu or match.
 * Menu mode skips 300 out-of-room frames, then records two baseline windows and a third with a
 * forced delay. Match mode alternates windows while combat is live, setting
 * CombatEvidence.PerfSuspend on odd windows, and averages results by window parity. All state is
 * static and shared by both paths, and _done stops all work after the final report.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace CompetitiveRounds
{
    /// <summary>
    /// Development-only probe, off unless the hidden config lever CombatEvidencePerfProbe
    /// is set to "menu" or "match". "menu" runs the menu overhead measurement
    /// (A/A windows outside rooms and a planted 2 ms-per-frame control); "match" runs
    /// the alternating collectors on/off measurement inside a ranked game, which then
    /// keeps no combat record. Frames outside these modes touch nothing here.
    /// Nothing leaves the machine.
    /// </summary>
    internal static class CombatEvidencePerf
    {
        internal const string TAG = "[COMBAT-PERF]";
        internal const int PERF_WINDOW_CAP = 600;
        internal const int BIN_US = 100;
        /// <summary>
        /// Bins 0 to 999 each span 100 µs; the last bin collects every frame of 100,000 µs or more.
        /// </summary>
        internal const int BIN_CAP = 1001;
        internal const int WINDOWS_CAP = 16;
        internal const double PLANT_MS = 2.0;

        internal static string Mode => _mode;
        private static string _mode = "off";
        /// <summary>
        /// _bound makes Bind run at most once, even if it fails; _done latches after the final
        /// report.
        /// </summary>
        private static bool _bound, _on, _done;
        private static readonly int[] _bins = new int[BIN_CAP];
        private static int _frames, _window, _warm;
        private static long _maxUs;
        private static readonly long[] _p50 = new long[WINDOWS_CAP], _p99 = new long[WINDOWS_CAP], _max = new long[WINDOWS_CAP];
        private static readonly string[] _label = new string[WINDOWS_CAP];
        private static int _reported;
        /// <summary>
        /// Set by the first recorded suspended frame and never cleared in this class.
        /// </summary>
        internal static bool Contaminated;

        private static void Bind()
        {
            // Set before the try, so a failing config read is not retried every frame.
            _bound = true;
            try
            {
                var cfg = Plugin.ConfigFileForLevers;
                if (cfg == null) return;
                _mode = (cfg.Bind("Debug", "CombatEvidencePerfProbe", "off",
                    "Development only: frame-time windows for the combat evidence " +
                    "(menu: A/A and a planted 2 ms control, outside rooms; match: " +
                    "alternating collectors on/off inside a ranked game, which then " +
                    "keeps no combat record). Nothing is sent.").Value ?? "off").Trim().ToLowerInvariant();
                _on = _mode == "menu" || _mode == "match";
                if (_on) Plugin.Log.LogWarning(TAG + " probe on, mode " + _mode + ", windows of " +
                    PERF_WINDOW_CAP.ToString(CultureInfo.InvariantCulture) + " frames");
            }
            catch { _on = false; }
        }

        internal static void Frame()
        {
            if (!_bound) Bind();
            if (!_on || _done) return;
            // Seconds converted to whole microseconds, ignoring time scale: 0.0166 s becomes
            // 16,600.
            long us = (long)(Time.unscaledDeltaTime * 1e6);
            if (_mode == "menu") { MenuFrame(us); return; }
            MatchFrame(us);
        }

        private static void Add(long us)
        {
            if (us < 0) us = 0;
            // For example, 16,600 µs lands in bin 166, and 250,000 µs clamps into bin 1000.
            _bins[(int)Math.Min(us / BIN_US, BIN_CAP - 1)]++;
            _frames++;
            if (us > _maxUs) _maxUs = us;
        }

        private static long Quantile(double q)
        {
            if (_frames == 0) return 0;
            // Nearest-rank quantile: with 600 frames, q = 0.99 gives target 594. The loop sums bin
            // counts until 594 are covered and answers with that bin's midpoint, so results are
            // only as fine as one bin.
            long target = (long)Math.Ceiling(q * _frames);
            if (target < 1) target = 1;
            long run = 0;
            for (int b = 0; b < BIN_CAP; b++)
            {
                run += _bins[b];
                if (run >= target) return b * BIN_US + BIN_US / 2;
            }
            return _maxUs;
        }

        private static void Close(string label)
        {
            // Windows past the 16th are neither stored nor logged, but the counter still advances
            // and the histogram is still reset.
            if (_window < WINDOWS_CAP)
            {
                _label[_window] = label;
                _p50[_window] = Quantile(0.5);
                _p99[_window] = Quantile(0.99);
                _max[_window] = _maxUs;
                try
                {
                    Plugin.Log.LogInfo(TAG + " window " + (_window + 1).ToString(CultureInfo.InvariantCulture) + " " + label +
                        " frames=" + _frames.ToString(CultureInfo.InvariantCulture) +
                        " p50_us=" + _p50[_window].ToString(CultureInfo.InvariantCulture) +
                        " p99_us=" + _p99[_window].ToString(CultureInfo.InvariantCulture) +
                        " max_us=" + _max[_window].ToString(CultureInfo.InvariantCulture));
                }
                catch { }
            }
            // Advancing the window count is what moves MenuFrame and MatchFrame to their next
            // stage.
            _window++;
            Array.Clear(_bins, 0, BIN_CAP);
            _frames = 0;
            _maxUs = 0;
        }

        private static void Spin(double ms)
        {
            // Busy-waits for the given milliseconds in Stopwatch ticks; the iteration cap bounds
            // the loop if the clock stalls.
            long end = System.Diagnostics.Stopwatch.GetTimestamp() + (long)(ms / 1000.0 * System.Diagnostics.Stopwatch.Frequency);
            for (int i = 0; i < 100000000 && System.Diagnostics.Stopwatch.GetTimestamp() < end; i++) { }
        }

        private static void MenuFrame(long us)
        {
            bool inRoom = false;
            try { inRoom = PhotonNetwork.InRoom; } catch { }
            if (inRoom) return;       // wrong stage; the operator reaches the menu and sits
            // The first 300 out-of-room frames are discarded as warm-up.
            if (_warm < 300) { _warm++; return; }
            if (_window >= 3) { MenuReport(); _done = true; return; }
            // The spin lengthens this frame, so it shows up in the next frame's delta; across
            // window 2 this lifts the median by about 2 ms.
            if (_window == 2) Spin(PLANT_MS);
            Add(us);
            if (_frames >= PERF_WINDOW_CAP) Close(_window == 0 ? "AA1" : _window == 1 ? "AA2" : "PLANT");
        }

        private static void MenuReport()
        {
            long aa = Math.Abs(_p50[1] - _p50[0]);
            long aap99 = Math.Abs(_p99[1] - _p99[0]);
            // Example: p50s of 16,650, 16,750 and 18,750 give aa = 100 and plant = 2000, which
            // meets half of 2000 and exceeds aa, so detected is true.
            long plant = _p50[2] - Math.Max(_p50[0], _p50[1]);
            long planted = (long)(PLANT_MS * 1000);
            bool detected = plant >= planted / 2 && plant > aa;
            try
            {
                Plugin.Log.LogInfo(TAG + " A/A: |d p50|=" + aa.ToString(CultureInfo.InvariantCulture) +
                    "us |d p99|=" + aap99.ToString(CultureInfo.InvariantCulture) +
                    "us; longest hitch " + Math.Max(_max[0], _max[1]).ToString(CultureInfo.InvariantCulture) + "us");
                Plugin.Log.LogInfo(TAG + " planted control: " + planted.ToString(CultureInfo.InvariantCulture) +
                    "us per frame, p50 rise " + plant.ToString(CultureInfo.InvariantCulture) +
                    "us, detected=" + (detected ? "yes" : "no"));
                Plugin.Log.LogInfo(TAG + " menu run complete (collectors idle outside a game; the A/B in a ranked match remains)");
            }
            catch { }
        }

        private static void MatchFrame(long us)
        {
            bool live = false;
            try { live = CombatEvidence.Open && SeatEvidence.CombatLive(); } catch { }
            if (!live)
            {
                // Leaving combat clears the suspension so collectors are not left off.
                if (CombatEvidence.PerfSuspend) CombatEvidence.PerfSuspend = false;
                // A partial window is discarded rather than closed, so every stored window holds a
                // full 600 frames.
                if (_frames > 0) { _frames = 0; Array.Clear(_bins, 0, BIN_CAP); _maxUs = 0; }
                // Logs interim results only if a window closed since the last report.
                if (_window > 0 && _reported < _window) MatchReport();
                return;
            }
            // Even windows (0, 2, …) run with collectors on and are labelled A; odd windows
            // suspend them and are labelled B, giving eight of each over 16 windows.
            bool on = (_window & 1) == 1;
            CombatEvidence.PerfSuspend = on;
            if (on) Contaminated = true;
            Add(us);
            if (_frames >= PERF_WINDOW_CAP) Close(on ? "B" : "A");
            if (_window >= WINDOWS_CAP)
            {
                CombatEvidence.PerfSuspend = false;
                MatchReport();
                _done = true;
            }
        }

        private static void MatchReport()
        {
            long sOn = 0, sOff = 0, pOn = 0, pOff = 0, mOn = 0, mOff = 0;
            int nOn = 0, nOff = 0;
            // Integer division of these sums yields whole-microsecond averages; an empty side
            // reports 0.
            int k = Math.Min(_window, WINDOWS_CAP);
            for (int w = 0; w < k && w < WINDOWS_CAP; w++)
            {
                if ((w & 1) == 0) { sOff += _p50[w]; pOff += _p99[w]; mOff = Math.Max(mOff, _max[w]); nOff++; }
                else { sOn += _p50[w]; pOn += _p99[w]; mOn = Math.Max(mOn, _max[w]); nOn++; }
            }
            // Recording the window count keeps the not-live path from logging the same report on
            // every frame.
            _reported = _window;
            try
            {
                Plugin.Log.LogInfo(TAG + " A/B over " + nOff.ToString(CultureInfo.InvariantCulture) + "+" + nOn.ToString(CultureInfo.InvariantCulture) +
                    " windows: A p50/p99/max " + (nOff > 0 ? sOff / nOff : 0).ToString(CultureInfo.InvariantCulture) + "/" +
                    (nOff > 0 ? pOff / nOff : 0).ToString(CultureInfo.InvariantCulture) + "/" + mOff.ToString(CultureInfo.InvariantCulture) +
                    "us, B " + (nOn > 0 ? sOn / nOn : 0).ToString(CultureInfo.InvariantCulture) + "/" +
                    (nOn > 0 ? pOn / nOn : 0).ToString(CultureInfo.InvariantCulture) + "/" + mOn.ToString(CultureInfo.InvariantCulture) + "us");
            }
            catch { }
        }
    }
}
