/*
 * Gathers the music-level rules as static functions that callers use at run time, together with a
 * self-check that proves their numbers. TryTrackGain looks up a clip's calibrated gain, SliderGain
 * turns the stored percent into a source volume, and MigratedPercent rewrites an old stored value.
 * AdvanceFade and FadeGain step and shape a fade envelope, and FirstTrackFade carries the
 * menu-to-gameplay state that picks which fade the first track uses. SelfTest runs a fixed list of
 * checks, including control cases that must fail a wrong rule, and collects every pass or fail
 * into one report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CompetitiveRounds
{
    /// <summary>
    /// How loud the mod's music gets, as one decision. A pure static
    /// table of the catalog's clips plus the slider curve, the
    /// stored-default migration and the fade shape.
    ///
    ///   1. A calibrated per-clip gain brings every catalog clip to one
    ///      RMS (-9.55 dBFS).
    ///   2. The slider maps 0..100 to 0..0.02 on a square curve, so the
    ///      default percent plays near the soundtrack's level and 100 is
    ///      at most 6.5 dB above it. A stored 100 becomes the default
    ///      once, guarded by a flag; every other value is left alone.
    ///   3. No clip peaks at or above full scale at the slider's 100.
    ///
    /// THE FADES. A short fade lasts 0.6 s and is linear; a long fade
    /// lasts 2.5 s and its gain is progress squared. Frames longer than
    /// 0.1 s count as 0.1 s.
    /// </summary>
    internal static class MusicLevels
    {
        /// <summary>
        /// The slider's top output. Over SOUNDTRACK_SOURCE_GAIN this is a ratio of 2, which is
        /// 20·log10(2) ≈ +6.02 dB, so it stays within the 6.5 dB limit that the self-test checks.
        /// </summary>
        internal const float VOLUME_CEILING = 0.02f;
        /// <summary>
        /// On the square curve 70 gives 0.7² × 0.02 = 0.0098. Against the soundtrack's 0.01 that is
        /// 20·log10(0.98) ≈ −0.18 dB, so the default sits just under the soundtrack level.
        /// </summary>
        internal const int DEFAULT_PERCENT = 70;
        /// <summary>
        /// This value plays two roles: it is the slider's top, where higher values clamp, and it is
        /// the stored value that MigratedPercent replaces.
        /// </summary>
        internal const int LEGACY_DEFAULT_PERCENT = 100;
        /// <summary>
        /// Every dB comparison against the soundtrack divides by this gain, so changing it moves
        /// all of those checks together.
        /// </summary>
        internal const float SOUNDTRACK_SOURCE_GAIN = 0.01f;
        internal const float SHORT_FADE_SECONDS = 0.6f;
        internal const float LONG_FADE_SECONDS = 2.5f;
        /// <summary>
        /// Caps how much time one frame may add to a fade. A one-second stall therefore moves a
        /// long fade by only 0.1/2.5 = 0.04.
        /// </summary>
        internal const float MAX_FRAME_SECONDS = 0.1f;
        internal const float CALIBRATION_CLIP_RMS_DBFS = -9.55f;
        /// <summary>
        /// This is the output RMS that the default percent is checked against in PerClipCases.
        /// </summary>
        internal const float CALIBRATION_OUTPUT_RMS_DBFS = -23.5f;
        /// <summary>
        /// Every TrackLevel gain is checked to land its clip's RMS on this value, within 0.01 dB.
        /// </summary>
        internal const float TRACK_TARGET_RMS_DBFS = -9.55f;

        /// <summary>
        /// Searches the catalog in order with a case-sensitive ordinal compare and returns the
        /// first match. On a miss, or on a null or empty name, gain stays 1, so a caller can
        /// multiply by it without checking the result.
        /// </summary>
        internal static bool TryTrackGain(string clip, out float gain)
        {
            gain = 1f;
            if (string.IsNullOrEmpty(clip)) return false;
            for (int i = 0; i < TrackLevels.Length; i++)
                if (string.Equals(TrackLevels[i].Clip, clip, StringComparison.Ordinal))
                {
                    gain = TrackLevels[i].Gain;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Square curve times the ceiling. For example, 50 gives 0.5² × 0.02 = 0.005, which is
        /// about 6 dB below the soundtrack's 0.01.
        /// </summary>
        internal static float SliderGain(int percent)
        {
            // Zero and any negative percent mean silence, not a tiny positive gain.
            if (percent <= 0) return 0f;
            // 100 and anything above it clamp to the ceiling.
            float linear = percent >= LEGACY_DEFAULT_PERCENT ? 1f : percent / 100f;
            return linear * linear * VOLUME_CEILING;
        }

        // ===== the stored-default migration, as a function =====================
        // `alreadyMigrated` is the persisted flag.
        internal static int MigratedPercent(int stored, bool alreadyMigrated)
        {
            // The function only reads the flag and never sets it, so the caller must persist it
            // once the result is applied. Without that, a user who later picks 100 on purpose
            // would be set back to 70 on the next load.
            if (alreadyMigrated) return stored;
            if (stored != LEGACY_DEFAULT_PERCENT) return stored;
            return DEFAULT_PERCENT;
        }

        // ===== the fades, as functions ==========================================
        // Seconds of progress per frame. The timebase is clamped to
        // MAX_FRAME_SECONDS; a zero, negative or NaN frame advances nothing.
        internal static float AdvanceFade(float progress, float dt, bool longFade)
        {
            // Written as a negated greater-than so that NaN compares false and returns progress
            // unchanged, together with zero and negative frames.
            if (!(dt > 0f)) return progress;
            // At 60 fps a short fade gains (1/60)/0.6 ≈ 0.0278 per frame and fills in 36 frames. A
            // long fade gains (1/60)/2.5 per frame and fills in 150 frames.
            float d = dt < MAX_FRAME_SECONDS ? dt : MAX_FRAME_SECONDS;
            float next = progress + d / (longFade ? LONG_FADE_SECONDS
                                                  : SHORT_FADE_SECONDS);
            // Progress is capped at 1, so a caller can compare it to 1 to see that the fade has
            // finished.
            return next >= 1f ? 1f : next;
        }

        /// <summary>
        /// Clamps progress to 0..1 before shaping it. At half time the long fade gives 0.5² = 0.25,
        /// about −12 dB, while the short fade gives 0.5.
        /// </summary>
        internal static float FadeGain(float progress, bool longFade)
        {
            float p = progress <= 0f ? 0f : (progress >= 1f ? 1f : progress);
            return longFade ? p * p : p;
        }

        // ===== the old curve, under its old name ================================
        // Kept only so the self-test can compare the old curve with the new
        // one; nothing serves audio with it.
        static float SliderGainBefore(int percent)
        {
            // The same clamping as SliderGain but without the ceiling, so every integer percent
            // maps to exactly SliderGain divided by 0.02.
            if (percent <= 0) return 0f;
            float linear = percent >= LEGACY_DEFAULT_PERCENT ? 1f : percent / 100f;
            return linear * linear;
        }

        /// <summary>
        /// Up to five decimals in the invariant culture, so the report uses '.' as the decimal
        /// point whatever the machine's locale.
        /// </summary>
        static string F(float v)
        {
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts an amplitude ratio to decibels. A ratio of 2 gives about +6.02 dB, and a ratio
        /// of 0 gives negative infinity.
        /// </summary>
        static double Db(double ratio)
        {
            return 20d * Math.Log10(ratio);
        }

        static string D(double v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // ===== a tiny self-test that needs no test framework ====================
        internal sealed class SelfTestResult
        {
            internal int Passed, Failed;
            internal readonly StringBuilder Report = new StringBuilder();
        }

        // The first value (with the flag clear or set) that the migration
        // changes, other than a stored 100; null when none is changed.
        static string LeaveAloneFailure(Func<int, bool, int> migrate)
        {
            // Takes the migration as a delegate so the same sweep can run against the real
            // function and against a wrong control. It tries the 100 values 0..99 plus −5, 101 and
            // 250, each with the flag clear and set, 206 calls in all.
            List<int> values = new List<int> { -5, 101, 250 };
            for (int v = 0; v < LEGACY_DEFAULT_PERCENT; v++) values.Add(v);
            foreach (int value in values)
                foreach (bool flag in new[] { false, true })
                {
                    int got = migrate(value, flag);
                    if (got != value)
                        return "value=" + value + " flag=" + flag + " became " + got;
                }
            return null;
        }

        // Runs a fade at a fixed frame length until it reaches full gain.
        static void Drive(bool longFade, float frame, out float reachedAt,
                          out float maxBefore, out float firstGain)
        {
            // The loop advances by a fixed frame length and ends once gain reaches 1. reachedAt
            // stays −1 if that does not happen within 100000 steps.
            float duration = longFade ? LONG_FADE_SECONDS : SHORT_FADE_SECONDS;
            float progress = 0f;
            float elapsed = 0f;
            firstGain = FadeGain(progress, longFade);
            maxBefore = firstGain;
            reachedAt = -1f;
            for (int step = 0; step < 100000 && reachedAt < 0f; step++)
            {
                progress = AdvanceFade(progress, frame, longFade);
                elapsed += frame;
                float gain = FadeGain(progress, longFade);
                // maxBefore only counts gains while more than one frame remains before the nominal
                // duration. This allows the final frame's rounding, but a fade that reached full
                // gain early would show up here as 1.
                if (elapsed < duration - frame && gain > maxBefore) maxBefore = gain;
                if (gain >= 1f) reachedAt = elapsed;
            }
        }

        /// <summary>
        /// Runs every check in a fixed order and returns the counts. A failing check only
        /// increments Failed and adds a line, so the method never stops early.
        /// </summary>
        internal static SelfTestResult SelfTest()
        {
            SelfTestResult r = new SelfTestResult();

            float new100 = SliderGain(LEGACY_DEFAULT_PERCENT);
            float old100 = SliderGainBefore(LEGACY_DEFAULT_PERCENT);
            // The new top is 0.02 and the old top is 1, so the new output is far below half of the
            // old one.
            Check(r, "the slider's 100 maps to at most half of the old output",
                  new100 <= 0.5f * old100 + 1e-6f && new100 > 0f,
                  "new100=" + F(new100) + " old100=" + F(old100));

            bool scaled = true;
            string scaledGot = "";
            // Stops at the first percent whose new gain differs from 0.02 times the old gain by
            // more than 1e-6, and reports that percent.
            for (int pct = 0; pct <= LEGACY_DEFAULT_PERCENT; pct++)
            {
                float want = VOLUME_CEILING * SliderGainBefore(pct);
                if (Math.Abs(SliderGain(pct) - want) > 1e-6f)
                {
                    scaled = false;
                    scaledGot = "pct=" + pct + " new=" + F(SliderGain(pct)) + " want=" + F(want);
                    break;
                }
            }
            Check(r, "every stored percent is scaled by the same factor", scaled,
                  scaled ? "factor=" + F(VOLUME_CEILING) + " over 0..100" : scaledGot);

            bool rising = true;
            // Compares each percent with the one below it over the whole range without breaking,
            // so any drop anywhere makes the check fail.
            for (int pct = 1; pct <= LEGACY_DEFAULT_PERCENT; pct++)
                if (SliderGain(pct) < SliderGain(pct - 1)) rising = false;
            Check(r, "the slider never gets quieter as it rises", rising, rising.ToString());

            Check(r, "the slider clamps outside 0..100",
                  SliderGain(-5) == 0f && SliderGain(0) == 0f
                  && SliderGain(250) == SliderGain(LEGACY_DEFAULT_PERCENT),
                  "g(-5)=" + F(SliderGain(-5)) + " g(0)=" + F(SliderGain(0))
                  + " g(250)=" + F(SliderGain(250)));
            // A control check: the old curve at 100 gives 1, so this must pass for the half-output
            // check above to mean anything.
            Check(r, "the pre-1.41 slider is louder than half at 100 (control)",
                  old100 > 0.5f, "old100=" + F(old100));

            // With the current constants this works out to defaultDb ≈ −0.18, topDb ≈ +6.02 and
            // oldTopDb = 20·log10(100) = 40.
            double defaultDb = Db(SliderGain(DEFAULT_PERCENT) / SOUNDTRACK_SOURCE_GAIN);
            double topDb = Db(SliderGain(LEGACY_DEFAULT_PERCENT) / SOUNDTRACK_SOURCE_GAIN);
            double oldTopDb = Db(SliderGainBefore(LEGACY_DEFAULT_PERCENT) / SOUNDTRACK_SOURCE_GAIN);
            Check(r, "the default plays at the soundtrack's level, within 1 dB",
                  Math.Abs(defaultDb) <= 1d,
                  "default=" + DEFAULT_PERCENT + " gain=" + F(SliderGain(DEFAULT_PERCENT))
                  + " dB=" + D(defaultDb));
            Check(r, "the slider's 100 is at most 6.5 dB over the soundtrack",
                  topDb > 0d && topDb <= 6.5,
                  "gain=" + F(SliderGain(LEGACY_DEFAULT_PERCENT)) + " dB=" + D(topDb));
            Check(r, "the default sits below the ceiling",
                  SliderGain(DEFAULT_PERCENT) < SliderGain(LEGACY_DEFAULT_PERCENT),
                  "default=" + DEFAULT_PERCENT + " g(default)=" + F(SliderGain(DEFAULT_PERCENT))
                  + " g(100)=" + F(SliderGain(LEGACY_DEFAULT_PERCENT)));
            Check(r, "the pre-1.41 default sat over 30 dB above the soundtrack (control)",
                  oldTopDb > 30d, "old100 dB=" + D(oldTopDb));

            // Together these two cases show that the flag alone decides whether a stored 100 is
            // rewritten.
            Check(r, "a stored 100 becomes the default once",
                  MigratedPercent(LEGACY_DEFAULT_PERCENT, false) == DEFAULT_PERCENT,
                  "m(100,false)=" + MigratedPercent(LEGACY_DEFAULT_PERCENT, false));
            Check(r, "a stored 100 stays once the migration has run",
                  MigratedPercent(LEGACY_DEFAULT_PERCENT, true) == LEGACY_DEFAULT_PERCENT,
                  "m(100,true)=" + MigratedPercent(LEGACY_DEFAULT_PERCENT, true));

            string leaveAlone = LeaveAloneFailure(MigratedPercent);
            Check(r, "the migration never changes any other value", leaveAlone == null,
                  leaveAlone ?? "-5, 0..99, 101 and 250 unchanged with the flag clear and set");
            // A control that resets every value when the flag is clear. Its first pair, −5 with
            // the flag clear, becomes 70, so the sweep must return a failure string.
            string resetAll = LeaveAloneFailure((s, done) => done ? s : DEFAULT_PERCENT);
            Check(r, "a migration that resets every value fails the leave-alone check (control)",
                  resetAll != null, resetAll ?? "the check missed a reset");

            // Runs at a 60 fps frame and at exactly the clamp length. At 0.1 s the clamp does not
            // shorten the frame, so both runs measure the plain timing.
            foreach (float frame in new[] { 1f / 60f, MAX_FRAME_SECONDS })
            {
                // Only labels the report line: any frame shorter than 0.05 s is called 60fps.
                string rate = frame < 0.05f ? "60fps" : "10fps";
                float shortReached, shortMax, shortFirst;
                Drive(false, frame, out shortReached, out shortMax, out shortFirst);
                float longReached, longMax, longFirst;
                Drive(true, frame, out longReached, out longMax, out longFirst);
                Check(r, "the short fade starts at zero gain (" + rate + ")",
                      shortFirst == 0f, F(shortFirst));
                // Allows one frame either side of 0.6 s, because summed float steps can leave
                // progress just under 1 at the nominal step and need one more frame.
                Check(r, "the short fade reaches full gain at 0.6 s, not before (" + rate + ")",
                      shortReached >= SHORT_FADE_SECONDS - frame
                      && shortReached <= SHORT_FADE_SECONDS + frame && shortMax < 1f,
                      "reached=" + F(shortReached) + "s maxBefore=" + F(shortMax));
                Check(r, "the long fade starts at zero gain (" + rate + ")",
                      longFirst == 0f, F(longFirst));
                Check(r, "the long fade reaches full gain at 2.5 s, not before (" + rate + ")",
                      longReached >= LONG_FADE_SECONDS - frame
                      && longReached <= LONG_FADE_SECONDS + frame && longMax < 1f,
                      "reached=" + F(longReached) + "s maxBefore=" + F(longMax));
            }

            float half = FadeGain(0.5f, true);
            Check(r, "the long fade is perceptual: a quarter gain at half time",
                  Math.Abs(half - 0.25f) < 1e-6f && half < FadeGain(0.5f, false),
                  "long(0.5)=" + F(half) + " short(0.5)=" + F(FadeGain(0.5f, false)));

            float atShort = 0f;
            // 36 frames of 1/60 s is 0.6 s, which gives long-fade progress 0.24 and gain 0.0576,
            // under the 0.1 limit.
            for (int i = 0; i < 36; i++) atShort = AdvanceFade(atShort, 1f / 60f, true);
            Check(r, "at 0.6 s the long fade is still under a tenth of full gain",
                  FadeGain(atShort, true) < 0.1f, "long(0.6s)=" + F(FadeGain(atShort, true)));

            // A one-second frame clamps to 0.1 s, and 0.1/2.5 = 0.04.
            Check(r, "a one-second hitch counts as a tenth of a second",
                  Math.Abs(AdvanceFade(0f, 1f, true) - 0.04f) < 1e-6f,
                  "p=" + F(AdvanceFade(0f, 1f, true)));
            Check(r, "a zero or negative frame does not advance the fade",
                  AdvanceFade(0.3f, 0f, true) == 0.3f && AdvanceFade(0.3f, -1f, false) == 0.3f
                  && AdvanceFade(0.3f, float.NaN, true) == 0.3f,
                  "p(0)=" + F(AdvanceFade(0.3f, 0f, true))
                  + " p(-1)=" + F(AdvanceFade(0.3f, -1f, false)));

            float controlReached, controlMax, controlFirst;
            // A control check: the short envelope at 60 fps reaches full gain near 0.6 s, so the
            // 2.5 s checks above can tell the two fades apart.
            Drive(false, 1f / 60f, out controlReached, out controlMax, out controlFirst);
            Check(r, "the short envelope reaches full gain well before 2.5 s (control)",
                  controlReached > 0f && controlReached < 1.5f,
                  "reached=" + F(controlReached) + "s");

            // Both groups add their checks to the same result, so the returned counts cover every
            // case.
            PerClipCases(r);
            FirstTrackFadeCases(r);
            return r;
        }

        // ===== the first-track decision, standalone ==============================
        // After a menu with audible music the first track fades in short
        // and names why; after a silent menu it fades in long, once. Every
        // later start is short.
        internal sealed class FirstTrackFade
        {
            /// <summary>
            /// _menuAudible and _menuWhy hold the latest menu sample. _longPending and _shortWhy
            /// hold the decision that LeaveMenu saves and Arm uses up.
            /// </summary>
            bool _menuAudible;
            string _menuWhy;
            bool _longPending;
            string _shortWhy;

            // Every menu frame: the latest sample decides.
            internal void SampleMenu(bool modSourceAudible,
                                     bool gameMenuMusicPlays, bool gameMusicMuted,
                                     string gameWhy)
            {
                // The mod's own source takes priority. The game's menu music only counts when it
                // is both playing and not muted.
                if (modSourceAudible)
                {
                    _menuAudible = true;
                    _menuWhy = "the mod's own music source";
                    return;
                }
                if (gameMenuMusicPlays && !gameMusicMuted)
                {
                    _menuAudible = true;
                    // A null reason from the caller falls back to a generic description, so an
                    // audible menu always has a reason to report.
                    _menuWhy = gameWhy ?? "the game's menu music";
                    return;
                }
                // A silent sample overwrites any earlier audible one, so only the last frame
                // before LeaveMenu matters.
                _menuAudible = false;
                _menuWhy = null;
            }

            internal void LeaveMenu()
            {
                // An audible menu leaves no long fade pending and saves its reason once. A silent
                // menu sets the long fade pending and saves no reason.
                _longPending = !_menuAudible;
                _shortWhy = _menuAudible ? _menuWhy : null;
            }

            internal void EnterMenu()
            {
                // Clears any decision left from the last time the menu was left, so a stale long
                // fade cannot carry over into the next gameplay.
                _menuAudible = false;
                _menuWhy = null;
                _longPending = false;
                _shortWhy = null;
            }

            // Returns true for the long fade; why names the audible menu
            // music on the first short start after it, otherwise null.
            internal bool Arm(bool inMenu, out string why)
            {
                why = null;
                // A start while still in the menu returns short and leaves all state untouched, so
                // the decision saved later by LeaveMenu is still there.
                if (inMenu) return false;
                if (_longPending)
                {
                    // The long fade is used up here and the short reason is cleared, so every
                    // later start until the next LeaveMenu is a plain short.
                    _longPending = false;
                    _shortWhy = null;
                    return true;
                }
                // The reason is reported on the first short start only and then cleared.
                why = _shortWhy;
                _shortWhy = null;
                return false;
            }

            /// <summary>
            /// Lets a caller see whether the next start out of the menu will use the long fade,
            /// without using the decision up.
            /// </summary>
            internal bool LongPending { get { return _longPending; } }
        }

        /// <summary>
        /// An immutable row of measured levels. Clip is the lookup key for TryTrackGain, and
        /// IsPreview groups rows by the suffix of Clip.
        /// </summary>
        internal sealed class TrackLevel
        {
            internal readonly string Clip;
            internal readonly float RmsDbfs;
            internal readonly float PeakDbfs;
            /// <summary>
            /// Each gain equals 10^((target − RMS)/20). For the first row, −9.55 − (−12.11) = 2.56
            /// dB, which gives about 1.3428.
            /// </summary>
            internal readonly float Gain;
            internal TrackLevel(string clip, float rmsDbfs, float peakDbfs,
                                float gain)
            {
                Clip = clip; RmsDbfs = rmsDbfs;
                PeakDbfs = peakDbfs; Gain = gain;
            }
        }

        // Each catalog clip's measured RMS and peak and its calibrated gain,
        // a full track followed by its preview.
        internal static readonly TrackLevel[] TrackLevels = new TrackLevel[]
        {
            new TrackLevel("mus_ar_01_a_very_heavy_vintage_indeed.ogg", -12.11f, -1.13f, 1.3428f),
            new TrackLevel("mus_ar_01_a_very_heavy_vintage_indeed_preview.ogg", -11.34f, -0.15f, 1.2289f),
            new TrackLevel("mus_ar_02_combo_of_the_doom.ogg", -12.62f, -1.06f, 1.424f),
            new TrackLevel("mus_ar_02_combo_of_the_doom_preview.ogg", -10.83f, 0.25f, 1.1588f),
            new TrackLevel("mus_ar_03_take_me_head_on.ogg", -13.13f, -0.85f, 1.5101f),
            new TrackLevel("mus_ar_03_take_me_head_on_preview.ogg", -12.04f, -0.99f, 1.332f),
            new TrackLevel("mus_ar_04_stealing_the_lead.ogg", -11.07f, -1.7f, 1.1912f),
            new TrackLevel("mus_ar_04_stealing_the_lead_preview.ogg", -10.19f, -0.96f, 1.0765f),
            new TrackLevel("mus_ar_05_push_it_even_further.ogg", -10.48f, -1.53f, 1.113f),
            new TrackLevel("mus_ar_05_push_it_even_further_preview.ogg", -9.39f, -1.45f, 0.9817f),
            new TrackLevel("mus_ar_06_set_to_deep_fry.ogg", -10.62f, -1.53f, 1.1311f),
            new TrackLevel("mus_ar_06_set_to_deep_fry_preview.ogg", -9.43f, -0.77f, 0.9863f),
            new TrackLevel("mus_ar_07_another_round.ogg", -11.28f, -0.9f, 1.2204f),
            new TrackLevel("mus_ar_07_another_round_preview.ogg", -10.91f, -1.03f, 1.1695f),
            new TrackLevel("mus_cb_01_clavar_la_bala.ogg", -12.8f, 0.29f, 1.4538f),
            new TrackLevel("mus_cb_01_clavar_la_bala_preview.ogg", -12.01f, 0.4f, 1.3274f),
            new TrackLevel("mus_cb_02_a_cinco_rondas.ogg", -13.09f, 0.08f, 1.5031f),
            new TrackLevel("mus_cb_02_a_cinco_rondas_preview.ogg", -12.3f, 0.13f, 1.3725f),
            new TrackLevel("mus_cb_03_a_cinco_rondas_ii.ogg", -13.38f, 0f, 1.5542f),
            new TrackLevel("mus_cb_03_a_cinco_rondas_ii_preview.ogg", -12.42f, 0.61f, 1.3916f),
            new TrackLevel("mus_cb_04_bloqueo_perfecto.ogg", -12.96f, -0.1f, 1.4808f),
            new TrackLevel("mus_cb_04_bloqueo_perfecto_preview.ogg", -11.96f, 1.01f, 1.3198f),
            new TrackLevel("mus_cb_05_el_que_pierde_elige.ogg", -13.06f, 0.15f, 1.498f),
            new TrackLevel("mus_cb_05_el_que_pierde_elige_preview.ogg", -12.19f, 0.49f, 1.3552f),
            new TrackLevel("mus_cb_06_el_que_pierde_elige_ii.ogg", -13.05f, 0.4f, 1.4962f),
            new TrackLevel("mus_cb_06_el_que_pierde_elige_ii_preview.ogg", -12.01f, 0.42f, 1.3274f),
            new TrackLevel("mus_cb_07_corona_prestada.ogg", -12.82f, -0.32f, 1.4571f),
            new TrackLevel("mus_cb_07_corona_prestada_preview.ogg", -11.2f, 0.63f, 1.2092f),
            new TrackLevel("mus_cb_08_corona_prestada_ii.ogg", -12.76f, -0.24f, 1.4471f),
            new TrackLevel("mus_cb_08_corona_prestada_ii_preview.ogg", -11.63f, 0.22f, 1.2706f),
            new TrackLevel("mus_cb_09_la_distancia_para_una_revancha.ogg", -12.8f, -0.07f, 1.4538f),
            new TrackLevel("mus_cb_09_la_distancia_para_una_revancha_preview.ogg", -12.02f, 0.76f, 1.3289f),
            new TrackLevel("mus_cb_10_muerte_subita.ogg", -12.98f, -0.04f, 1.4842f),
            new TrackLevel("mus_cb_10_muerte_subita_preview.ogg", -12.29f, 0.29f, 1.3709f),
            new TrackLevel("mus_cb_11_muerte_subita_ii.ogg", -12.94f, -0.08f, 1.4774f),
            new TrackLevel("mus_cb_11_muerte_subita_ii_preview.ogg", -11.74f, 0.22f, 1.2868f),
            new TrackLevel("mus_cb_12_muerte_subita_iii.ogg", -12.59f, 0f, 1.4191f),
            new TrackLevel("mus_cb_12_muerte_subita_iii_preview.ogg", -11.63f, -0.2f, 1.2706f),
            new TrackLevel("mus_cb_13_principio_de_ronda.ogg", -13.61f, 0.32f, 1.5959f),
            new TrackLevel("mus_cb_13_principio_de_ronda_preview.ogg", -13.12f, 0.4f, 1.5083f),
            new TrackLevel("mus_cb_14_nube_toxica.ogg", -12.76f, -0.17f, 1.4471f),
            new TrackLevel("mus_cb_14_nube_toxica_preview.ogg", -11.88f, 0.15f, 1.3077f),
        };

        static bool IsPreview(TrackLevel t)
        {
            // Ordinal and case-sensitive, so only the exact lowercase suffix marks a clip as a
            // preview.
            return t.Clip.EndsWith("_preview.ogg", StringComparison.Ordinal);
        }

        // Largest pairwise post-gain difference over one group; out n is
        // the group's clip count. Written as running max/min rather than
        // a LINQ import.
        static double Spread(bool previews, Func<TrackLevel, float> pick,
                             out int n)
        {
            // Both bounds start at opposite extremes so the first clip sets them both. An empty
            // group returns MaxValue, which fails any spread limit instead of passing as zero.
            double lo = double.MaxValue, hi = double.MinValue;
            n = 0;
            foreach (TrackLevel t in TrackLevels)
            {
                if (IsPreview(t) != previews) continue;
                // This is the clip's RMS after its gain. A pick that returns 1 adds 0 dB, so the
                // same routine also measures the raw spread.
                double post = t.RmsDbfs + Db(pick(t));
                if (post < lo) lo = post;
                if (post > hi) hi = post;
                n++;
            }
            return n == 0 ? double.MaxValue : hi - lo;
        }

        // ===== the level cases ==================================================

        // Output peak at the slider ceiling, from the worst per-clip peak:
        // the slider gain over the source's 0.01 gain, the game's MusicMix
        // reference, the per-clip gain and an optional shift.
        static double WorstOutputPeakAt100(double shiftDb, out string clip)
        {
            // Reference = 6.02 dB for the slider's top over the source gain, plus −13.95, which
            // gives about −7.93 dB.
            const float MUSIC_MIX_REFERENCE_DB = -13.95f;
            double worst = double.MinValue;
            clip = "";
            double reference = Db(SliderGain(LEGACY_DEFAULT_PERCENT) / SOUNDTRACK_SOURCE_GAIN) + MUSIC_MIX_REFERENCE_DB;
            foreach (TrackLevel t in TrackLevels)
            {
                // Because each gain is calibrated, PeakDbfs + Db(Gain) equals the clip's crest
                // factor plus −9.55. The worst clip gives 0.32 + 4.06 ≈ 4.38, which puts the
                // output near −3.55 dBFS.
                double peak = t.PeakDbfs + Db(t.Gain) + shiftDb + reference;
                if (peak > worst)
                {
                    worst = peak;
                    clip = t.Clip;
                }
            }
            return worst;
        }

        // ===== per-clip calibration =============================================
        static void PerClipCases(SelfTestResult r)
        {
            double worstDeviation = 0d;
            string worstClip = "";
            bool allPositive = true;
            foreach (TrackLevel t in TrackLevels)
            {
                // The negated comparison also catches NaN and zero. A zero gain would make Db
                // return negative infinity.
                if (!(t.Gain > 0f)) allPositive = false;
                // The distance in dB between the clip's post-gain RMS and the target. For the
                // first row this is |−12.11 + 2.56 + 9.55| ≈ 0.
                double deviation = Math.Abs(t.RmsDbfs + Db(t.Gain) - TRACK_TARGET_RMS_DBFS);
                if (deviation > worstDeviation)
                {
                    worstDeviation = deviation;
                    worstClip = t.Clip;
                }
            }
            Check(r, "every catalog clip's gain brings it to the one target",
                  allPositive && TrackLevels.Length != 0 && worstDeviation <= 0.01,
                  "clips=" + TrackLevels.Length + " target=" + D(TRACK_TARGET_RMS_DBFS)
                  + " worst deviation=" + worstDeviation.ToString("0.0000", CultureInfo.InvariantCulture)
                  + " dB (" + worstClip + ")");

            int tracks;
            double trackSpread = Spread(false, t => t.Gain, out tracks);
            int ignored;
            // A gain of 1 for every clip stands for one global gain. Full-track RMS runs from
            // −13.61 to −10.48 dBFS, a 3.13 dB range, which the control below expects to exceed 3.
            double globalSpread = Spread(false, t => 1f, out ignored);
            Check(r, "the full tracks' post-gain RMS spread is at most 3.0 dB",
                  tracks > 0 && trackSpread <= 3d,
                  "tracks=" + tracks + " spread="
                  + trackSpread.ToString("0.000", CultureInfo.InvariantCulture)
                  + " dB (one global gain: " + D(globalSpread) + " dB)");

            int previews;
            double previewSpread = Spread(true, t => t.Gain, out previews);
            Check(r, "the previews' post-gain RMS spread is at most 3.0 dB",
                  previews > 0 && previewSpread <= 3d,
                  "previews=" + previews + " spread="
                  + previewSpread.ToString("0.000", CultureInfo.InvariantCulture) + " dB");
            Check(r, "one global gain leaves the full tracks over 3 dB apart (control)",
                  globalSpread > 3d, "spread=" + D(globalSpread) + " dB");

            // The predicted output is −23.5 plus the default's −0.18 dB, about −23.68 dBFS.
            double predicted = CALIBRATION_OUTPUT_RMS_DBFS
                               + Db(SliderGain(DEFAULT_PERCENT) / SOUNDTRACK_SOURCE_GAIN);
            Check(r, "the default percent plays a custom clip within 1 dB of the calibration point",
                  Math.Abs(predicted - CALIBRATION_OUTPUT_RMS_DBFS) <= 1d,
                  "default=" + DEFAULT_PERCENT + " predicted=" + D(predicted)
                  + " dBFS calibration=" + D(CALIBRATION_OUTPUT_RMS_DBFS));

            string peakClip;
            double outputPeak = WorstOutputPeakAt100(0d, out peakClip);
            // Takes the clip peak after its gain and the slider gain, without the mix reference:
            // about 4.38 + 20·log10(0.02) ≈ −29.6 dBFS.
            double sourcePeak = double.MinValue;
            foreach (TrackLevel t in TrackLevels)
                sourcePeak = Math.Max(sourcePeak,
                    t.PeakDbfs + Db(t.Gain) + Db(SliderGain(LEGACY_DEFAULT_PERCENT)));
            // The last condition also keeps double the slider's top gain, 0.04, at or below unity.
            Check(r, "no clip peaks at or above 0 dBFS at the slider's 100 after its gain",
                  outputPeak < 0d && sourcePeak < 0d
                  && SliderGain(LEGACY_DEFAULT_PERCENT) * 2f <= 1f,
                  "output peak=" + D(outputPeak) + " dBFS (" + peakClip + ") source peak="
                  + D(sourcePeak) + " dBFS");

            string hotClip;
            // A 4 dB shift moves the worst peak from about −3.55 to about +0.45 dBFS, so this
            // control must reach full scale.
            double hotPeak = WorstOutputPeakAt100(4d, out hotClip);
            Check(r, "a target 4 dB higher would peak over full scale at 100 (control)",
                  hotPeak >= 0d, "output peak=" + D(hotPeak) + " dBFS");

            bool found = true;
            foreach (TrackLevel t in TrackLevels)
            {
                float gain;
                // The exact float compare is valid here because the lookup returns the same stored
                // field it is compared with.
                if (!TryTrackGain(t.Clip, out gain) || gain != t.Gain) found = false;
            }
            float unknownGain, other;
            // A miss must return false and leave gain at 1. Null and empty names must also return
            // false.
            bool unknown = !TryTrackGain("mus_zz_not_in_the_catalog.ogg", out unknownGain)
                           && unknownGain == 1f
                           && !TryTrackGain(null, out other) && !TryTrackGain("", out other);
            Check(r, "every table clip is found and an unknown clip reads false at gain 1",
                  found && unknown, "found=" + found + " unknown=" + unknown);
        }

        static bool RoundOneArmsLong(bool modSourceAudible)
        {
            // This rule decides from the mod's source alone, so a menu that plays only the game's
            // music still arms the long fade under it.
            return !modSourceAudible;
        }

        static string Arms(FirstTrackFade f, int starts)
        {
            // Calls Arm with inMenu false the given number of times and joins the results as long,
            // short or short(reason), comma-separated.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < starts; i++)
            {
                string why;
                bool longFade = f.Arm(false, out why);
                if (i > 0) sb.Append(',');
                sb.Append(longFade ? "long" : why == null ? "short"
                                                          : "short(" + why + ")");
            }
            return sb.ToString();
        }

        static void FirstTrackFadeCases(SelfTestResult r)
        {
            // One instance is reused across every scenario. Each scenario starts with EnterMenu,
            // which is what keeps one scenario's decision out of the next.
            FirstTrackFade fade = new FirstTrackFade();

            fade.EnterMenu();
            fade.SampleMenu(false, true, false, "the game's menu music");
            fade.LeaveMenu();
            string arms = Arms(fade, 3);
            Check(r, "an audible vanilla menu arms the short fade and names the game's music",
                  arms.StartsWith("short(the game's menu music)", StringComparison.Ordinal), arms);
            Check(r, "later starts after an audible menu stay short",
                  arms == "short(the game's menu music),short,short", arms);

            fade.EnterMenu();
            fade.SampleMenu(false, false, false, null);
            fade.LeaveMenu();
            arms = Arms(fade, 3);
            Check(r, "a silent menu arms the long fade exactly once", arms == "long,short,short", arms);

            fade.EnterMenu();
            fade.SampleMenu(true, false, false, null);
            fade.LeaveMenu();
            arms = Arms(fade, 2);
            Check(r, "the mod's own audible menu music arms the short fade",
                  arms == "short(the mod's own music source),short", arms);

            fade.EnterMenu();
            fade.SampleMenu(false, true, true, "the game's menu music");
            fade.LeaveMenu();
            arms = Arms(fade, 2);
            Check(r, "a muted game music volume makes the vanilla menu silent", arms == "long,short", arms);

            fade.EnterMenu();
            fade.SampleMenu(false, false, false, null);
            string inMenuWhy;
            // Called before LeaveMenu to show that an in-menu start neither returns long nor uses
            // up the decision saved afterwards.
            bool inMenuLong = fade.Arm(true, out inMenuWhy);
            fade.LeaveMenu();
            arms = Arms(fade, 1);
            Check(r, "a start while still in the menu never consumes the decision",
                  !inMenuLong && inMenuWhy == null && arms == "long",
                  "inMenu=" + inMenuLong + " then " + arms);

            fade.EnterMenu();
            fade.SampleMenu(true, false, false, null);
            // An audible sample followed by a silent one must end up as long, because SampleMenu
            // overwrites the earlier sample.
            fade.SampleMenu(false, false, false, null);
            fade.LeaveMenu();
            arms = Arms(fade, 1);
            Check(r, "the latest menu sample decides", arms == "long", arms);

            fade.EnterMenu();
            fade.SampleMenu(false, false, false, null);
            fade.LeaveMenu();
            // The second EnterMenu must clear the long fade left by the first visit, so only the
            // audible second visit counts.
            fade.EnterMenu();
            fade.SampleMenu(false, true, false, "the game's menu music");
            fade.LeaveMenu();
            arms = Arms(fade, 1);
            Check(r, "returning to the menu clears a stale decision",
                  arms == "short(the game's menu music)", arms);

            Check(r, "the round-1 rule arms long after the default vanilla menu (control)",
                  RoundOneArmsLong(false), "round1Long=" + RoundOneArmsLong(false));
        }

        static void Check(SelfTestResult r, string name, bool ok, string got)
        {
            // Only counts and records the result, with a null detail shown as "(null)". Nothing is
            // thrown, so SelfTest always returns a full report.
            if (ok) r.Passed++;
            else r.Failed++;
            r.Report.Append(ok ? "PASS" : "FAIL")
                    .Append(" | case=").Append(name)
                    .Append(" | got=").Append(got ?? "(null)")
                    .Append('\n');
        }
    }
}
