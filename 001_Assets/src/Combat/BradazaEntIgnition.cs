/*
 * Decides whether a hit can set a target alight, and poses a combatant's own skeleton from two
 * baked clips while it burns. CanIgnite works out a primary damage kind and rejects ice and poison
 * first; it then accepts lightning, fire, or a fire secondary with a positive fraction. For
 * posing, TryBind gathers pelvis bones whose hierarchy matches one of two humanoid layouts, ranks
 * them by how many visible skinned bones they parent, and calls Bind on each in turn until one
 * succeeds. Bind loads and checks an ignite clip and a run clip, aligns the clip skeleton to the
 * rig by an up axis and a side axis, and stores per-joint data. Sample then blends the ignite clip
 * into the looping run clip and writes local transforms, and Release puts back the entry pose
 * wherever the last written pose is still in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Combat
{
    // Fire, plus lightning, ignites. Ice and poison damage never do.
    public static class BradazaEntIgnitionR76213
    {
        /// <summary>
        /// True only when the primary source kind is Magic or Neutral, the hit is not Ice, and the
        /// attack key matches "K09_2" without regard to case.
        /// </summary>
        public static bool IsLightning(DamageInfo hit)
        {
            if ((hit.SourceAttack.Primary == BradazaSourceDamageKindR76212.Magic ||
                 hit.SourceAttack.Primary == BradazaSourceDamageKindR76212.Neutral) &&
                hit.Kind != BradazaDamageKind.Ice)
                return string.Equals(hit.SourceAttack.Key, "K09_2", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        private static bool Fire(BradazaSourceDamageKindR76212 k)
        {
            // Flame and LogicalFire both count as fire, for the primary kind and for the secondary
            // kind alike.
            return k == BradazaSourceDamageKindR76212.Flame || k == BradazaSourceDamageKindR76212.LogicalFire;
        }

        public static bool CanIgnite(DamageInfo hit, Combatant origin)
        {
            var a = hit.SourceAttack;
            // A null origin passes a null profile, so the kind then comes from the attack and the
            // hit kind alone.
            var k = BradazaSourceCombatR76212.PrimaryKind(a, hit.Kind, origin != null ? origin.SourceProfileR76212 : null);
            // The ice and poison checks run before the lightning check, so a resolved Ice or
            // Poison kind blocks ignition even for an attack that IsLightning would accept.
            if (hit.Kind == BradazaDamageKind.Ice || k == BradazaSourceDamageKindR76212.Ice ||
                k == BradazaSourceDamageKindR76212.Poison) return false;
            // A fire secondary counts only with a positive fraction: a Flame secondary with a
            // fraction of 0 and a non-fire primary returns false.
            return IsLightning(hit) || Fire(k) ||
                   (a.SecondaryFraction > 0f && Fire(a.Secondary));
        }
    }

    internal sealed class BradazaEntNativePoseR76213
    {
        /// <summary>
        /// Static and keyed by clip name, so every instance shares one decoded bank per clip. A
        /// throwing load never reaches the assignment, so the same key is tried again on the next
        /// call.
        /// </summary>
        private static readonly Dictionary<string, Bank> Cache = new Dictionary<string, Bank>();

        /// <summary>
        /// World-space rest matrices of the clip skeleton, built parent-first in Bind and read by
        /// Sample for skipped bones.
        /// </summary>
        private Matrix4x4[] sourceRest;
        private Bank ignite;
        private Bank run;
        private Joint[] joints;
        private int hip;
        /// <summary>
        /// Seconds skipped at the start of the ignite clip: 4 for the ash layout and 0 for the
        /// other.
        /// </summary>
        private float ignitionLead;

        private sealed class Bank
        {
            public int bones, frames, fps;
            public string[] names;
            public int[] parents;
            public Vector3[] restPos, pos;
            public Quaternion[] restRot, rot;

            /// <summary>
            /// Header: 4 magic bytes, then three uint16 counts, 10 bytes in all. Each bone record
            /// is a 16-byte name, an int16 parent, 3 position floats and 4 rotation floats, 46
            /// bytes. Each sample is 7 floats, 28 bytes.
            /// </summary>
            public Bank(TextAsset raw)
            {
                if (raw == null) throw new global::System.IO.InvalidDataException("hareket dosyası yok");
                using (var r = new global::System.IO.BinaryReader(
                    new global::System.IO.MemoryStream(raw.bytes, false)))
                {
                    var magic = global::System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                    if (magic != "ENT1") throw new global::System.IO.InvalidDataException(raw.name);
                    bones = r.ReadUInt16(); frames = r.ReadUInt16(); fps = r.ReadUInt16();
                    // The exact length test rejects truncated or padded data. Example: 32 bones
                    // and 60 frames need 10 + 46·32 + 28·60·32 = 55242 bytes.
                    if ((bones != 32 && bones != 37) || frames < 2 || frames > 350 ||
                        fps != 30 ||
                        r.BaseStream.Length != 10 + 46 * bones + 28 * frames * bones)
                        throw new global::System.IO.InvalidDataException(raw.name + " boyut");
                    names = new string[bones]; parents = new int[bones];
                    restPos = new Vector3[bones]; restRot = new Quaternion[bones];
                    for (int b = 0; b < bones; b++)
                    {
                        names[b] = global::System.Text.Encoding.ASCII.GetString(r.ReadBytes(16)).TrimEnd('\0');
                        parents[b] = r.ReadInt16();
                        // A parent must come before its child and only bone 0 may be the root
                        // (-1), so a single forward pass in Bind can compose world matrices.
                        if (parents[b] >= b || (b == 0 ? parents[b] != -1 : parents[b] < 0))
                            throw new global::System.IO.InvalidDataException(raw.name + " pivot");
                        restPos[b] = V(r); restRot[b] = Q(r);
                    }
                    int n = frames * bones;
                    pos = new Vector3[n]; rot = new Quaternion[n];
                    // Samples are stored frame by frame: frame f of bone b sits at f·bones + b.
                    for (int i = 0; i < n; i++) { pos[i] = V(r); rot[i] = Q(r); }
                }
            }

            private static Vector3 V(global::System.IO.BinaryReader r) =>
                new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            private static Quaternion Q(global::System.IO.BinaryReader r) =>
                new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

            public void At(float sec, bool loop, int bone, out Vector3 p, out Quaternion q)
            {
                // Looping wraps over frames-1 intervals, so the last frame lines up with the
                // first. Example at 30 fps with 31 frames: 1.5 s gives 45, which wraps to 15. A
                // non-looping 2 s gives 60, which clamps to 30.
                float a = loop ? Mathf.Repeat(sec * fps, frames - 1) : Mathf.Clamp(sec * fps, 0f, frames - 1);
                // g is capped at the last frame, so the final sample interpolates with itself
                // rather than reading past the end.
                int f = (int)a, g = Mathf.Min(f + 1, frames - 1);
                int i = f * bones + bone, j = g * bones + bone;
                p = Vector3.Lerp(pos[i], pos[j], a - f);
                q = Quaternion.Slerp(rot[i], rot[j], a - f);
            }
        }

        private static Bank Get(string key)
        {
            Bank b;
            if (!Cache.TryGetValue(key, out b))
                Cache[key] = b = new Bank(Resources.Load<TextAsset>("BradazaEntFireR76213/" + key));
            return b;
        }

        /// <summary>
        /// Turns a bone name into a matching key: it drops any prefix up to the last ':' or '|',
        /// upper-cases and trims, strips a numeric '.NNN' suffix, and cuts to the last "BAT_".
        /// Example: "Armature|Bat_Shoulder_R.002" gives "BAT_SHOULDER_R" and then "BAT_SHLRD_R". A
        /// null or empty name gives "".
        /// </summary>
        private static string Key(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int k = Mathf.Max(s.LastIndexOf(':'), s.LastIndexOf('|'));
            if (k >= 0) s = s.Substring(k + 1);
            s = s.ToUpperInvariant().Trim();
            int dot = s.LastIndexOf('.');
            int serial;
            if (dot > 0 && int.TryParse(s.Substring(dot + 1), out serial)) s = s.Substring(0, dot);
            int bat = s.LastIndexOf("BAT_", StringComparison.Ordinal);
            if (bat >= 0) s = s.Substring(bat);
            // Shoulder bones appear with and without the side underscore.
            // Both spellings mean the same bone.
            if (s == "BAT_SHLDRR" || s == "BAT_SHLRDR") return "BAT_SHLRD_R";
            if (s == "BAT_SHLDRL" || s == "BAT_SHLRDL") return "BAT_SHLRD_L";
            // The replacements run in order and map every shoulder and upper-arm spelling onto one
            // key, so names in the clip and in the rig compare equal.
            return s.Replace("BAT_SHOULDER_", "BAT_SHLRD_")
                    .Replace("BAT_SHLDR_", "BAT_SHLRD_")
                    .Replace("BAT_SHLDER_", "BAT_SHLRD_")
                    .Replace("BAT_UPPERARM_", "BAT_SHLRD_")
                    .Replace("BAT_CLAVICLE_", "BAT_CLAV_");
        }

        private static Transform Child(Transform p, string name)
        {
            // Searches direct children only and returns the first whose key matches; a null parent
            // gives null, so calls can be chained.
            if (p != null) foreach (Transform c in p) if (Key(c.name) == name) return c;
            return null;
        }

        // Distinguish the two humanoids structurally, not by bone count.
        private static bool Family(Transform pelvis, out bool ash)
        {
            ash = false;
            if (pelvis == null || Key(pelvis.name) != "BAT_PELVIS") return false;
            var s1 = Child(Child(pelvis, "BAT_SPINE_1"), "BAT_SPINE_2");
            Transform h = Child(s1, "BAT_HEAD");
            // Ash layout: head under BAT_SPINE_1 then BAT_SPINE_2, both hips, no tail, no
            // UPPER_BODY under spine 2, and either the head child or both clavicles.
            if (h != null && Child(pelvis, "BAT_HIP_R") != null && Child(pelvis, "BAT_HIP_L") != null &&
                Child(pelvis, "BAT_TAIL_1") == null && Child(s1, "UPPER_BODY") == null &&
                (Child(h, "BEERD_2") != null ||
                 (Child(s1, "BAT_CLAV_R") != null && Child(s1, "BAT_CLAV_L") != null)))
            { ash = true; return true; }
            // Other layout: head directly under BAT_SPINE1 and both thighs, with the beard bone or
            // both passenger bones as the deciding feature; ash stays false.
            var s = Child(pelvis, "BAT_SPINE1");
            h = Child(s, "BAT_HEAD");
            return h != null && Child(pelvis, "BAT_THIGHR") != null && Child(pelvis, "BAT_THIGHL") != null &&
                (Child(h, "B_BEARD2") != null || (Child(s, "PASSENGER01") != null && Child(s, "PASSENGER02") != null));
        }

        public static bool FindRig(Combatant a, out Transform pelvis, out bool ash)
        {
            pelvis = null; ash = false;
            // Returns the first match in hierarchy order. Inactive pelvis bones and those owned by
            // a nested Combatant are skipped, and unlike TryBind there is no ranking.
            foreach (Transform t in a.GetComponentsInChildren<Transform>(true))
            {
                if (Key(t.name) != "BAT_PELVIS" || !t.gameObject.activeInHierarchy ||
                    t.GetComponentInParent<Combatant>() != a || !Family(t, out ash)) continue;
                pelvis = t;
                return true;
            }
            return false;
        }

        public Transform FireBone { get; private set; }

        private static Matrix4x4 Rest(Dictionary<Transform, Matrix4x4> m, Transform t) =>
            t == null ? Matrix4x4.identity : (m.TryGetValue(t, out Matrix4x4 x) ? x : t.localToWorldMatrix);

        private static Quaternion Frame(Vector3 up, Vector3 side)
        {
            // Up becomes the Y axis and side × up becomes forward; a zero up or a side parallel to
            // up has no such frame, so it throws.
            if (up.sqrMagnitude < 1e-6f || Vector3.Cross(side, up).sqrMagnitude < 1e-6f)
                throw new global::System.IO.InvalidDataException("baş/kol eksenleri eşleşmedi");
            return Quaternion.LookRotation(Vector3.Cross(side, up).normalized, up.normalized);
        }

        private static Vector3 At(Matrix4x4 m) => m.MultiplyPoint3x4(Vector3.zero);

        /// <summary>
        /// Per-bone binding: bind and basis data map clip motion into the rig, entry values are the
        /// pose before the first write, and last values are the pose last written, which Release
        /// compares against.
        /// </summary>
        private sealed class Joint
        {
            public Transform t;
            public Vector3 bindPos;
            public Quaternion bindRot;
            public Quaternion basis;
            public Matrix4x4 offsetMap;
            public bool wrote;
            public Vector3 sourcePoint;
            public Quaternion srcLocalFrame;
            public Quaternion srcParentFrame;
            public int[] collapsed;
            public Matrix4x4 worldOffset;
            public Vector3 entryPos, lastPos;
            public Quaternion entryRot, lastRot;
        }

        public static bool TryBind(Combatant a, out BradazaEntNativePoseR76213 pose, out string reason)
        {
            pose = null; reason = null;

            // Only enabled, active skinned meshes count as the visible body.
            var visible = a.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Holds the bones used by enabled, active skinned renderers that have a mesh;
            // Supported scores candidates against this set.
            var bodyBones = new HashSet<Transform>();
            foreach (var smr in visible)
            {
                if (!smr.enabled || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
                foreach (var b in smr.bones) if (b != null) bodyBones.Add(b);
            }
            var candidates = new List<Transform>();
            foreach (Transform t in a.GetComponentsInChildren<Transform>(true))
            {
                bool ash;
                if (Key(t.name) != "BAT_PELVIS" || !t.gameObject.activeInHierarchy ||
                    t.GetComponentInParent<Combatant>() != a || !Family(t, out ash)) continue;
                candidates.Add(t);
            }
            int Supported(Transform t)
            {
                int n = 0;
                // Counts body bones that are the candidate itself or sit below it. The sort
                // comparator calls this again on each comparison.
                foreach (var b in bodyBones) if (b == t || b.IsChildOf(t)) n++;
                return n;
            }
            // Sorts so the candidate that skins the most visible bones is tried first.
            candidates.Sort((x, y) => Supported(y).CompareTo(Supported(x)));
            foreach (var pelvis in candidates)
            {
                // Prefer a rig that skins the visible body; a pelvis that skins
                // nothing is used only when no visible skinned body exists.
                if (bodyBones.Count > 0 && Supported(pelvis) == 0) continue;
                try
                {
                    bool ash;
                    // Family is run again only to recover the layout flag for this candidate.
                    Family(pelvis, out ash);
                    var p = new BradazaEntNativePoseR76213();
                    p.Bind(a, pelvis, ash);
                    pose = p; return true;
                }
                catch (Exception e) { reason = reason == null ? e.Message : reason + "; " + e.Message; }
            }
            // The fallback message is used only when no candidate got as far as Bind.
            reason = reason ?? "RUTREEBERD_SKL / RUENTASH_SKL görünür modelde bulunamadı";
            return false;
        }

        private void Bind(Combatant a, Transform pelvis, bool ash)
        {
            string family = ash ? "ruentash" : "rutreeberd";
            ignitionLead = ash ? 4f : 0f;
            ignite = Get(family + (ash ? "_rcta" : "_rctd"));
            run = Get(family + "_mfda");
            // The two clips must have the same skeleton, since Sample indexes both by the same
            // bone number; the loop below also checks names and parents per bone.
            if (ignite.bones != run.bones) throw new global::System.IO.InvalidDataException(family);

            var names = new Dictionary<string, Transform>();
            foreach (var t in pelvis.GetComponentsInChildren<Transform>(true))
            {
                string k = Key(t.name);
                if (!names.ContainsKey(k)) names[k] = t;
            }
            // The first bone with a given name wins; rest poses come from the
            // skinned bindposes, not the local poses.
            var rest = new Dictionary<Transform, Matrix4x4>();
            foreach (var smr in a.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var m = smr.sharedMesh; if (m == null) continue;
                var pose = m.bindposes; var bs = smr.bones;
                for (int i = 0; i < Math.Min(pose.Length, bs.Length); i++)
                    if (bs[i] != null && !rest.ContainsKey(bs[i])) rest[bs[i]] = smr.localToWorldMatrix * pose[i].inverse;
            }

            int n = ignite.bones;
            var src = sourceRest = new Matrix4x4[n];
            joints = new Joint[n];
            for (int i = 0; i < n; i++)
            {
                if (ignite.names[i] != run.names[i] || ignite.parents[i] != run.parents[i])
                    throw new global::System.IO.InvalidDataException("iskelet kimliği");
                var tr = Matrix4x4.TRS(ignite.restPos[i], ignite.restRot[i], Vector3.one);
                int p = ignite.parents[i];
                // Parents come before children, so src[p] is already complete when a child is
                // composed.
                src[i] = p < 0 ? tr : src[p] * tr;
            }
            var ids = new Dictionary<string, int>();
            // Unlike names, a later duplicate key here overwrites an earlier one.
            for (int i = 0; i < n; i++) ids[Key(ignite.names[i])] = i;

            // For a key present in both skeletons, gives its rest world position in the clip and
            // in the rig.
            bool TrgPos(string k, out Vector3 source, out Vector3 target)
            {
                int i; Transform tr;
                source = target = Vector3.zero;
                if (!ids.TryGetValue(k, out i) || !names.TryGetValue(k, out tr)) return false;
                source = At(src[i]);
                target = At(Rest(rest, tr));
                return true;
            }
            Vector3 b0, b1, s0, s1;
            if (!TrgPos("BAT_PELVIS", out s0, out b0) || !TrgPos("BAT_HEAD", out s1, out b1))
                throw new global::System.IO.InvalidDataException(family + ": pelvis/baş ortak değil");
            hip = ids["BAT_PELVIS"];
            // Both up axes run from pelvis to head; their length ratio sets the scale below.
            var sourceUp = s1 - s0; var targetUp = b1 - b0;
            // Use the first right/left pair that is clearly apart from the
            // up axis in both skeletons as the side axis.
            Vector3 sourceSide = Vector3.zero, targetSide = Vector3.zero;
            string[] sLeft = ash ? new[] {
                    "BAT_SHLRD_R", "BAT_CLAV_R", "BAT_ELBOW_R", "BAT_HAND_R",
                    "BAT_HIP_R", "BAT_KNEE_R", "BAT_FOOT_R" }
                : new[] { "BAT_UARMR", "BAT_FARMR", "BAT_HANDR", "BAT_THIGHR", "BAT_CALFR" };
            string[] tLeft = ash ? new[] {
                    "BAT_SHLRD_L", "BAT_CLAV_L", "BAT_ELBOW_L", "BAT_HAND_L",
                    "BAT_HIP_L", "BAT_KNEE_L", "BAT_FOOT_L" }
                : new[] { "BAT_UARML", "BAT_FARML", "BAT_HANDL", "BAT_THIGHL", "BAT_CALFL" };
            bool hasSide = false;
            // The first list holds right-side keys and the second the left-side keys at the same
            // index; pairs missing in either skeleton are skipped.
            for (int pair = 0; pair < sLeft.Length; pair++)
            {
                Vector3 a0, a1, c0, c1;
                if (!TrgPos(sLeft[pair], out a0, out a1) || !TrgPos(tLeft[pair], out c0, out c1))
                    continue;
                sourceSide = a0 - c0;
                targetSide = a1 - c1;
                // The squared cross product of unit vectors is sin² of the angle, so 0.08 asks for
                // roughly 16° or more between side and up in both skeletons.
                if (Vector3.Cross(sourceUp.normalized, sourceSide.normalized).sqrMagnitude > 0.08f &&
                    Vector3.Cross(targetUp.normalized, targetSide.normalized).sqrMagnitude > 0.08f)
                {
                    hasSide = true;
                    break;
                }
            }
            if (!hasSide)
                throw new global::System.IO.InvalidDataException(
                    family + ": iki tarafta ortak, ayrık kol veya bacak çifti yok (" +
                    names.Count + " kemik)");
            // Rotates directions from the clip's up/side frame into the rig's up/side frame.
            Quaternion frame = Frame(targetUp, targetSide) *
                               Quaternion.Inverse(Frame(sourceUp, sourceSide));
            // Only runtime scale and direction should be normalized.
            float scale = targetUp.magnitude / sourceUp.magnitude;
            // Written as a negated range so that NaN or infinity, from a zero-length clip up axis,
            // is rejected too.
            if (!(scale > 1e-4f && scale < 1e4f))
                throw new global::System.IO.InvalidDataException("iskelet ölçeği");

            int mapped = 0, bodyMapped = 0;
            // Starts at 1, so bone 0 is never driven. Clip bones with no matching rig bone, or
            // whose match has no parent, leave a null joint.
            for (int i = 1; i < n; i++)
            {
                Transform tr;
                if (!names.TryGetValue(Key(ignite.names[i]), out tr) || tr.parent == null) continue;
                Matrix4x4 me = Rest(rest, tr);
                Matrix4x4 parent = Rest(rest, tr.parent);
                int p = ignite.parents[i];
                // An unskinned pelvis parent uses its live world matrix.
                if (!rest.ContainsKey(tr.parent) && i == hip) parent = tr.parent.localToWorldMatrix;
                var refW = frame * src[p].rotation;
                // bindPos and bindRot are the rig's rest pose in local space; basis carries
                // clip-local rotations into this bone's rest frame; offsetMap turns clip
                // translations into scaled rig-parent-local offsets.
                joints[i] = new Joint {
                    t = tr, entryPos = tr.localPosition, entryRot = tr.localRotation,
                    // Preserve the retained skeleton's authored socket lengths
                    // while contributing the source frame's deltas.
                    bindPos = parent.inverse.MultiplyPoint3x4(At(me)),
                    bindRot = Quaternion.Inverse(parent.rotation) * me.rotation,
                    basis = Quaternion.Inverse(me.rotation) * frame * src[i].rotation,
                    offsetMap = parent.inverse * Matrix4x4.TRS(
                        Vector3.zero, refW, Vector3.one * scale)
                };
                joints[i].srcLocalFrame = src[i].rotation;
                joints[i].srcParentFrame = src[p].rotation;
                joints[i].sourcePoint = At(src[i]);
                joints[i].worldOffset = parent.inverse * Matrix4x4.TRS(
                    Vector3.zero, frame, Vector3.one * scale);
                // Source bones can be absent from the target skeleton. Walk up
                // to the nearest bound ancestor and compose the missing source
                // rotations through that shared hierarchy.
                var collapsed = new List<int>();
                // Indices rise and parents come earlier, so a null ancestor here is one with no
                // match. The walk stops below index 0, and the list is reversed so the topmost
                // skipped bone comes first.
                for (int up = p; up > 0 && joints[up] == null; up = ignite.parents[up])
                    collapsed.Add(up);
                if (collapsed.Count > 0)
                {
                    collapsed.Reverse();
                    joints[i].collapsed = collapsed.ToArray();
                }
                mapped++;
                if (Key(ignite.names[i]).StartsWith("BAT_", StringComparison.Ordinal)) bodyMapped++;
            }
            // At least 8 matched keys starting with "BAT_" are required, along with head and spine
            // keys in the rig.
            if (bodyMapped < 8 || !names.ContainsKey("BAT_HEAD") ||
                !names.ContainsKey(ash ? "BAT_SPINE_1" : "BAT_SPINE1"))
                throw new global::System.IO.InvalidDataException(family + ": " + bodyMapped + " gövde kemiği eşleşti (" + mapped + " toplam)");
            FireBone = names[ash ? "BAT_SPINE_1" : "BAT_SPINE1"];
        }

        public void Sample(float age, float phase, float intro, float fade)
        {
            // w is the run weight. Example: intro 0.5, fade 0.25, age 0.625 gives w = 0.5. runT
            // freezes the ignite clip once the fade ends.
            float w = Mathf.Clamp01((age - intro) / fade);
            float runT = Mathf.Min(age, intro + fade);
            // Blend in from the entry pose over a short interval so the first
            // sampled frame does not snap the body.
            float publish = Mathf.Clamp01(age / 0.13f);
            for (int i = 1; i < joints.Length; i++)
            {
                var j = joints[i];
                if (j == null || j.t == null) continue;
                Vector3 ip, rp;
                Quaternion iq, rq;
                ignite.At(ignitionLead + runT, false, i, out ip, out iq);
                if (w > 0f) { run.At(phase, true, i, out rp, out rq);
                    ip = Vector3.Lerp(ip, rp, w); iq = Quaternion.Slerp(iq, rq, w); }
                // The pelvis keeps only its vertical clip offset, so the body does not drift
                // sideways from the clip's root motion.
                if (i == hip) ip = new Vector3(0f, ip.y, 0f);
                var deltaP = j.offsetMap.MultiplyVector(ip);
                // Motion of skipped ancestors is rebuilt in clip world space: each one rotates
                // about its rest point by its animated rotation, turned into world terms through
                // its rest rotation, and its translation is expressed in its parent's rest frame.
                if (j.collapsed != null)
                {
                    Matrix4x4 chain = Matrix4x4.identity;
                    Quaternion collapsedRot = Quaternion.identity;
                    foreach (int c in j.collapsed)
                    {
                        Vector3 cp, runC; Quaternion cq, runCq;
                        ignite.At(ignitionLead + runT, false, c, out cp, out cq);
                        if (w > 0f) { run.At(phase, true, c, out runC, out runCq);
                            cp = Vector3.Lerp(cp, runC, w);
                            cq = Quaternion.Slerp(cq, runCq, w); }
                        var from = sourceRest[c];
                        Quaternion inverse = from.rotation * cq *
                            Quaternion.Inverse(from.rotation);
                        Vector3 point = At(from);
                        int parent = ignite.parents[c];
                        Vector3 parentOffset = parent >= 0 ?
                            sourceRest[parent].rotation * cp : cp;
                        chain = chain *
                            Matrix4x4.TRS(point + parentOffset, inverse, Vector3.one) *
                            Matrix4x4.Translate(-point);
                        collapsedRot = collapsedRot * inverse;
                    }
                    Vector3 source = j.srcParentFrame * ip;
                    // The joint's clip point is moved through the chain, and the resulting
                    // displacement is taken into rig-parent-local space.
                    deltaP = j.worldOffset.MultiplyVector(
                        chain.MultiplyPoint3x4(j.sourcePoint + source) - j.sourcePoint);
                    // The combined world rotation of skipped bones is brought into this bone's
                    // clip frame and applied before its own rotation.
                    iq = Quaternion.Inverse(j.srcLocalFrame) * collapsedRot *
                        j.srcLocalFrame * iq;
                }
                j.lastPos = Vector3.Lerp(j.entryPos, j.bindPos + deltaP, publish);
                j.lastRot = Quaternion.Slerp(j.entryRot,
                    j.bindRot * j.basis * iq * Quaternion.Inverse(j.basis), publish);
                j.t.SetLocalPositionAndRotation(j.lastPos, j.lastRot);
                j.wrote = true;
            }
        }

        // Restore only while our published local transform is still current.
        // Cancellation must never undo later combat ownership.
        public void Release()
        {
            // An instance that never went through Bind has no joints, and nothing is restored.
            if (joints == null) return;
            foreach (var j in joints)
            {
                if (j == null || j.t == null || !j.wrote) continue;
                // Restores only if the bone is still within about 3 mm and about 0.9° of the last
                // written pose; Abs makes q and -q count as the same rotation.
                if ((j.t.localPosition - j.lastPos).sqrMagnitude < 1e-5f &&
                    Mathf.Abs(Quaternion.Dot(j.t.localRotation, j.lastRot)) > 0.99997f)
                    j.t.SetLocalPositionAndRotation(j.entryPos, j.entryRot);
            }
        }
    }
}
