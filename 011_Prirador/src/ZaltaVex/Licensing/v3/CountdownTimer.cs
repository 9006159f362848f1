/*
 * Measures a duration from construction against DateTime.Now; a duration of -1 means unlimited, so
 * the timer never expires.
 */
using System;
using System.Runtime.CompilerServices;

namespace ZaltaVex.Licensing.v3 {

   sealed class CountdownTimer {
      DateTime startTime;
      int durationMs;

      public CountdownTimer(int durationMs) {
         this.durationMs = durationMs;
         startTime = DateTime.Now;
      }

      public bool IsExpired {
         get { return durationMs != -1 && RemainingMs == 0; }
      }

      public int RemainingMs {
         get {
            if (durationMs == -1)
               return -1;
            DateTime now = DateTime.Now;
            TimeSpan elapsed = now - startTime;
            // Example: a 5000 ms duration after 6200 ms elapsed gives -1200, which is clamped to 0
            // and makes IsExpired true.
            int remaining = durationMs - (int)elapsed.TotalMilliseconds;
            if (remaining < 0)
               return 0;
            return remaining;
         }
      }
   }
}
