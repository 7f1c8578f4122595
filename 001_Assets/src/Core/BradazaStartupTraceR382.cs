using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Core
{
    /// <summary>R38.2 acilis izi: her isaretin ilk gorulusunu acilistan beri gecen sure ve kare ile bir kez yazar.</summary>
    public static class BradazaStartupTraceR382
    {
        static readonly HashSet<string> marked = new HashSet<string>();
        public static void Mark(string marker)
        {
            // Each marker logs once per run. Null or empty markers are ignored. Invariant culture
            // keeps the decimal point regardless of locale.
            if (string.IsNullOrEmpty(marker) || !marked.Add(marker)) return;
            Debug.Log("[BRADAZA R38.2 STARTUP] " + marker + " t=" + Time.realtimeSinceStartup.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "s frame=" + Time.frameCount);
        }
    }
}
