using System;

namespace Bradaza.Core
{
    /// <summary>Lightweight loose coupling for systems that must not know about every UI or gameplay detail.</summary>
    public static class GameSignals
    {
        public static event Action<string> MessageRaised;
        public static event Action EnemyDefeated;

        /// <summary>
        /// Handlers run synchronously in the caller; with no subscribers a raise does nothing.
        /// </summary>
        public static void RaiseMessage(string message) => MessageRaised?.Invoke(message);
        public static void RaiseEnemyDefeated() => EnemyDefeated?.Invoke();
    }
}
