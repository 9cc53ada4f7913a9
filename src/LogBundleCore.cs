using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using HarmonyLib;
using Photon.Pun;
using ExitGames.Client.Photon;
using Sonigon;
using UnityEngine;

namespace CompetitiveRounds
{
    // Pure, Unity-free helpers for bounded log capture and bundle composition.
    internal static class LogBundleCore
    {
        // Read only this many chars off the head of an oversized file; the remainder
        // comes off the tail. Keeps a huge verbose BepInEx log from ballooning and is
        // cheap — no full-file read, no allocation of the file body.
        internal const int HEAD_KEEP_CHARS = 200000;

        // Marker token for a capped section. A grep for this finds every truncated
        // section in a support transfer without us parsing the whole bundle.
        internal const string CapMarkerTag = "[LOG-CAP]";

        // Clock-tick marker and cadence. One line every 60 real seconds.
        internal const string ClockTag = "[CLOCK]";
        internal const double CLOCK_PERIOD_SECONDS = 60.0;

        // Main-thread identity, captured by RegisterMainThread.
        private static int _mainThreadId;

        // Captures the calling thread's identity into `_mainThreadId`.
        internal static void RegisterMainThread()
        {
            // Must run on the main thread for MainThreadId to mean that thread; until then it
            // stays 0.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        internal static int MainThreadId { get { return _mainThreadId; } }

        // Returned in place of a file that exists but cannot be read.
        internal const string ReadUnavailable = "[log read unavailable]";
        private const int READ_ATTEMPTS = 2;

        // ---- File-bounded capture ---------------------------------------------

        // Bounded read of `path` as one string: the head and the tail of an oversized file,
        // joined by a cap marker.
        //
        // Contract: always returns a non-null string. A file that cannot be found returns
        // "" (absent); one that cannot be read after two attempts returns
        // "[log read unavailable]" but NEVER throws.
        internal static string ReadCapped(string path, int maxChars, int headChars = HEAD_KEEP_CHARS)
        {
            CapturedWindow captured = CaptureFile(path, maxChars, headChars, null);
            // CaptureFile has already fitted TailBudget to the cap, so rendering with it stays
            // within maxChars.
            return captured.Render(captured.TailBudget);
        }

        // Same, against a file length sampled by the caller.
        internal static string ReadCappedSnapshot(string path, long sampledLength,
            int maxChars, int headChars = HEAD_KEEP_CHARS)
        {
            CapturedWindow captured = CaptureFile(path, maxChars, headChars, sampledLength);
            return captured.Render(captured.TailBudget);
        }

        // Fixed result: the text whole if it fits the cap, otherwise empty.
        private static CapturedWindow FixedWindow(string text, int cap)
        {
            return new CapturedWindow
            {
                FixedText = text.Length <= cap ? text : "",
                Cap = cap,
            };
        }

        private static void RequireCaptured(bool captured)
        {
            // EndOfStreamException derives from IOException, so the retry loop in CaptureFile
            // catches it as a failed attempt.
            if (!captured) throw new EndOfStreamException();
        }

        // The only file open in the bundle path: one shared-read open, up to two
        // capture attempts.
        private static CapturedWindow CaptureFile(string path, int maxChars,
            int headChars, long? sample)
        {
            // A zero or negative cap yields an empty result with no file access.
            if (maxChars <= 0) return FixedWindow("", 0);
            try
            {
                // A missing file returns "" rather than the unavailable text, so absent and
                // unreadable stay distinguishable.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return FixedWindow("", maxChars);
                // FileShare.ReadWrite lets the game keep writing the log while it is read.
                using (var fs = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    // The caller's sampled length, else the current file length.
                    long sampled = sample ?? fs.Length;
                    for (int attempt = 0; attempt < READ_ATTEMPTS; attempt++)
                    {
                        try
                        {
                            CapturedWindow captured = CaptureAtLength(fs, sampled,
                                maxChars, headChars);
                            // A file shortened after sampling is retried. Growth stays sampled.
                            RequireCaptured(fs.Length >= sampled);
                            if (captured.FitFileCap()) return captured;
                            // A capture that cannot fit even with no tail is not retried, since
                            // rereading the same bytes gives the same result.
                            break; // over-cap even as pure head: marker-only fallback
                        }
                        catch (IOException) { }
                        catch (DecoderFallbackException) { }
                    }
                }
            }
            catch { }
            // FixedWindow returns "" if the cap is shorter than the unavailable text itself.
            return FixedWindow(ReadUnavailable, maxChars);
        }

        // Head plus tail of the first `sampledLength` bytes, each bounded by the cap.
        private static CapturedWindow CaptureAtLength(FileStream fs,
            long sampledLength, int maxChars, int headChars)
        {
            if (sampledLength < 0L) throw new EndOfStreamException();
            // The head gets at most half the cap. Example: cap 100000 and HEAD_KEEP_CHARS 200000
            // give head 50000.
            int head = Math.Max(0, Math.Min(headChars, maxChars / 2));
            var window = new CapturedWindow { Cap = maxChars, FileBytes = sampledLength };
            // Strict decoding throws DecoderFallbackException on invalid bytes, which the caller
            // treats as a failed attempt.
            var u8 = new UTF8Encoding(false, true); // BOM stripped explicitly below

            // Small file: read whole, split at the head size.
            if (sampledLength <= maxChars)
            {
                int bom;
                string whole = ReadWhole(fs, sampledLength, maxChars, out bom);
                int wholeSplit = PrefixEnd(whole, head);
                window.Head = whole.Substring(0, wholeSplit); window.Tail = whole.Substring(wholeSplit);
                // HeadBytes counts the stripped BOM so byte offsets in the cap marker match
                // positions in the file.
                window.HeadBytes = bom + Encoding.UTF8.GetByteCount(window.Head);
                window.TailStart = window.HeadBytes;
                return window;
            }

            // Large file: UTF-8 needs up to four bytes per output char; the +3 covers a
            // sequence cut at the boundary.
            int headBytes = (int)Math.Min(sampledLength, 4L * head + 3);
            byte[] headRaw = ReadExactly(fs, 0L, headBytes, sampledLength);
            int headEnd = Utf8BoundaryAtOrBefore(headRaw, headRaw.Length);
            // A whole-file head that ends mid-sequence is undecodable.
            if (headBytes == sampledLength && headEnd != headRaw.Length)
                throw new DecoderFallbackException();
            int bomBytes = HasUtf8Bom(headRaw, headEnd) ? 3 : 0;
            string headText = u8.GetString(headRaw, bomBytes, headEnd - bomBytes);
            int split = PrefixEnd(headText, head);
            window.Head = headText.Substring(0, split);
            window.HeadBytes = bomBytes + Encoding.UTF8.GetByteCount(window.Head);

            // The tail gets whatever the head left of the cap.
            int tailChars = Math.Max(0, maxChars - window.Head.Length);
            // The tail never reaches back into the head bytes. Example: 1000000 sampled bytes,
            // HeadBytes 60000 and tailChars 50000 give 200003 tail bytes starting at 799997.
            int tailBytes = (int)Math.Min(sampledLength - window.HeadBytes, 4L * tailChars + 3);
            long tailStart = sampledLength - tailBytes;
            byte[] raw = ReadExactly(fs, tailStart, tailBytes, sampledLength);
            // Skip continuation bytes of a sequence cut at the tail start.
            int off = 0;
            while (off < raw.Length && off < 3 && (raw[off] & 0xC0) == 0x80) off++;
            string all = u8.GetString(raw, off, raw.Length - off);
            int tailOff = SuffixStart(all, tailChars);
            window.Tail = all.Substring(tailOff);
            // TailStart is the file byte offset of the first kept tail char, used to size the
            // omitted gap in the marker.
            window.TailStart = tailStart + off
                + Encoding.UTF8.GetByteCount(all.Substring(0, tailOff));
            return window;
        }

        private static int PrefixEnd(string text, int chars)
        {
            int index = 0;
            // A surrogate pair counts as one char and is never split, so the prefix may be longer
            // than chars UTF-16 units.
            for (int n = 0; index < text.Length && n < Math.Max(0, chars); n++)
            {
                if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length
                    && char.IsLowSurrogate(text[index + 1])) index += 2;
                else index++;
            }
            return index;
        }

