/*
 * Detects stalls in an inbound queue from sampled depths and formats at most one log line per
 * stall. The caller feeds depth samples to OnDepth, frame times to OnFrame while a stall is open,
 * and calls Flush at the end; a snapshot delegate supplies per-actor batch counters so Close can
 * tell which remote streams stopped advancing. Game totals are cleared by ResetGame, the per-room
 * line cap only by ResetRoom.
 */
using System;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds;

internal sealed class InboundStallCore
{
    /// <summary>
    /// Fills both arrays with actor ids and their batch counters and returns how many entries were
    /// written; callers clamp the result to 0..MAX_STREAMS.
    /// </summary>
    internal delegate int StreamSnapshot(int[] actors, long[] batches);

    // The inbound queue bound and its hysteresis band.
    internal const int QUEUE_BOUND = 48;
    internal const int LOW_MARK = 24;

    internal const long MIN_STALL_MS = 1000L;
    internal const int FRAME_OK_MS = 50;
    internal const int MAX_LINES_PER_ROOM = 8;
    internal const int MAX_STREAMS = 16;

    /// <summary>
    /// Depths inside [_bandFloor, _bandFloor + _bandWidth] cannot change state: the band is [0,24]
    /// when idle, [25,48] while rising below the bound, and [49,_peak] while a stall is open.
    /// </summary>
    int _bandFloor;
    uint _bandWidth = 24;
    bool _rising;
    long _riseStartMs;
    bool _open;
    long _openMs;
    int _peak;
    int _frames;
    int _worstFrameMs;
    int _openStreams;
    readonly int[] _openActors = new int[MAX_STREAMS]; readonly long[] _openBatches = new long[MAX_STREAMS];
    readonly int[] _closeActors = new int[MAX_STREAMS]; readonly long[] _closeBatches = new long[MAX_STREAMS];

    internal int GameStalls { get; private set; }
    internal long GameLongestMs { get; private set; }
    internal int GameFrameExcluded { get; private set; }
    internal int GameSuppressed { get; private set; }

    /// <summary>
    /// The unsigned cast folds both limits into one compare: with floor 0 and width 24, depth 30
    /// gives 30 &gt; 24, and depth -1 wraps to a huge value, so both need the slow path.
    /// </summary>
    internal bool Wants(int depth) => (uint)(depth - _bandFloor) > _bandWidth;

    internal string OnDepth(int depth, long nowMs, StreamSnapshot snap, int game, int terminalFrameMs = 0)
    {
        if ((uint)(depth - _bandFloor) <= _bandWidth) return null;
        return Slow(depth, nowMs, snap, game, terminalFrameMs);
    }

    string Slow(int depth, long nowMs, StreamSnapshot snap, int game, int terminalFrameMs)
    {
        string line = null;
        // Dropping to LOW_MARK or below ends the rise and restores the idle band, closing a stall
        // if depth fell straight from above the bound.
        if (depth <= LOW_MARK)
        {
            if (_open) line = Close(nowMs, snap, game, openAtEnd: false, terminalFrameMs);
            _rising = false;
            _bandFloor = 0;
            _bandWidth = 24;
            return line;
        }
        if (!_rising) { _rising = true; _riseStartMs = nowMs; }
        _bandFloor = 25;
        _bandWidth = 23;
        // Example: depth 60 opens a stall with band [49,60]; 55 then takes the fast path, 70
        // widens the band to [49,70], and 40 closes the stall while riseMs still counts from the
        // first depth above 24.
        if (depth > QUEUE_BOUND)
        {
            if (!_open)
            {
                _open = true;
                _openMs = nowMs;
                _peak = depth;
                _frames = 0;
                _worstFrameMs = 0;
                _openStreams = 0;
                try
                {
                    if (snap != null)
                        _openStreams = Math.Min(MAX_STREAMS, Math.Max(0, snap(_openActors, _openBatches)));
                }
                catch { _openStreams = 0; }
            }
            else if (depth > _peak) _peak = depth;
            _bandFloor = 49;
            _bandWidth = (uint)(_peak - _bandFloor);
        }
        else if (_open) line = Close(nowMs, snap, game, openAtEnd: false, terminalFrameMs);
        return line;
    }

    internal void OnFrame(int frameMs)
    {
        if (!_open) return;
        _frames++;
        if (frameMs > _worstFrameMs) _worstFrameMs = frameMs;
    }

