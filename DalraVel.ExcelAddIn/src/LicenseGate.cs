using System;
using DalraVel.Core;

namespace DalraVel.ExcelAddIn
{
    /// <summary>
    /// The licence check in front of every pane action. The state is read once and kept, since the
    /// pane asks before every action and every 15 s; Invalidate drops it after the settings or the
    /// licence changed, and a kept state is read again once its expiry has passed.
    /// </summary>
    internal static class LicenseGate
    {
        private static readonly object Gate = new object();
        private static LicenseState cached;

        /// <summary>
        /// An empty string while the licence or trial is usable; otherwise the licence's message.
        /// </summary>
        public static string Check()
        {
            LicenseState state;
            lock (Gate)
            {
                if (cached == null ||
                    (cached.ExpiresOnUtc.HasValue && DateTime.UtcNow >= cached.ExpiresOnUtc.Value))
                {
                    cached = new LicenseManager(AddInSettings.SettingsDirectory).GetState();
                }
                state = cached;
            }
            if (state.IsUsable) return string.Empty;
            // A blank message must not read as usable to the callers, who test for an empty string.
            return string.IsNullOrWhiteSpace(state.Message) ? "The licence is not active." : state.Message;
        }

        public static void Invalidate()
        {
            lock (Gate)
            {
                cached = null;
            }
        }
    }
}