        private static int SuffixStart(string text, int chars)
        {
            int index = Math.Max(0, text.Length - Math.Max(0, chars));
            // Moving one unit forward keeps a low surrogate from being separated from its high
            // half; the suffix may then be one unit short.
            if (index > 0 && index < text.Length && char.IsHighSurrogate(text[index - 1])
                && char.IsLowSurrogate(text[index]))
            {
                index++;
            }
            return index;
        }

        internal static string CapMarkerLine(long omitFrom, long omitTo, long fileBytes, int cap)
        {
            // Example: omitFrom 1000, omitTo 5000 in an 8000-byte file gives 4000 bytes omitted,
            // first 1000 and last 3000 kept.
            return string.Format(CultureInfo.InvariantCulture,
                "{0} omitted bytes {1} to {2} ({3} bytes) of a {4}-byte file; "
                + "kept the first {1} and the last {5} bytes (cap {6})",
                CapMarkerTag, omitFrom, omitTo, omitTo - omitFrom, fileBytes,
                fileBytes - omitTo, cap);
        }

        // Whole read: exact `sampledLength` bytes, strict UTF-8, one leading BOM stripped
        // and counted. Short read / error throws.
        private static string ReadWhole(FileStream fs, long sampledLength, int maxChars,
            out int bom)
        {
            // The caller has ensured sampledLength is at most maxChars, so the cast cannot
            // overflow.
            byte[] raw = ReadExactly(fs, 0L, (int)sampledLength, sampledLength);
            bom = HasUtf8Bom(raw, raw.Length) ? 3 : 0;
            var u8 = new UTF8Encoding(false, true);
            return u8.GetString(raw, bom, raw.Length - bom);
        }

