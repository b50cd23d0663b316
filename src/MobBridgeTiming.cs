/*
 * Predicts when a receiver can first match a sender's physics progress across a bridge route, and
 * sizes the recording window that prediction needs. Create validates inputs, gets an initial match
 * with no recording horizon, then re-runs Match with a horizon derived from the current match
 * until the result stops shrinking. The constructor turns the final match into RequiredWindow,
 * RecordingWindow and Horizon. MatchForRoute reuses that Horizon and the stored peer timing to
 * re-predict for a changed route. All times are rounded up to frame or step grids by RoundUp.
 */
using System;

namespace TooManyLags {
    internal sealed class MobBridgeTiming {
        /// <summary>
        /// Twenty percent margin over the required window; Create's refinement passes apply the
        /// same factor, so their horizon equals the Horizon the constructor computes.
        /// </summary>
        internal const float ReserveFactor = 1.2f;
        internal readonly float Route, FirstArrival, ExpectedMatch, RequiredWindow,
            RecordingWindow, Horizon, PhysicsStep, ReceiverFrame, Startup;
        readonly float rate, senderFrame, firstReady, firstProgress;
        MobBridgeTiming(float route, float first, float match, float rate, float step,
                float receiverFrame, float senderFrame, float firstReady,
                float firstProgress, float startup) {
            Route = route; FirstArrival = first; ExpectedMatch = match;
            // The window covers half the match time but never less than the time one physics step
            // takes at this rate.
            RequiredWindow = Math.Max(0.5f * match, step / rate);
            RecordingWindow = RequiredWindow * ReserveFactor;
            Horizon = RecordingWindow * rate;
            PhysicsStep = step; ReceiverFrame = receiverFrame; Startup = startup;
            this.rate = rate; this.senderFrame = senderFrame;
            this.firstReady = firstReady; this.firstProgress = firstProgress;
            if (!Positive(RecordingWindow) || !Positive(Horizon))
                throw new ArgumentException("Invalid bridge recording budget.");
        }
        internal static void DefaultReady(float rate, float step, float frame,
                out float ready, out float progress) {
            if (!Positive(rate) || !Positive(step) || !Positive(frame))
                throw new ArgumentException("Invalid bridge peer timing.");
            // Example: rate 1, step 0.02, frame 1/60 gives step/rate 0.02, which is 1.2 frames,
            // rounded up to 2 frames (about 0.0333); progress is then floor(1.67) steps, i.e.
            // 0.02.
            ready = (float)RoundUp(step / (double)rate, frame);
            progress = Math.Max(step,
                (float)(Math.Floor(ready * (double)rate / step + 1e-6) * step));
        }
        internal static MobBridgeTiming Create(float route, float rate, float step,
                float senderFrame, float firstReady, float firstProgress,
                float receiverFrame, float startup = 0) {
            if (!Positive(route) || !Positive(rate) || !Positive(step) ||
                !Positive(senderFrame) || !Positive(firstReady) ||
                !Positive(firstProgress) || !Positive(receiverFrame) ||
                !MobBridgeTimeline.Finite(startup) || startup < 0)
                throw new ArgumentException("Invalid bridge arrival prediction.");
            float activeRoute = route + startup;
            // Startup delays the route, so it is added before the first frame is rounded.
            float first = (float)RoundUp((double)activeRoute + firstReady, receiverFrame);
            float match = Match(activeRoute, rate, step, senderFrame, firstReady,
                firstProgress, receiverFrame, 0);
            // A horizon can only pull the match earlier; the loop keeps a new value only while it
            // decreases, capped at 16 passes.
            for (int pass = 0; pass < 16; pass++) {
                float need = Math.Max(match * 0.5f * rate, step) * ReserveFactor;
                float next = Match(activeRoute, rate, step, senderFrame,
                    firstReady, firstProgress, receiverFrame, need);
                if (next >= match - 1e-7f) break;
                match = next;
            }
            // The raw route is stored, not activeRoute, so MatchForRoute predicts without startup.
            return new MobBridgeTiming(route, first, match, rate, step, receiverFrame,
                senderFrame, firstReady, firstProgress, startup);
        }
        internal float MatchForRoute(float route) {
            if (!Positive(route)) throw new ArgumentException("Invalid updated route.");
            return Match(route, rate, PhysicsStep, senderFrame, firstReady,
                firstProgress, ReceiverFrame, Horizon);
        }

        static float Match(float route, float rate, float step, float senderFrame,
                float firstReady, float firstProgress, float receiverFrame,
                float horizon) {
            double p = firstProgress;
            // Non-positive offset that shifts progress-to-time conversion when the first progress
            // arrives earlier than rate alone allows.
            double b = Math.Min(0, firstReady - (double)firstProgress / rate);
            // Later samples arrive in 0.05-second chunks rounded up to sender frames.
            double quantum = RoundUp(0.05, senderFrame);
            double previous = firstReady >= 0.05 ? firstReady : quantum;
            double end = horizon > 0 ? RoundUp(horizon / rate + b, senderFrame) : 0;
            double finalProgress = horizon > 0
                ? Math.Floor((end - b) * rate / step + 1e-6) * step : 0;
            for (int limit = 0; limit < 32; limit++) {
                double sample = p <= firstProgress ? firstReady
                    : previous + RoundUp(Math.Max(0, p / rate + b - previous), quantum);
                // Near the end of the horizon, samples may land on the finer sender-frame grid
                // instead of the coarse quantum.
                if (horizon > 0 && p > firstProgress && p <= finalProgress + 1e-7 &&
                        horizon - p < 0.05) {
                    sample = Math.Min(sample,
                        Math.Max(firstReady, RoundUp(p / rate + b, senderFrame)));
                }
                double observed = p <= firstProgress ? firstProgress
                    : Math.Max(firstProgress,
                        Math.Floor((sample - b) * rate / step + 1e-6) * step);
                double arrival = RoundUp(route + sample, receiverFrame);
                double required = 0.5f * rate * arrival;
                // Matched once the progress visible at the sample time reaches half of rate times
                // the arrival time.
                if (observed + 1e-7 >= required) return (float)arrival;
                // Otherwise the target progress jumps to the required amount, rounded up to whole
                // steps, and the next pass samples later.
                p = firstProgress + RoundUp(required - firstProgress, step);
                if (!MobBridgeTimeline.Finite(p) || !MobBridgeTimeline.Finite(arrival)) break;
            }
            throw new NotSupportedException(
                "Bridge arrival prediction could not reach a matching frontier.");
        }
        static double RoundUp(double value, double quantum) {
            // The 1e-6 tolerance keeps values a hair above a multiple, such as 0.1 over 0.05, from
            // rounding up a whole extra quantum.
            return value <= 0 ? 0 : Math.Ceiling(value / quantum - 1e-6) * quantum;
        }
        internal static bool Positive(float value) {
            return MobBridgeTimeline.Finite(value) && value > 0;
        }
    }
}
