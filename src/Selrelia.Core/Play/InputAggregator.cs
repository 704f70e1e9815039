/*
 * Reduces click, activity and focus events to counters plus a bounded list of click gaps, and
 * packs them into an InputSignalBatch on demand. Click and FocusGained both go through Activity,
 * so the idle maximum sees every event, including time spent unfocused. Events carry their own
 * timestamps; only Snapshot reads the wall clock, to add a focus loss still in progress. Nothing
 * resets the state, so every snapshot is cumulative from construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selrelia.Core.Protocol;

namespace Selrelia.Core.Play
{
    /// <summary>
    /// Turns raw input events into aggregates — the client never keeps, let alone
    /// sends, a keystroke. Only counts and intervals between clicks are kept;
    /// nothing identifies content.
    /// </summary>
    public sealed class InputAggregator
    {
        private readonly InputSignalSettings _cfg;
        private DateTime? _last;
        private string _lastTarget;
        private int _run;
        private int _maxBurst;
        private int _bursts;
        private int _clicks;
        /// <summary>
        /// Holds the last 60 gaps in milliseconds, each at most ten seconds; longer pauses are
        /// dropped, not clamped.
        /// </summary>
        private readonly List<double> _intervals = new List<double>();

        private int _focusLosses;
        private bool _runCounted;
        private DateTime? _lostAt;
        private double _lostSec;
        private double _idleMax;
        private DateTime _lastActivity;

        public InputAggregator(InputSignalSettings cfg, DateTime? now = null)
        {
            _cfg = cfg;
            _lastActivity = now ?? DateTime.UtcNow;
        }

        /// <param name="target">What was clicked, by type/role — never its content.</param>
        public void Click(DateTime t, string target)
        {
            _clicks++;
            if (_last != null)
            {
                double dt = (t - _last.Value).TotalMilliseconds;
                if (dt <= 10 * 1000)
                {
                    _intervals.Add(dt);
                    if (_intervals.Count > 60) _intervals.RemoveAt(0);
                }

                // With the defaults of 400 ms and 8, eight clicks on one target, each within 400
                // ms of the last, reach run 8 and add one burst. Longer runs add nothing more, and
                // a slower click or a new target restarts the run at 1.
                if (dt <= _cfg.RapidClickMs && target == _lastTarget)
                {
                    // A click follows a click closer than the burst window.
                    _run++;
                    if (_run == 1) _run = 2;
                }
                else
                {
                    _run = 1;
                    _runCounted = false;
                }

                if (_run >= _cfg.RapidClickBurst && !_runCounted)
                {
                    _bursts++;
                    _runCounted = true;
                }
                _maxBurst = Math.Max(_maxBurst, _run);
            }
            else _run = 1;

            Activity(t);
            _last = t;
            _lastTarget = target;
        }

        public void Activity(DateTime t)
        {
            _idleMax = Math.Max(_idleMax, (t - _lastActivity).TotalSeconds);
            _lastActivity = t;
        }

        public void FocusLost(DateTime t)
        {
            // A second FocusLost before FocusGained is ignored, so one absence counts once and is
            // timed from its start.
            if (_lostAt == null)
            {
                _lostAt = t;
                _focusLosses++;
            }
        }

        public void FocusGained(DateTime t)
        {
            if (_lostAt != null)
            {
                _lostSec += (t - _lostAt.Value).TotalSeconds;
                _lostAt = null;
            }
            Activity(t);
        }

        /// <summary>Coefficient of variation of the click intervals; null below three samples.</summary>
        public static double? Cv(IReadOnlyList<double> xs)
        {
            if (xs.Count < 3) return null;
            double mean = xs.Average();
            if (mean <= 0) return null;
            // This is population variance. For gaps of 100, 200 and 300 ms the mean is 200, the
            // deviation is about 81.6 and the result is about 0.41. A mean of zero or below
            // returns null instead of dividing.
            double var = xs.Sum(x => (x - mean) * (x - mean)) / xs.Count;
            return Math.Sqrt(var) / mean;
        }

        public InputSignalBatch Snapshot() => new InputSignalBatch
        {
            RapidBursts = _bursts,
            MaxBurst = _maxBurst,
            Clicks = _clicks,
            IntervalCv = Cv(_intervals),
            IntervalSamples = _intervals.Count,
            FocusLosses = _focusLosses,
            FocusLostSeconds = Math.Round(_lostSec + (_lostAt == null ? 0 : (DateTime.UtcNow - _lostAt.Value).TotalSeconds)),
            IdleSecondsMax = Math.Round(_idleMax)
        };
    }
}