        private static byte[] ReadExactly(FileStream fs, long offset, int count,
            long sampledLength)
        {
            // Written as offset > sampledLength - count so offset + count cannot overflow.
            if (offset < 0L || count < 0 || offset > sampledLength - count)
                throw new EndOfStreamException();
            var buffer = new byte[count];
            fs.Position = offset;
            int index = 0;
            while (index < count)
            {
                int n = fs.Read(buffer, index, count - index);
                // End of stream before count bytes leaves index short, and RequireCaptured then
                // throws.
                if (n <= 0) break;
                index += n;
            }
            RequireCaptured(index == count);
            return buffer;
        }

        // End (exclusive) index of the longest whole-sequence prefix of b[0..end).
        // Lookback at most 3 continuations (4-byte sequences max) so adversarial
        // continuation-heavy input is still O(1).
        internal static int Utf8BoundaryAtOrBefore(byte[] b, int end)
        {
            if (end <= 0) return 0;
            if (end > b.Length) end = b.Length;
            int j = end - 1;
            int c = 0;
            // Stopping at index 0 means a buffer made only of continuation bytes treats b[0] as
            // the lead.
            while (j > 0 && c < 3 && (b[j] & 0xC0) == 0x80) { j--; c++; }
            byte lead = b[j];
            int len =
                (lead & 0x80) == 0x00 ? 1
              : (lead & 0xE0) == 0xC0 ? 2
              : (lead & 0xF0) == 0xE0 ? 3
              : (lead & 0xF8) == 0xF0 ? 4
              : 1;
            // Example: end 10 with a 3-byte lead at index 8 returns 8, dropping the incomplete
            // sequence.
            if (j + len > end) return j; // last sequence is incomplete — keep it next time
            return end;
        }