    internal bool Open => _open;

    internal string Flush(long nowMs, StreamSnapshot snap, int game, int terminalFrameMs = 0)
    {
        string line = _open ? Close(nowMs, snap, game, openAtEnd: true, terminalFrameMs) : null;
        _rising = false;
        _bandFloor = 0;
        _bandWidth = 24;
        return line;
    }

    string Close(long nowMs, StreamSnapshot snap, int game, bool openAtEnd, int terminalFrameMs)
    {
        _open = false;
        long durMs = nowMs - _openMs;
        // A stall of one second or less is dropped uncounted; one whose worst frame reached 50 ms
        // is counted only as frame-excluded and yields no line.
        if (durMs <= MIN_STALL_MS) return null;
        if (terminalFrameMs > _worstFrameMs) _worstFrameMs = terminalFrameMs;
        if (_worstFrameMs >= FRAME_OK_MS)
        {
            GameFrameExcluded++;
            return null;
        }
        GameStalls++;
        if (durMs > GameLongestMs) GameLongestMs = durMs;
        int streams = 0, stopped = 0;
        try
        {
            int n = snap != null ? Math.Min(MAX_STREAMS, Math.Max(0, snap(_closeActors, _closeBatches))) : 0;
            // A stream counts as stopped when its actor is missing from the closing snapshot or
            // its counter did not grow; a throwing snapshot keeps the counts reached so far.
            for (int i = 0; i < _openStreams; i++)
            {
                streams++;
                bool advanced = false;
                for (int j = 0; j < n; j++)
                    if (_closeActors[j] == _openActors[i]) { advanced = _closeBatches[j] > _openBatches[i]; break; }
                if (!advanced) stopped++;
            }
        }
        catch { }
        // The cap is checked after the stall is counted, so suppressed stalls still appear in the
        // game totals.
        if (_roomLines >= MAX_LINES_PER_ROOM)
        {
            GameSuppressed++;
            return null;
        }
        _roomLines++;
        return new StringBuilder(200).Append("[NET-STALL] game=").Append(game.ToString(CultureInfo.InvariantCulture))
            .Append(" n=").Append(GameStalls.ToString(CultureInfo.InvariantCulture))
            .Append(" durMs=").Append(durMs.ToString(CultureInfo.InvariantCulture))
            .Append(" riseMs=").Append((nowMs - _riseStartMs).ToString(CultureInfo.InvariantCulture))
            .Append(" peakQ=").Append(_peak.ToString(CultureInfo.InvariantCulture))
            .Append(" frames=").Append(_frames.ToString(CultureInfo.InvariantCulture))
            .Append(" worstFrameMs=").Append(_worstFrameMs.ToString(CultureInfo.InvariantCulture))
            .Append(" remoteStreams=").Append(streams.ToString(CultureInfo.InvariantCulture))
            .Append(" stopped=").Append(stopped.ToString(CultureInfo.InvariantCulture))
            .Append(" bound=").Append(QUEUE_BOUND.ToString(CultureInfo.InvariantCulture))
            .Append(" open=").Append(openAtEnd ? "1" : "0")
            .Append(" (durMs = depth above bound; riseMs = from the first sampled depth above ")
            .Append(LOW_MARK.ToString(CultureInfo.InvariantCulture)).Append("; leg undetermined)")
            .ToString();
    }

    internal string SummaryFields() =>
        " stalls=" + GameStalls.ToString(CultureInfo.InvariantCulture) +
        " longestStallMs=" + GameLongestMs.ToString(CultureInfo.InvariantCulture) +
        " stallsFrameExcluded=" + GameFrameExcluded.ToString(CultureInfo.InvariantCulture) +
        " stallLinesSuppressed=" + GameSuppressed.ToString(CultureInfo.InvariantCulture);

    internal void ResetGame()
    {
        GameStalls = 0;
        GameLongestMs = 0;
        GameFrameExcluded = 0;
        GameSuppressed = 0;
        _open = false;
        _rising = false;
        _bandFloor = 0;
        _bandWidth = 24;
    }

    /// <summary>
    /// _roomLines survives ResetGame, so the eight-line cap covers every game in a room.
    /// </summary>
    internal void ResetRoom()
    {
        ResetGame();
        _roomLines = 0;
    }

    int _roomLines;
}
