/*
 * Plain serializable data holders: a model with a format number, id, source height and parts, each
 * part holding a texture name, flat float arrays and triangle indices.
 */
using System;
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    [Serializable]
    public sealed class BradazaIceStunPartR317
    {
        public string texture;
        public float[] vertices, uv, color, uvScale, uvSpeed;
        public int[] triangles;
    }

    [Serializable]
    public sealed class BradazaIceStunModelR317
    {
        public int format;
        public string id;
        public float sourceHeight;
        public BradazaIceStunPartR317[] parts;
    }
}