        // True when the buffer starts with the UTF-8 signature EF BB BF.
        private static bool HasUtf8Bom(byte[] b, int len)
        {
            return len >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
        }

        // ---- Bundle composition -----------------------------------------------

        // Captures the three logs, assembles them with the audio snapshot and scrubs the
        // result; the tails shrink over up to eight passes until the bundle fits `totalCap`.
        // A failed scrub withholds the bundle.
        internal static string Compose(string bepPath, string bepPrevPath, string uniPath,
            string audioSnapshot, int capBep, int capBepPrev, int capUni, int totalCap,
            ScrubFn scrub, ComposeInfo info)
        {
            if (info == null) info = new ComposeInfo();
            info.ThreadId = Thread.CurrentThread.ManagedThreadId;
            // Index order is prev, current, Unity; the assemble delegate and PrevCapUsed depend on
            // windows[0] being the previous log.
            var windows = new CapturedWindow[]{ CaptureFile(bepPrevPath, capBepPrev, HEAD_KEEP_CHARS, null),
                CaptureFile(bepPath, capBep, HEAD_KEEP_CHARS, null), CaptureFile(uniPath, capUni, HEAD_KEEP_CHARS, null)};
            int previousTailBudget = windows[0].TailBudget;
            Func<bool, string> assemble = delegate(bool headsOnly) {
                return Assemble(bepPath, bepPrevPath, uniPath, audioSnapshot,
                    windows[1].Render(headsOnly ? 0 : windows[1].TailBudget),
                    windows[0].Render(headsOnly ? 0 : windows[0].TailBudget),
                    windows[2].Render(headsOnly ? 0 : windows[2].TailBudget), capBep, capBepPrev, capUni);
            };
            string body = null;
            string headsBody = null;
            int replacements = 0;
            for (int pass = 1; pass <= 8; pass++)
            {
                info.Attempts = pass;
                // A null result from scrub means the scrub failed; the bundle is then withheld,
                // never sent unscrubbed.
                body = scrub(assemble(false), out replacements);
                if (body == null) break;
                // PrevCapUsed is the previous-log cap less the tail chars trimmed from it so far.
                info.PrevCapUsed = capBepPrev - (previousTailBudget - windows[0].TailBudget);
                if (body.Length <= totalCap) break;
                if (headsBody == null)
                {
                    int ignored;
                    // The heads-only body is the smallest bundle possible; it is built once and
                    // reused as the floor.
                    headsBody = scrub(assemble(true), out ignored);
                    if (headsBody == null) { body = null; break; }
                }
                if (headsBody.Length > totalCap || pass == 8)
                {
                    info.Scrubbed = -1;
                    info.Diagnostic = "[LOG-SCRUB] log bundle withheld: required heads exceed the sender cap";
                    const string held = "[log bundle withheld: required heads exceed the sender cap]";
                    // The withheld notice is returned only if it fits the cap, otherwise "".
                    return totalCap >= held.Length ? held : "";
                }
                // Share of the tail text that fits. Example: totalCap 1000, heads 400, body 1600
                // gives fit 0.5.
                double fit = (double)(totalCap - headsBody.Length) / (body.Length - headsBody.Length);
                for (int i = 0; i < windows.Length; i++)
                {
                    int budget = windows[i].TailBudget;
                    // Each tail shrinks by at least one char per pass. Pass 7 drops all tails, so
                    // pass 8 sends heads only.
                    int next = pass == 7
                        ? 0 : Math.Min(Math.Max(0, budget - 1), (int)(budget * fit));
                    windows[i].FitFileCap(next);
                }
            }
            if (body == null)
            {
                info.Scrubbed = -1;
                info.Diagnostic = "[LOG-SCRUB] scrub failed — log bundle withheld rather than sent unscrubbed";
                return "[log bundle withheld: the local-path scrub failed on this machine]";
            }
            info.Scrubbed = replacements;
            info.Diagnostic = string.Format(
                "[LOG-SCRUB] bundle {0:N0} chars, {1} local-identity replacement(s)",
                body.Length, replacements);
            return body;
        }

