/*
 * Serializable environmental fire request with position, radius, duration, source and flags for
 * ground visuals and igniting trees.
 */
using System;
using UnityEngine;

namespace Bradaza.EnvironmentFire.R77 {
[Serializable]
public struct BradazaEnvironmentalFireRequestR77 {
    public long eventId;
    public Vector3 point;
    public float radius;
    public float duration;
    public string sourceId;
    public bool showGroundVisual;
    public bool igniteTrees;
}
}