        // One StringBuilder for the whole bundle text.
        private static string Assemble(
            string bepPath, string bepPrevPath, string uniPath, string audioSnapshot,
            string bep, string bepPrev, string uni, int capBep, int capBepPrev, int capUni)
        {
            var sb = new StringBuilder(
                (bep?.Length ?? 0) + (bepPrev?.Length ?? 0) + (uni?.Length ?? 0)
                + (audioSnapshot?.Length ?? 0) + 2048);
            if (!string.IsNullOrEmpty(bepPrev))
            {
                sb.AppendLine(string.Format(
                    "===== BepInEx LogOutput-prev.log [{0}]  ({1:N0} chars, cap {2:N0}) =====",
                    bepPrevPath, bepPrev.Length, capBepPrev));
                sb.AppendLine(bepPrev);
                sb.AppendLine();
            }
            sb.AppendLine(string.Format(
                "===== BepInEx LogOutput.log [{0}]  ({1:N0} chars, cap {2:N0}) =====",
                bepPath ?? "(path unknown)", bep == null ? 0 : bep.Length, capBep));
            sb.AppendLine(string.IsNullOrEmpty(bep) ? "(not found)" : bep);
            sb.AppendLine();
            sb.AppendLine(string.Format(
                "===== Unity Player.log [{0}]  ({1:N0} chars, cap {2:N0}) =====",
                uniPath ?? "(path unknown)", uni == null ? 0 : uni.Length, capUni));
            sb.AppendLine(string.IsNullOrEmpty(uni) ? "(not found)" : uni);
            sb.AppendLine();
            sb.AppendLine("===== audio self-check (at submit) =====");
            sb.AppendLine(audioSnapshot ?? "(audio self-check not captured)");
            return sb.ToString();
        }

        // Results of one Compose run.
        internal sealed class ComposeInfo
        {
            internal int Scrubbed;
            internal string Diagnostic;
            internal int ThreadId;
            internal int PrevCapUsed;
            internal int Attempts;
        }

        // Bounded walk of event dictionary -> transforms -> holders -> voices, counting the
        // non-null voice slots and the live ones. `visitLimit` and `elapsedLimitTicks` bound
        // the walk; any overrun or exception returns false.
        internal static bool TryCountVoicesBounded(IDictionary eventDict, Func<object, IDictionary> transformsOf,
            Func<object, Array> holdersOf, Func<object, Array> voicesOf,
            Func<object, bool> voiceIsLive, int visitLimit, long elapsedLimitTicks,
            Func<long> elapsedTicks, out int active, out int slots)
        {
            active = 0; slots = 0;
            // Invalid input or a zero limit returns false with both counts 0.
            if (eventDict == null || visitLimit <= 0 || elapsedLimitTicks <= 0) return false;
            int visits = 0;
            Func<bool> withinTime = () => elapsedTicks() < elapsedLimitTicks;
            // Every visit counts toward the limit, including the one that fails it.
            Func<bool> visit = () => visits++ < visitLimit && withinTime();
            try
            {
                int hot = 0, sl = 0;
                if (!withinTime()) return false;
                foreach (DictionaryEntry ev in eventDict)
                {
                    if (!visit()) return false;
                    var trManaged = ev.Value != null ? transformsOf(ev.Value) : null;
                    if (!withinTime()) return false;
                    if (trManaged == null) continue;
                    foreach (DictionaryEntry br in trManaged)
                    {
                        if (!visit()) return false;
                        var holdersArr = br.Value != null ? holdersOf(br.Value) : null;
                        if (!withinTime()) return false;
                        if (holdersArr == null) continue;
                        for (int i = 0; i < holdersArr.Length; i++)
                        {
                            if (!visit()) return false;
                            var h = holdersArr.GetValue(i);
                            var voices = h != null ? voicesOf(h) : null;
                            if (!withinTime()) return false;
                            if (voices == null) continue;
                            for (int j = 0; j < voices.Length; j++)
                            {
                                if (!visit()) return false;
                                var v = voices.GetValue(j);
                                if (v == null) continue;
                                sl++;                       // count every non-null slot
                                if (voiceIsLive(v)) hot++;
                                if (!withinTime()) return false;
                            }
                        }
                    }
                }
                if (!withinTime()) return false;
                // Counts are published only after a complete walk, so a false return always leaves
                // them 0.
                active = hot; slots = sl;
                return true;
            }
            catch { return false; }
        }

        internal delegate string ScrubFn(string text, out int replacements);

        // ---- Submission state -------------------------------------------------

        // Submission interlock: one request pending at a time.
        internal sealed class PendingSubmission
        {
            private bool _pending;

            // True when a new build may be offered.
            internal bool CanSubmit
            {
                get { return !_pending; }
            }

            internal string Status { get; private set; } = "";

            // Returns false when a request is already pending; the status is refreshed
            // either way.
            internal bool Begin(string pendingStatus)
            {
                // The status is updated even when the request is rejected as already pending.
                Status = pendingStatus ?? "";
                if (_pending) return false;
                _pending = true;
                return true;
            }

            // Clears the status; no-op while a request is pending.
            internal void Reopen()
            {
                // A pending request's status is kept until Answer or BuildFailure replaces it.
                if (_pending) return;
                Status = "";
            }

            // Completes the pending request with its status.
            internal void Answer(string status)
            {
                _pending = false;
                Status = status ?? "";
            }

            // A failed build completes the request the same way.
            internal void BuildFailure(string status)
            {
                Answer(status);
            }
        }

        // Clock-tick decision: tick on the first call and once per period, and re-arm
        // immediately on a backward step (now < lastAt).
        internal static bool ClockDue(double now, double lastAt)
        {
            // Example: lastAt 100 ticks at now 160 but not at 159.9; lastAt -1 means never ticked.
            return lastAt < 0.0 || now - lastAt >= CLOCK_PERIOD_SECONDS || now < lastAt;
        }

        // The marker line: UTC wall time, seconds since startup, and the Photon server
        // offset only when connected.
        internal static string FormatClockLine(DateTime utcNow, double realtimeSinceStartup,
            bool photonConnected, int photonServerMs, int localTickMs)
        {
            var sb = new StringBuilder(160);
            sb.Append(ClockTag)
              .Append(" utc=")
              .Append(utcNow.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                  CultureInfo.InvariantCulture))
              .Append(" rt=")
              .Append(realtimeSinceStartup.ToString("F3", CultureInfo.InvariantCulture));
            if (photonConnected)
            {
                // Both counters are int millisecond clocks that wrap, so the difference is taken
                // unchecked and wraps instead of throwing.
                int offset = unchecked(photonServerMs - localTickMs);
                sb.Append(" photon_server_ms=")
                  .Append(photonServerMs.ToString(CultureInfo.InvariantCulture))
                  .Append(" photon_offset_ms=")
                  .Append(offset.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(" photon=offline");
            }
            return sb.ToString();
        }
        private sealed class CapturedWindow
        {
            internal string Head = ""; internal string Tail = "";
            internal string FixedText; // null renders Head+Tail; else the fixed result
            internal long HeadBytes, TailStart, FileBytes;
            internal int Cap, TailBudget;

            internal string Render(int tailChars)
            {
                if (FixedText != null) return FixedText;
                int off = LogBundleCore.SuffixStart(Tail, tailChars);
                long covered = TailStart + Encoding.UTF8.GetByteCount(Tail.Substring(0, off));
                // A tail that starts right where the head ends leaves no gap, so no marker is
                // written.
                if (covered == HeadBytes) return Head + Tail.Substring(off);
                // Adds a newline if needed so the marker starts on its own line.
                string lead = Head.Length > 0 && Head[Head.Length-1] != '\n' ? "\n" : "";
                return Head + lead + LogBundleCore.CapMarkerLine(HeadBytes, covered, FileBytes, Cap)
                    + "\n" + Tail.Substring(off);
            }

            internal bool FitFileCap() { return FitFileCap(Tail.Length); }
            internal bool FitFileCap(int tailChars)
            {
                TailBudget = Math.Min(Tail.Length, Math.Max(0, tailChars));
                for (int i = 0; i < 8; i++)
                {
                    // Rendering includes the marker, whose length varies with the offsets, so the
                    // excess is measured rather than computed.
                    int excess = Render(TailBudget).Length - Cap;
                    if (excess <= 0) return true;
                    if (TailBudget == 0) return false;
                    // Cuts the tail by the measured excess; at most eight rounds, then falls back
                    // to no tail.
                    TailBudget = Math.Max(0, TailBudget - excess);
                }
                TailBudget = 0;
                return Render(0).Length <= Cap;
            }
        }
        internal sealed class ReadRequestLatch
        {
            private bool _requested;
            internal void Request() { _requested = true; }
            internal T Pump<T>(OffMainJob<T> job, Func<bool> dispatch,
                out int workerThreadId) where T : class
            {
                var finished = job.TakeFinished(out workerThreadId);
                // The request stays set when the job is busy or dispatch fails, so a later Pump
                // retries it.
                if (_requested && !job.Busy && dispatch()) _requested = false;
                return finished;
            }
        }
        internal sealed class OffMainJob<T> where T : class
        {
            private readonly object _gate = new object();
            private T _ready;
            private int _readyThreadId;
            private bool _busy;
            internal bool Busy { get { return _busy; } }

            internal bool Start(string name, Func<T> work, Func<Exception, T> onError)
            {
                // _busy is cleared only by TakeFinished once a result is posted, or here when the
                // thread fails to start.
                if (_busy) return false;
                _busy = true;
                var t = new Thread(() =>
                {
                    int id = Thread.CurrentThread.ManagedThreadId;
                    T result;
                    try { result = work(); }
                    catch (Exception e)
                    {
                        try { result = onError(e); } catch { result = null; }
                    }
                    // Result and thread id are posted together under the lock, so a reader never
                    // sees one without the other.
                    lock (_gate) { _ready = result; _readyThreadId = id; }
                });
                t.IsBackground = true;
                t.Name = name;
                try { t.Start(); }
                catch { _busy = false; return false; }
                return true;
            }

            internal T TakeFinished(out int workerThreadId)
            {
                workerThreadId = 0;
                if (!_busy) return null;
                T finished;
                bool complete;
                lock (_gate)
                {
                    // Managed thread ids are nonzero, so a nonzero id marks a finished job even
                    // when its result is null.
                    complete = _readyThreadId != 0;
                    finished = _ready;
                    workerThreadId = _readyThreadId;
                    _ready = null;
                    _readyThreadId = 0;
                }
                if (complete) _busy = false;
                return finished;
            }
        }
    }

    internal static class LogClock
    {
        private static double _lastAt = -1.0;

        internal static void Tick()
        {
            double now = UnityEngine.Time.realtimeSinceStartup;
            // Only the main-thread Unity clock drives the tick.
            if (!LogBundleCore.ClockDue(now, _lastAt)) return;
            _lastAt = now;
            bool photonConnected = false;
            int serverMs = 0;
            int localMs = Environment.TickCount;
            try
            {
                photonConnected = PhotonNetwork.IsConnectedAndReady
                    && !PhotonNetwork.OfflineMode;
                if (photonConnected)
                {
                    serverMs = PhotonNetwork.ServerTimestamp;
                    // The local tick is re-read right after the server timestamp so the offset
                    // pairs two nearly simultaneous readings.
                    localMs = Environment.TickCount;
                }
            }
            catch { photonConnected = false; }
            Plugin.Log.LogInfo(LogBundleCore.FormatClockLine(
                DateTime.UtcNow, now, photonConnected, serverMs, localMs));
        }
    }
}
