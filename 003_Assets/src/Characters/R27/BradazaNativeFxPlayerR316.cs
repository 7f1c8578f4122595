/*
 * Plays one effect instance as a particle simulation that builds its own meshes. Configure or
 * ConfigureWorld stores the binding and queues its opening events: phase 0, or phase 3 for
 * missiles. Release queues phase 1 and Hit queues phase 2. Update turns due events into emitters,
 * tints or trails and steps the simulation 30 times per second of game time. It destroys the
 * object once everything has drained or a deadline passes. LateUpdate rebuilds one mesh per
 * texture and mode from the live particles, and a static counter shares a particle budget across
 * all instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Bradaza.Combat;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaNativeFxPlayerR316 : MonoBehaviour
    {
        /// <summary>
        /// Caps on particles and emitters for each instance, and on the vertices of each batch
        /// mesh, checked before any quad, beam or model part is added. The last value caps
        /// particles across all instances through liveParticles.
        /// </summary>
        const int ParticleLimit = 2048, EmitterLimit = 512, VertexLimit = 60000, GlobalParticleLimit = 16000;
        /// <summary>
        /// Counts particles alive in every instance. Emit raises it, while expiry, StopChannel and
        /// OnDestroy lower it, never below zero.
        /// </summary>
        static int liveParticles;
        /// <summary>
        /// Resets the static budget and the ground-query throttle when runtime subsystems register,
        /// so values left over from a previous run start fresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetBudget() { liveParticles = 0; groundFrameR3118 = -1; groundQueriesR3118 = 0; }
        Func<Material, Material> materialVariantR755;
        /// <summary>
        /// Keeps the resolver for batches that GetBatch creates later and reapplies it to existing
        /// batches from their stored source material, so repeated calls never stack variants. A
        /// null resolver, or one that returns null, restores the source material.
        /// </summary>
        public void SetMaterialVariantR755(Func<Material, Material> resolver)
        {
            materialVariantR755 = resolver;
            foreach (var batch in batches.Values)
            {
                if (batch.renderer == null) continue;
                var source = batch.sourceMaterialR755;
                var variant = source != null && resolver != null ? resolver(source) : source;
                batch.renderer.sharedMaterial = variant != null ? variant : source;
            }
        }
        BradazaFxBindingR316 binding;
        Combatant owner, target;
        Vector3 point;
        /// <summary>
        /// clock counts seconds since setup, and accumulator holds time not yet consumed by 30 Hz
        /// steps. scale maps source units to world units, and deadline is the hard lifetime that
        /// Update enforces.
        /// </summary>
        float radius, duration, visualSeconds, scale, clock, accumulator, deadline;
        /// <summary>
        /// released marks that the cast has let go, and world effects start released. awaitingHit
        /// keeps a released effect alive until Hit queues phase 2. worldOnly turns off the owner
        /// checks in Update.
        /// </summary>
        bool released, projectile, awaitingHit, worldOnly;
        Quaternion directionR37=Quaternion.identity;
        /// <summary>
        /// Ignores near-zero directions, so the last valid aim is kept. Emitters from directed
        /// events pick up the new rotation on the next Step.
        /// </summary>
        public void AimDirectionR37(Vector3 direction)
        {
            if(direction.sqrMagnitude>0.001f)directionR37=Quaternion.LookRotation(direction.normalized,Vector3.up);
        }
        readonly List<Emitter> emitters = new List<Emitter>();
        readonly List<Particle> particles = new List<Particle>();
        readonly List<Pending> pending = new List<Pending>();
        readonly Dictionary<string, Batch> batches = new Dictionary<string, Batch>();
        /// <summary>
        /// Meshes handed over through Own; OnDestroy destroys them.
        /// </summary>
        readonly List<Mesh> ownedMeshes = new List<Mesh>();
        readonly List<ModelMotion> modelMotions = new List<ModelMotion>();
        readonly List<BradazaSourceTintR316> tints = new List<BradazaSourceTintR316>();
        readonly List<BradazaFxEventR316> trails = new List<BradazaFxEventR316>();
        readonly List<Vector3> trailPoints = new List<Vector3>();
        /// <summary>
        /// Caches bone lookups by name, including misses stored as null. A null entry is searched
        /// again on the next request.
        /// </summary>
        readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        readonly System.Random random = new System.Random();
        public bool ReleasedR3111 => released;
        public bool AuthoredR3111 => binding != null && binding.authoredTimeline;
        public bool CancelledR3111 { get; private set; }
        public void Own(Mesh mesh) { ownedMeshes.Add(mesh); }
        /// <summary>
        /// Registers a mesh for vertex animation only if the model has more than one frame and a
        /// complete skin table of twelve floats per bone per frame, and the part has a first bone.
        /// For example, 10 frames and 4 bones need exactly 480 floats. Otherwise the mesh stays
        /// static. The buffer holds one Vector3 per three floats of part vertex data.
        /// </summary>
        public void Animate(Mesh mesh, BradazaFxModelR316 model, BradazaFxPartR316 part)
        {
            if (model.frameCount <= 1 || model.skinMatrices == null || model.skinMatrices.Length != model.frameCount*model.boneCount*12 || part.bone0 == null) return;
            mesh.MarkDynamic();
            modelMotions.Add(new ModelMotion { mesh=mesh, model=model, part=part, vertices=new Vector3[part.vertices.Length/3] });
        }
        /// <summary>
        /// Sets up an effect tied to a caster. Life is clamped to 0–60 seconds. Scale is the world
        /// radius over the source radius, clamped to 0.01–0.25, with 0.1 as fallback: 3 over 20
        /// gives 0.15, and 10 over 20 gives 0.5, clamped to 0.25. The deadline is motion plus life
        /// plus 12 seconds, but at least 15.
        /// </summary>
        public void Configure(BradazaFxBindingR316 data, Combatant caster, Combatant victim, Vector3 ground, float worldRadius, float life, float motion, bool missile)
        {
            binding = data; owner = caster; target = victim; point = ground; radius = worldRadius; duration = Mathf.Clamp(life,0f,60f); visualSeconds = motion; projectile = missile; worldOnly=false;
            // Height that ground-conforming quads are lifted from: the caster's feet, or the given
            // point when there is no caster.
            groundReferenceR3118 = caster != null ? caster.transform.position.y : ground.y;
            scale = worldRadius > 0f && data.sourceRadius > 0f ? worldRadius / data.sourceRadius : 0.1f;
            scale = Mathf.Clamp(scale,0.01f,0.25f); deadline = Mathf.Max(15f, visualSeconds + duration + 12f);
            Schedule(missile ? 3 : 0);
        }

        /// <summary>
        /// Sets up an effect with no caster or target. It is marked released at once so it can end
        /// when its content drains, and worldOnly so Update never cancels it for lacking an owner.
        /// </summary>
        public void ConfigureWorld(BradazaFxBindingR316 data, Vector3 ground, float life, float motion)
        {
            binding = data; owner = target = null; point = ground; radius = 0f; duration = Mathf.Clamp(life,0f,60f);
            visualSeconds = motion; projectile = awaitingHit = false; worldOnly = true; released = true;
            groundReferenceR3118 = ground.y; scale = 0.1f; deadline = Mathf.Max(15f, visualSeconds + duration + 12f);
            Schedule(0);
        }

        /// <summary>
        /// Runs once; later calls return immediately. Queues phase 1 and, with includeHit, phase 2
        /// right away. Without includeHit on a projectile binding, awaitingHit keeps the effect
        /// alive until Hit supplies phase 2.
        /// </summary>
        public void Release(bool includeHit = true)
        {
            if (released) return; released = true; awaitingHit = !includeHit && binding.projectile; Schedule(1); if (includeHit) Schedule(2);
        }
        /// <summary>
        /// Clears the hit wait, retargets to the struck combatant and point, and queues phase 2. It
        /// does not check for earlier calls, so each call queues the hit events again.
        /// </summary>
        public void Hit(Combatant victim, Vector3 at) { awaitingHit = false; target = victim; point = at; Schedule(2); }
        /// <summary>
        /// Clearing the target makes later target-anchored events and endpoint resolution fall back
        /// to this point.
        /// </summary>
        public void HoldImpactR3118(Vector3 at) { point = at; target = null; }
        /// <summary>
        /// The flag is set before destruction so callers can tell an abort from a natural end.
        /// OnDestroy still performs the cleanup.
        /// </summary>
        public void Cancel() { CancelledR3111 = true; Destroy(gameObject); }
        /// <summary>
        /// Stops all further emission while letting particles already spawned age out. Queued
        /// events, emitters and trails are dropped, particles lose their emitter link so beams stop
        /// re-resolving endpoints, and renderers under this object are disabled.
        /// </summary>
        public void FinishProjectile()
        {
            projectile = false; released = true; pending.Clear(); emitters.Clear(); trails.Clear();
            foreach (var p in particles)p.emitter = null;
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
        }
        /// <summary>
        /// Ends only what events with trackEndpoints drive: their queued events, emitters and
        /// linked particles. Each removed particle is returned to the shared budget, and other
        /// events keep running.
        /// </summary>
        public void StopChannel()
        {
            pending.RemoveAll(p => p.ev.trackEndpoints);
            emitters.RemoveAll(e => e.sourceEvent != null && e.sourceEvent.trackEndpoints);
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                if (particles[i].emitter?.sourceEvent?.trackEndpoints != true) continue;
                particles[i].alive = false; particles.RemoveAt(i); liveParticles = Mathf.Max(0, liveParticles - 1);
            }
        }
        /// <summary>
        /// Picks uniformly between the first two entries of a range, and reversed bounds work as
        /// well. A null or shorter array gives the fallback.
        /// </summary>
        float Rand(float[] range, float fallback = 0f) { return range != null && range.Length >= 2 ? Mathf.Lerp(range[0], range[1], (float)random.NextDouble()) : fallback; }
        float Unit() { return (float)random.NextDouble(); }
        /// <summary>
        /// Queues each event of the phase at clock plus its delay. For phase 0 on a non-authored
        /// timeline, delays stretch by motion time over animation length. For example, a 0.5 s
        /// delay with 1.2 s of motion over a 0.6 s animation fires 1.0 s later.
        /// </summary>
        void Schedule(int phase)
        {
            if (binding?.events == null) return;
            float speed = !binding.authoredTimeline && binding.animationSeconds > 0.01f ? visualSeconds / binding.animationSeconds : 1f;
            foreach (var e in binding.events) if (e.phase == phase) pending.Add(new Pending { ev = e, at = clock + e.delay * (phase == 0 ? speed : 1f) });
        }
        /// <summary>
        /// An empty name resolves to the owner's transform. Other names are searched under the
        /// owner's visual root, or under its transform when it has none, and the result is cached.
        /// </summary>
        Transform SourceBone(string name)
        {
            if (string.IsNullOrEmpty(name)) return owner != null ? owner.transform : null;
            if (boneCache.TryGetValue(name, out var cached) && cached != null) return cached;
            var root = owner != null && owner.VisualRoot != null ? owner.VisualRoot.transform : (owner != null ? owner.transform : null);
            var found = BradazaNativeFxR316.Bone(root, name);
            boneCache[name] = found; return found;
        }
        /// <summary>
        /// Turns a due event into its effect. Trail events are kept only on projectiles and drawn
        /// in LateUpdate, and tint events colour the owner or target. Every other kind becomes an
        /// emitter, provided its system is supported. Anchor 1 selects the target side; any other
        /// value selects the owner side.
        /// </summary>
        void StartEvent(BradazaFxEventR316 e)
        {
            if (e.kind == "trail") { if (projectile) trails.Add(e); return; }
            if (e.kind == "tint")
            {
                var actor = e.anchor == 1 && target != null ? target : owner;
                if (actor != null && actor.VisualRoot != null && e.tintColor != null && e.tintColor.Length == 3)
                {
                    var manager = actor.VisualRoot.GetComponent<BradazaSourceTintR316>();
                    if (manager == null)
                        manager = actor.VisualRoot.AddComponent<BradazaSourceTintR316>();
                    // A key derived from this component lets several effects tint one actor, and
                    // lets Update and OnDestroy find or remove this instance's entry.
                    manager.Apply(BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(this), new Color(e.tintColor[0], e.tintColor[1], e.tintColor[2]), e.tintTimes);
                    if (!tints.Contains(manager)) tints.Add(manager);
                }
                return;
            }
            var d = BradazaNativeFxR316.System(e.system); if (d == null || !d.supported) return;
            var follow = e.anchor == 1 ? null : SourceBone(e.bone);
            // Projectile bone events search this object's own hierarchy and fall back to its
            // transform.
            if (projectile && e.projectileBoneR37) follow = BradazaNativeFxR316.Bone(transform, e.bone) ?? transform;
            Vector3 pos = projectile ? (e.projectileBoneR37 && follow != null ? follow.position : transform.position)
                : e.anchor == 1 ? (target != null ? target.AimPoint : point) : (follow != null ? follow.position : (owner != null ? owner.AimPoint : point));
            // A target-anchored event without a target starts at the stored point, whether or not
            // it is a projectile.
            if (e.anchor == 1 && target == null) pos = point;
            // Ground-anchored events start at the actor's feet instead of its aim point, and they
            // stop following.
            if (e.groundAnchor)
            {
                pos = e.anchor == 1 ? (target != null ? target.transform.position : point) : (owner != null ? owner.transform.position : point);
                follow = null;
            }
            // The default rotation keeps only the owner's yaw, so the effect stays level. Directed
            // events use the last aim direction, and projectile events may follow the projectile's
            // full rotation.
            Quaternion rot = owner != null ? Quaternion.Euler(0f, owner.transform.eulerAngles.y, 0f) : Quaternion.identity;
            if (e.directedR37)
            {
                rot = directionR37;
            }
            else if(projectile&&e.followRotationR37)
            {
                rot=transform.rotation;
            }
            // The authored offset is rotated and scaled to world units. Following emitters store
            // it and reapply it each step.
            Vector3 offset = rot * BradazaNativeFxR316.Vector(e.offset) * scale;
            Transform followed = projectile ? (e.projectileBoneR37 ? follow : transform)
                : e.follow ? follow : null;
            // An explicit emission time wins. Sustained events last for the longer of life and
            // motion. Zero lets AddEmitter fall back to the system's own life.
            float emission = e.emissionSeconds > 0f ? e.emissionSeconds : (e.sustain ? Mathf.Max(duration, visualSeconds) : 0f);
            var end = target != null ? (BradazaNativeFxR316.Bone(target.VisualRoot != null ? target.VisualRoot.transform : target.transform, e.targetBone)?.position ?? target.AimPoint) : point;
            // Naming a target bone, ending locally or ending on the owner turns the event into a
            // beam with its own endpoint.
            bool beam = !string.IsNullOrEmpty(e.targetBone) || e.localEnd || e.endOnOwner;
            // Ground-drawn systems are lifted at least 0.08 units above the anchor.
            if (e.groundAnchor && d.ground) offset.y = Mathf.Max(0.08f, offset.y);
            var emitter = AddEmitter(d, pos + offset, rot, followed, offset, e.particleScale > 0f ? e.particleScale : scale, emission, end, beam, 0, null);
            if (emitter != null)
            {
                emitter.sourceEvent = e;
                emitter.opacity = e.opacity > 0f ? e.opacity : 1f;
                emitter.emissionMultiplier = e.emissionMultiplier > 0f ? e.emissionMultiplier : 1f;
                emitter.maxBeamAmplitude = e.maxBeamAmplitude;
                // The size cap is a fraction of the world radius. Zero, or no radius, leaves quads
                // uncapped.
                emitter.maxSize = e.maxSizeRadius > 0f && radius > 0f ? e.maxSizeRadius * radius : 0f;
                emitter.conformToGround = e.conformToGround;
                // Height above the ground reference at spawn, reused as the lift for
                // ground-conforming quads.
                emitter.groundOffset = emitter.origin.y - groundReferenceR3118;
                emitter.brightness = e.brightness > 0f ? e.brightness : 1f;
                emitter.beamWidthPixels = e.beamWidthPixels;
                ResolveEndpoints(emitter);
            }
        }
        /// <summary>
        /// Returns null when the system is missing or unsupported, the emitter cap is reached, or
        /// attached emitters nest more than three deep. Times count 30 Hz steps: seconds times 30,
        /// else the system life as given, else the longer of motion and life in steps. The result
        /// is clamped to 1–1800 and shifted by a random initial delay, so 2 seconds becomes 60
        /// steps.
        /// </summary>
        Emitter AddEmitter(BradazaFxSystemR316 d, Vector3 pos, Quaternion rot, Transform follow, Vector3 offset, float sizeScale, float seconds, Vector3 end, bool beam, int depth, Particle parent)
        {
            if (d == null || !d.supported || emitters.Count >= EmitterLimit || depth > 3) return null;
            float first = Mathf.Max(0f,Rand(d.initialDelay));
            float stop = seconds > 0f ? seconds * 30f : (d.systemLife > 0f ? d.systemLife : Mathf.Max(visualSeconds, duration)*30f);
            var smoke=new Emitter(){def=d,origin=pos,rotation=rot,follow=follow,offset=offset,scale=sizeScale,next=first,stop=first+Mathf.Clamp(stop,1f,30f*60f),end=end,targetBeam=beam,depth=depth,attachedTo=parent};
            emitters.Add(smoke);
            return smoke;
        }
        /// <summary>
        /// Refreshes an event emitter's origin from the transform it follows, then sets its end.
        /// The end is the named owner bone, the origin itself, or the target bone. A missing target
        /// bone gives the target's aim point, and no target gives the stored point. Any end offset
        /// is then added in the emitter's rotation. Called at event start and each frame for
        /// tracking beams and stretched models.
        /// </summary>
        void ResolveEndpoints(Emitter emitter)
        {
            var ev=emitter.sourceEvent; if(ev==null)return;
            if(emitter.follow!=null)emitter.origin=emitter.follow.position+emitter.offset;
            if(ev.endOnOwner){var bone=SourceBone(ev.targetBone);emitter.end=bone!=null?bone.position:emitter.origin;}
            else if(ev.localEnd)emitter.end=emitter.origin;
            else if(!string.IsNullOrEmpty(ev.targetBone)) emitter.end=target!=null?(BradazaNativeFxR316.Bone(target.VisualRoot!=null?target.VisualRoot.transform:target.transform,ev.targetBone)?.position??target.AimPoint):point;
            if(ev.endOffset!=null)emitter.end+=emitter.rotation*BradazaNativeFxR316.Vector(ev.endOffset)*(ev.endOffsetScale>0f?ev.endOffsetScale:emitter.scale);
        }
        /// <summary>
        /// The order matters: cancel checks, model animation, due events and fixed steps come
        /// before the end check, so an effect drained this frame is destroyed at once.
        /// </summary>
        void Update()
        {
            if (binding == null) return;
            // Cancels when a caster-bound effect has lost its owner, when the owner is inactive,
            // or when an unreleased, non-projectile cast's owner can no longer use abilities.
            if ((!worldOnly && owner == null) || (owner != null && (!owner.gameObject.activeInHierarchy || (!worldOnly && !released && !projectile && !owner.CanUseAbilitiesR29)))) { Cancel(); return; }
            float dt = Time.deltaTime; clock += dt; accumulator += dt;
            foreach(var motion in modelMotions)
            {
                // Model frames follow the clock at the model's fps and loop. Vertices are rebuilt
                // only when the frame index changes.
                int frame=Mathf.FloorToInt(clock*motion.model.fps)%motion.model.frameCount;
                if(frame==motion.previous)continue;
                motion.previous=frame;
                for (int v=0;v<motion.vertices.Length;v++) motion.vertices[v]=BradazaNativeFxR316.ModelVertex(motion.model,motion.part,frame,v);
                motion.mesh.vertices=motion.vertices;motion.mesh.RecalculateBounds();
            }
            // Walks backwards so that removing a started event does not skip the entry after it.
            for (int i = pending.Count - 1; i >= 0; i--) if (clock >= pending[i].at) { var e = pending[i].ev; pending.RemoveAt(i); StartEvent(e); }
            // Runs at most 15 steps per frame, half a second of simulation. Time beyond that stays
            // in the accumulator for later frames.
            int guard = 0; while (accumulator >= 1f / 30f && guard++ < 15) { Step(); accumulator -= 1f / 30f; }
            bool tintActive = false;
            foreach (var tintManager in tints)
                if (tintManager != null && tintManager.Has(BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(this))) { tintActive = true; break; }
            // Ends at the deadline, or once released with no hit awaited, no pending events,
            // emitters or particles, and no tint of this instance still active.
            if (clock > deadline || (released && !awaitingHit && pending.Count == 0 && emitters.Count == 0 && particles.Count == 0 && !tintActive)) { Destroy(gameObject); return; }
        }
        /// <summary>
        /// Picks a spawn point in the emission volume in local units, and the radius changes with
        /// the emitter's age but never drops below zero. Solid cylinders use the square root of a
        /// random value and solid spheres the cube root, so points spread evenly. Hollow volumes
        /// stay on the surface. An unknown volume spawns at the volume offset alone.
        /// </summary>
        Vector3 SpawnOffset(Emitter e)
        {
            var d = e.def; float angle = Unit() * Mathf.PI * 2f; float r = Mathf.Max(0f, d.radius + d.radiusRate * e.frame); Vector3 offset = Vector3.zero;
            switch (d.volume)
            {
                case "CylinderEmissionVolume": r *= d.hollow ? 1f : Mathf.Sqrt(Unit()); offset = new Vector3(Mathf.Cos(angle)*r,(Unit()-.5f)*d.length,Mathf.Sin(angle)*r); break;
                case "SphereEmissionVolume": { float cos = Unit()*2f-1f, sin = Mathf.Sqrt(Mathf.Max(0,1-cos*cos)), rr=r*(d.hollow?1f:Mathf.Pow(Unit(),1f/3f)); offset = new Vector3(sin*Mathf.Cos(angle),cos,sin*Mathf.Sin(angle))*rr; break; }
                case "LineEmissionVolume": offset = Vector3.Lerp(BradazaNativeFxR316.Vector(d.start),BradazaNativeFxR316.Vector(d.end),Unit()); break;
                case "BoxEmissionVolume": Vector3 half=BradazaNativeFxR316.Vector(d.half); offset=new Vector3((Unit()*2f-1f)*Mathf.Abs(half.x),(Unit()*2f-1f)*Mathf.Abs(half.y),(Unit()*2f-1f)*Mathf.Abs(half.z)); break;
            }
            return offset + BradazaNativeFxR316.Vector(d.volumeOffset);
        }
        /// <summary>
        /// Spawns one particle unless this instance or the shared budget is full. The emitter's
        /// rotation and scale shape its start point and velocity. Random alpha position, colour
        /// shift and phase are drawn once here and stay fixed. Only emitters that track endpoints
        /// stay linked to their particles.
        /// </summary>
        void Emit(Emitter e)
        {
            if (particles.Count >= ParticleLimit || liveParticles >= GlobalParticleLimit) return; var d = e.def; Vector3 local = SpawnOffset(e);
            // A spawn point at the centre has no direction, so a random one is used instead.
            Vector3 dir = local.sqrMagnitude > .0001f ? local.normalized : new Vector3(Unit()-.5f,Unit()-.5f,Unit()-.5f).normalized;
            Vector3 vel;
            // Ortho velocity uses the negated y range for x, the z range for y and the x range for
            // z.
            if (d.velocity == "OrthoEmissionVelocity") vel = new Vector3(-Rand(d.vy), Rand(d.vz), Rand(d.vx));
            else if (d.velocity == "CylindricalEmissionVelocity") vel = new Vector3(dir.x,0,dir.z).normalized*Rand(d.radial) + Vector3.up*Rand(d.normal);
            else vel = dir*Rand(d.outward) + Vector3.up*Rand(d.other);
            var p = new Particle { def=d, position=e.origin+e.rotation*local*e.scale, origin=e.origin, end=e.end, rotation=e.rotation, velocity=e.rotation*vel*e.scale, life=Mathf.Clamp(Rand(d.life,1f),1f,1800f), size=Mathf.Max(0,Rand(d.size,1f)+Rand(d.startSizeRate)*e.frame), sizeRate=Rand(d.sizeRate), sizeDamping=Rand(d.sizeDamping,1f), angle=Rand(d.angle), angleRate=Rand(d.angleRate), angleDamping=Rand(d.angleDamping,1f), velocityDamping=Rand(d.velocityDamping,1f), scale=e.scale, alphaRandom=Unit(), colorShift=Rand(d.colorScale)/255f, phase=Unit()*Mathf.PI*2f, beam=e.targetBeam, emitter=e.sourceEvent != null && e.sourceEvent.trackEndpoints ? e : null, opacity=e.opacity, maxBeamAmplitude=e.maxBeamAmplitude, maxSize=e.maxSize, conformToGround=e.conformToGround, groundOffset=e.groundOffset, brightness=e.brightness, beamWidthPixels=e.beamWidthPixels };
            particles.Add(p); liveParticles++;
            // An attached system gives each particle its own child emitter, which follows the
            // particle and is removed when the particle dies.
            if (!string.IsNullOrEmpty(d.attached))
            {
                var child=AddEmitter(BradazaNativeFxR316.System(d.attached),p.position,p.rotation,null,Vector3.zero,p.scale,0f,p.end,p.beam,e.depth+1,p);
                if(child!=null){child.opacity=e.opacity;child.emissionMultiplier=e.emissionMultiplier;child.maxSize=e.maxSize;child.conformToGround=e.conformToGround;child.groundOffset=p.position.y-groundReferenceR3118;child.brightness=e.brightness;child.beamWidthPixels=e.beamWidthPixels;}
            }
        }
        /// <summary>
        /// Advances one 1/30 s step. Particles age by one and are removed at their life. Position
        /// moves before damping and gravity change velocity, so a change shows a step later.
        /// Emitters then update origin and rotation, stop at their last step, and emit a burst on
        /// each due step.
        /// </summary>
        void Step()
        {
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i]; p.age++; if (p.age >= p.life) { p.alive=false; particles.RemoveAt(i); liveParticles=Mathf.Max(0,liveParticles-1); continue; }
                p.position += p.velocity; p.velocity *= p.velocityDamping; p.velocity += Vector3.up*p.def.gravity*p.scale; p.position += p.rotation*BradazaNativeFxR316.Vector(p.def.drift)*p.scale;
                p.size = Mathf.Max(0,p.size+p.sizeRate); p.sizeRate *= p.sizeDamping; p.angle += p.angleRate; p.angleRate *= p.angleDamping;
            }
            for (int i = emitters.Count - 1; i >= 0; i--)
            {
                var e=emitters[i]; if(e.attachedTo!=null){if(!e.attachedTo.alive){emitters.RemoveAt(i);continue;}e.origin=e.attachedTo.position;} else if(e.follow!=null)e.origin=e.follow.position+e.offset;
                if (e.sourceEvent != null && e.sourceEvent.directedR37) e.rotation = directionR37;
                else if (e.sourceEvent != null && e.sourceEvent.followRotationR37) e.rotation = transform.rotation;
                if (e.frame >= e.stop) { emitters.RemoveAt(i); continue; }
                if (e.frame >= e.next)
                {
                    float rate = Rand(e.def.burst,1f)*e.emissionMultiplier;
                    // Authored timelines round randomly: a rate of 2.3 gives 3 particles 30
                    // percent of the time and 2 otherwise, so the average holds. Other timelines
                    // round to nearest. Both cap each burst at 128.
                    int n = AuthoredR3111 ? Mathf.Clamp(Mathf.FloorToInt(rate)+(Unit()<rate-Mathf.Floor(rate)?1:0),0,128) : Mathf.Clamp(Mathf.RoundToInt(rate),0,128);
                    for (int j = 0; j < n; j++) Emit(e);
                    // One-shot systems emit once. Others wait at least one step, or the random
                    // delay if longer.
                    e.next = e.def.oneShot ? float.PositiveInfinity : e.frame + Mathf.Max(1f, Rand(e.def.delay,1f));
                }
                e.frame++;
            }
        }
        /// <summary>
        /// Colour and alpha keys are piecewise linear in age. The loop stops at the first pair
        /// whose right key is at or past the age, so later ages hold the last value. Alpha keys are
        /// min–max bands sampled at the particle's fixed random position. For example, keys at age
        /// 0 and 10 with alpha 1 and 0 give 0.5 at age 5.
        /// </summary>
        Color ColorAt(Particle p)
        {
            var cs = p.def.colors; Color c = Color.white;
            if (cs != null && cs.Length > 0) { var a = cs[0]; c = new Color(a.r,a.g,a.b,1); for (int i=1;i<cs.Length;i++) { var left=cs[i-1]; var right=cs[i]; float t=Mathf.InverseLerp(left.frame,right.frame,p.age); c = Color.Lerp(new Color(left.r,left.g,left.b),new Color(right.r,right.g,right.b),t); if(p.age<=right.frame)break; } }
            float alpha=1; var alphas=p.def.alphas;
            if(alphas!=null&&alphas.Length>0){alpha=Mathf.Lerp(alphas[0].min,alphas[0].max,p.alphaRandom);for(int i=1;i<alphas.Length;i++){var left=alphas[i-1];var right=alphas[i];alpha=Mathf.Lerp(Mathf.Lerp(left.min,left.max,p.alphaRandom),Mathf.Lerp(right.min,right.max,p.alphaRandom),Mathf.InverseLerp(left.frame,right.frame,p.age));if(p.age<=right.frame)break;}}
            // Each channel is scaled by one plus the shift and floored at zero, then multiplied by
            // brightness. Values above one are kept.
            c.r=Mathf.Max(0f,c.r*(1f+p.colorShift))*p.brightness;
            c.g=Mathf.Max(0f,c.g*(1f+p.colorShift))*p.brightness;
            c.b=Mathf.Max(0f,c.b*(1f+p.colorShift))*p.brightness;
            c.a=Mathf.Clamp01(alpha)*p.opacity;return c;
        }
        /// <summary>
        /// Keeps one batch per texture and mode pair and creates its renderer and dynamic mesh on
        /// first use. A null material gives null and is not cached, so it is requested again on the
        /// next call.
        /// </summary>
        Batch GetBatch(string texture, string mode)
        {
            string key = texture + ":" + mode;
            if (batches.TryGetValue(key, out var batch)) return batch;
            var material = BradazaNativeFxR316.Material(texture, mode);
            if (material == null) return null;
            var child = new GameObject("SourceLayer_" + texture); child.transform.SetParent(transform,false);
            // Authored timeline points and source scale groups are expressed in absolute
            // runtime coordinates even when the caster is moving. Do not inherit
            // the caster position/rotation/scale for single-point, ballistic or trail layers.
            child.transform.SetParent(null); child.transform.position = Vector3.zero; child.transform.rotation = Quaternion.identity; child.transform.localScale = Vector3.one;
            batch = new Batch { mesh = new Mesh { name = "SourceParticles_" + texture }, renderer = child.AddComponent<MeshRenderer>(), sourceMaterialR755=material };
            batch.mesh.MarkDynamic();
            var variant = materialVariantR755 != null ? materialVariantR755(material) : material;
            child.AddComponent<MeshFilter>().sharedMesh = batch.mesh; batch.renderer.sharedMaterial = variant!=null?variant:material;
            batch.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; batch.renderer.receiveShadows = false;
            batches.Add(key, batch); return batch;
        }
        /// <summary>
        /// Adds a quad spanning p plus or minus right and up, which are half extents, unless it
        /// would pass the vertex cap. Atlas cells run left to right from the top row. For example,
        /// 4 frames in 2 columns at frame 3 give a 0.5 by 0.5 cell at u 0.5, v 0.
        /// </summary>
        void Quad(Batch b, Vector3 p, Vector3 right, Vector3 up, Color c, int columns=1, int frames=1, int frame=0)
        {
            if (b == null || b.vertices.Count + 4 > VertexLimit) return; int v=b.vertices.Count;
            b.vertices.Add(p-right-up); b.vertices.Add(p+right-up); b.vertices.Add(p+right+up); b.vertices.Add(p-right+up);
            columns=Mathf.Max(1,columns);frames=Mathf.Max(1,frames);frame=Mathf.Clamp(frame,0,frames-1);int rows=Mathf.CeilToInt(frames/(float)columns);float u=(frame%columns)/(float)columns,vv=1-((frame/columns+1)/(float)rows),w=1f/columns,h=1f/rows;b.uvs.Add(new Vector2(u,vv));b.uvs.Add(new Vector2(u+w,vv));b.uvs.Add(new Vector2(u+w,vv+h));b.uvs.Add(new Vector2(u,vv+h));
            for(int j=0;j<4;j++)b.colors.Add(c);
            b.triangles.Add(v);b.triangles.Add(v+1);b.triangles.Add(v+2);b.triangles.Add(v);b.triangles.Add(v+2);b.triangles.Add(v+3);
        }
        /// <summary>
        /// Draws a camera-facing ribbon of 20 segments from the particle to its end. Tracking
        /// particles re-resolve endpoints first, and non-beam particles end at the system's end
        /// vector from their origin. A sine wave moves the ribbon sideways, with a smaller wave
        /// along the normal, and both taper to zero at the ends.
        /// </summary>
        void Beam(Batch b, Particle p, Camera camera, Color color)
        {
            if (p.emitter != null)
            {
                ResolveEndpoints(p.emitter);
                p.position = p.emitter.origin;
                p.origin = p.emitter.origin;
                p.end = p.emitter.end;
            }
            Vector3 a = p.position;
            Vector3 end = p.beam ? p.end : p.origin + p.rotation * BradazaNativeFxR316.Vector(p.def.end) * p.scale;
            if ((end - a).sqrMagnitude < 0.0001f) return;
            Vector3 axis = end - a; Vector3 side = Vector3.Cross(axis, camera.transform.forward).normalized;
            // A beam pointing along the view makes the cross product vanish, so the camera's right
            // axis is used instead.
            if (side.sqrMagnitude < 0.01f) side = camera.transform.right;
            Vector3 normal = Vector3.Cross(axis.normalized, side);
            float amplitude = Mathf.Abs(p.def.lightningAmplitude != null ? p.def.lightningAmplitude[0] : 0f) * p.scale;
            // A cap limits the amplitude to the cap itself and to 12 percent of the beam length.
            if (p.maxBeamAmplitude > 0f) amplitude = Mathf.Min(amplitude, p.maxBeamAmplitude, axis.magnitude * 0.12f);
            float frequency = p.def.lightningFrequency != null ? Mathf.Max(1f, p.def.lightningFrequency[0]) : 3f;
            int start = b.vertices.Count; const int segs = 20; if (start + (segs+1)*2 > VertexLimit) return;
            float beamWidth = Mathf.Max(0.015f, p.size * p.scale * 0.05f);
            // Pixel widths convert to world units at the beam midpoint's depth, using the visible
            // height at that depth over the screen height in pixels. The result is clamped to
            // 0.06–0.4.
            if(p.beamWidthPixels>0f&&camera.pixelHeight>0){
                float distance=Mathf.Max(.1f,Vector3.Dot((a+end)*.5f-camera.transform.position,camera.transform.forward));
                float onePixel=camera.orthographic?2f*camera.orthographicSize/camera.pixelHeight:
                    2f*distance*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad)/camera.pixelHeight;
                beamWidth=Mathf.Clamp(Mathf.Max(beamWidth,onePixel*p.beamWidthPixels*.5f),.06f,.4f);
            }
            for (int s=0;s<=segs;s++)
            {
                float t=s/(float)segs; float taper=Mathf.Sin(t*Mathf.PI);
                float wave=Mathf.Sin(t*frequency*6.283f+p.phase+p.age*0.7f);
                Vector3 pos=Vector3.Lerp(a,end,t)+side*(wave*amplitude*taper)+normal*(Mathf.Sin(t*13f+p.phase)*amplitude*0.25f*taper);
                b.vertices.Add(pos-side*beamWidth);b.vertices.Add(pos+side*beamWidth);
                b.uvs.Add(new Vector2(0,t));b.uvs.Add(new Vector2(1,t));b.colors.Add(color);b.colors.Add(color);
                if(s<segs){int q=start+s*2;b.triangles.Add(q);b.triangles.Add(q+1);b.triangles.Add(q+2);b.triangles.Add(q+1);b.triangles.Add(q+3);b.triangles.Add(q+2);}
            }
        }
        /// <summary>
        /// Rebuilds every batch mesh each frame after Update has moved things: it clears the
        /// buffers, adds trail quads, then adds each particle as a model, beam, ground grid or
        /// billboard, and uploads. Without a main camera it returns early, and the meshes keep last
        /// frame's geometry.
        /// </summary>
        void LateUpdate()
        {
            var camera = Camera.main; if (camera == null) return;
            foreach (var batch in batches.Values) { batch.vertices.Clear(); batch.uvs.Clear(); batch.colors.Clear(); batch.triangles.Clear(); }
            if (projectile && trails.Count > 0)
            {
                // Adds a point at the front after a move of more than 0.04 units and keeps at most
                // 128 points.
                if (trailPoints.Count == 0 || Vector3.Distance(trailPoints[0], transform.position) > 0.04f) trailPoints.Insert(0, transform.position);
                while (trailPoints.Count > 128) trailPoints.RemoveAt(trailPoints.Count - 1);
                foreach (var trail in trails)
                {
                    var batch = GetBatch(trail.texture, "ADDITIVE"); if (batch == null) continue;
                    // Length and width are source values times 0.1, and width is halved because
                    // Quad takes half extents. Segments fade along the trail, and the last one is
                    // cut to end exactly at the length.
                    float length = Mathf.Max(0.1f,trail.trailLength * 0.1f), width = Mathf.Max(0.01f,trail.trailWidth * 0.1f) * 0.5f, accumulated = 0f;
                    var trailColor = trail.tintColor != null && trail.tintColor.Length == 3 ? new Color(trail.tintColor[0],trail.tintColor[1],trail.tintColor[2],1f) : Color.white;
                    for (int i = 1; i < trailPoints.Count && accumulated < length; i++)
                    {
                        var a = trailPoints[i-1]; var b = trailPoints[i]; float step=Vector3.Distance(a,b); if(step<.001f)continue;
                        if (accumulated + step > length) b = Vector3.Lerp(a,b,(length-accumulated)/step);
                        Vector3 forward = b-a; Vector3 side=Vector3.Cross(forward.normalized,camera.transform.forward).normalized*width;
                        var c=trailColor;c.a=1-accumulated/length;Quad(batch,(a+b)*.5f,side,forward*.5f,c);accumulated+=step;
                    }
                }
            }
            foreach (var p in particles)
            {
                var color = ColorAt(p); if (color.a <= 0 || p.size <= 0) continue;
                if (!string.IsNullOrEmpty(p.def.model))
                {
                    var model = BradazaNativeFxR316.Model(p.def.model);
                    if ((model?.parts) == null) continue;
                    var sourceEvent = p.emitter?.sourceEvent;
                    bool stretch = sourceEvent != null && sourceEvent.stretchModelToTarget;
                    Vector3 stretchAxis = Vector3.right; float length = 0f;
                    // Stretched models span from the emitter origin to its end. Local x from the
                    // model start to the model end maps to 0 up to the full length, while y and z
                    // scale by model width and particle size.
                    if (stretch)
                    {
                        ResolveEndpoints(p.emitter); p.position = p.emitter.origin;
                        stretchAxis = p.emitter.end - p.position; length = stretchAxis.magnitude;
                        if (length < .01f) continue;
                        stretchAxis /= length;
                    }
                    foreach (var part in model.parts)
                    {
                        var batch = GetBatch(part.texture, part.mode); if (batch == null) continue;
                        int start=batch.vertices.Count,count=part.vertices.Length/3;if(start+count>VertexLimit)continue;
                        Quaternion rotation = p.rotation * Quaternion.AngleAxis(p.angle*Mathf.Rad2Deg,Vector3.up);
                        // Age counts 30 Hz steps, so age over 30 gives seconds for the model's
                        // fps.
                        int modelFrame=model.frameCount>1?Mathf.FloorToInt(p.age/30f*model.fps)%model.frameCount:0;
                        Quaternion orientation=stretch ? Quaternion.FromToRotation(Vector3.right,stretchAxis) : rotation;
                        for(int v=0;v<count;v++)
                        {
                            Vector3 local=BradazaNativeFxR316.ModelVertex(model,part,modelFrame,v);
                            if(stretch)
                            {
                                float along=Mathf.InverseLerp(sourceEvent.modelStart,sourceEvent.modelEnd,local.x);
                                local=new Vector3(along*length,local.y*sourceEvent.modelWidth*p.size,local.z*sourceEvent.modelWidth*p.size);
                            }
                            else local*=p.scale*p.size;
                            batch.vertices.Add(p.position+orientation*local);
                            batch.uvs.Add(new Vector2(part.uv[v*2],part.uv[v*2+1]));batch.colors.Add(color);
                        }
                        // Part triangle indices are shifted by the part's first vertex in the
                        // batch.
                        foreach(int tri in part.triangles)batch.triangles.Add(start+tri);
                    }
                    continue;
                }
                var b=GetBatch(p.def.texture,p.def.shader);if(b==null)continue;
                if(p.def.draw=="LightningDraw"||p.def.draw=="StreakDraw"){Beam(b,p,camera,color);continue;}
                // Ground systems lie flat in the particle's rotated plane; all other systems face
                // the camera.
                var right=p.def.ground?p.rotation*Vector3.right:camera.transform.right;
                var up=p.def.ground?p.rotation*Vector3.forward:camera.transform.up;
                // The corner vectors are half extents rotated by the particle angle, and a size
                // cap limits each to half the cap.
                float c=Mathf.Cos(p.angle),s=Mathf.Sin(p.angle);float extent=p.size*p.scale*0.5f;if(p.maxSize>0f)extent=Mathf.Min(extent,p.maxSize*0.5f);Vector3 rr=(right*c+up*s)*extent,uu=(-right*s+up*c)*extent;
                // The atlas frame spreads over the particle's life, sped up by atlas speed and
                // held on the last frame. For example, life 31 with 8 frames at age 15 gives frame
                // 4.
                int frames=Mathf.Max(1,p.def.atlasFrames);int frame=Mathf.Min(frames-1,Mathf.FloorToInt(p.age/Mathf.Max(1f,p.life-1f)*frames*(p.def.atlasSpeed>0?p.def.atlasSpeed:1f)));
                if(p.def.ground&&p.conformToGround)GroundQuadR3118(b,p,rr,uu,color,Mathf.Max(1,p.def.atlasColumns),frames,frame);else Quad(b,p.position,rr,uu,color,Mathf.Max(1,p.def.atlasColumns),frames,frame);
            }
            foreach (var batch in batches.Values) { batch.mesh.Clear(); batch.mesh.SetVertices(batch.vertices); batch.mesh.SetUVs(0,batch.uvs); batch.mesh.SetColors(batch.colors); batch.mesh.SetTriangles(batch.triangles,0); batch.mesh.RecalculateBounds(); }
        }
        /// <summary>
        /// Ground raycasts are limited to 128 per rendered frame across all instances. This records
        /// which frame the count belongs to.
        /// </summary>
        static int groundFrameR3118 = -1;
        /// <summary>
        /// Heights per whole-unit grid point, kept for this instance's life up to 4096 entries.
        /// </summary>
        readonly Dictionary<Vector2Int, float> groundHeightsR3118 = new Dictionary<Vector2Int, float>();
        readonly RaycastHit[] groundHitsR3118 = new RaycastHit[24];
        static int groundQueriesR3118;
        float groundReferenceR3118;
        /// <summary>
        /// Returns the cached height, or the reference height once the frame's budget is spent, or
        /// casts a 20-unit ray down from 8 units above the reference. The nearest hit with normal y
        /// of at least 0.45 and not on a combatant wins, and no such hit gives the reference.
        /// Budget fallbacks are not cached.
        /// </summary>
        float GroundSampleR3118(int x,int z)
        {
            var key=new Vector2Int(x,z);if(groundHeightsR3118.TryGetValue(key,out float cached))return cached;
            if(groundFrameR3118!=Time.frameCount){groundFrameR3118=Time.frameCount;groundQueriesR3118=0;}
            if(groundQueriesR3118>=128)return groundReferenceR3118;
            groundQueriesR3118++;
            var ray=new Ray(new Vector3(x,groundReferenceR3118+8f,z),Vector3.down);
            int hitCount=Physics.RaycastNonAlloc(ray,groundHitsR3118,20f,-5,QueryTriggerInteraction.Ignore);
            var hits=groundHitsR3118;
            // Do not silently sample an arbitrary prefix of a greater overlap population.
            if(hitCount==hits.Length){hits=Physics.RaycastAll(ray,20f,-5,QueryTriggerInteraction.Ignore);hitCount=hits.Length;}
            float best=float.PositiveInfinity,height=groundReferenceR3118;
            for(int i=0;i<hitCount;i++)if(hits[i].collider!=null&&hits[i].collider.GetComponentInParent<Combatant>()==null&&hits[i].normal.y>=.45f&&hits[i].distance<best){best=hits[i].distance;height=hits[i].point.y;}
            if(groundHeightsR3118.Count<4096)groundHeightsR3118[key]=height;
            return height;
        }
        /// <summary>
        /// Blends the four surrounding grid points. For example, at x 2.25 and z 5.5 it mixes x 2
        /// and 3 by 0.25 in each row, then rows 5 and 6 by 0.5.
        /// </summary>
        float GroundHeightR3118(Vector3 p)
        {
            int x=Mathf.FloorToInt(p.x),z=Mathf.FloorToInt(p.z);
            float h0=Mathf.Lerp(GroundSampleR3118(x,z),GroundSampleR3118(x+1,z),p.x-x);
            float h1=Mathf.Lerp(GroundSampleR3118(x,z+1),GroundSampleR3118(x+1,z+1),p.x-x);
            return Mathf.Lerp(h0,h1,p.z-z);
        }
        /// <summary>
        /// Drapes a 7 by 7 vertex grid over the sampled heights instead of a flat quad. Each vertex
        /// is lifted by the spawn height plus how far the particle has risen, clamped to 0.12–4.
        /// UVs cover one atlas cell, as in Quad.
        /// </summary>
        void GroundQuadR3118(Batch b,Particle p,Vector3 right,Vector3 up,Color color,int columns,int frames,int frame)
        {
            if(b==null||b.vertices.Count+7*7>VertexLimit)return;
            int start=b.vertices.Count;int rows=Mathf.CeilToInt(frames/(float)columns);
            float u=(frame%columns)/(float)columns,v=1-((frame/columns+1)/(float)rows);
            float yOffset=Mathf.Clamp(p.groundOffset+p.position.y-p.origin.y,.12f,4f);
            const int segments=6;
            for(int gz=0;gz<=segments;gz++)for(int gx=0;gx<=segments;gx++)
            {
                float sx=gx/(float)segments,sz=gz/(float)segments;
                Vector3 sample=p.position+right*(sx*2f-1f)+up*(sz*2f-1f);
                sample.y=GroundHeightR3118(sample)+yOffset;
                b.vertices.Add(sample);b.uvs.Add(new Vector2(u+sx/columns,v+sz/rows));b.colors.Add(color);
            }
            for(int gz=0;gz<segments;gz++)for(int gx=0;gx<segments;gx++)
            {
                int q=start+gz*(segments+1)+gx;
                b.triangles.Add(q);b.triangles.Add(q+1);b.triangles.Add(q+segments+2);
                b.triangles.Add(q);b.triangles.Add(q+segments+2);b.triangles.Add(q+segments+1);
            }
        }
        /// <summary>
        /// Removes this instance's tints, returns its particles to the shared budget, and destroys
        /// the batch meshes and their unparented objects, which would not go with this object,
        /// along with any owned meshes.
        /// </summary>
        void OnDestroy()
        {
            foreach(var tintManager in tints)if(tintManager!=null)tintManager.Remove(BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(this));tints.Clear();
            liveParticles=Mathf.Max(0,liveParticles-particles.Count);particles.Clear();
            foreach (var batch in batches.Values) { if (batch.mesh != null) Destroy(batch.mesh); if (batch.renderer != null) Destroy(batch.renderer.gameObject); }
            foreach (var mesh in ownedMeshes) if (mesh != null) Destroy(mesh);
            batches.Clear();ownedMeshes.Clear();
        }

        sealed class Emitter { public BradazaFxSystemR316 def; public Transform follow; public Vector3 origin, offset, end; public Quaternion rotation; public float frame, next, stop, scale; public int depth; public bool targetBeam; public float opacity=1,emissionMultiplier=1,maxBeamAmplitude, maxSize, brightness=1, beamWidthPixels, groundOffset; public bool conformToGround; public Particle attachedTo; public BradazaFxEventR316 sourceEvent; }
        sealed class Particle { public BradazaFxSystemR316 def; public Vector3 position,velocity,origin,end; public Quaternion rotation; public float age,life,size,sizeRate,sizeDamping,angle,angleRate,angleDamping,velocityDamping,scale,alphaRandom,colorShift,phase, opacity=1,brightness=1; public bool beam,alive=true; public Emitter emitter; public float maxBeamAmplitude,maxSize,beamWidthPixels,groundOffset; public bool conformToGround; }
        sealed class Pending { public BradazaFxEventR316 ev; public float at; }
        sealed class ModelMotion { public Mesh mesh; public BradazaFxModelR316 model; public BradazaFxPartR316 part; public Vector3[] vertices; public int previous = -1; }
        sealed class Batch { public Mesh mesh; public MeshRenderer renderer; public Material sourceMaterialR755; public readonly List<Vector3> vertices = new List<Vector3>(); public readonly List<Vector2> uvs = new List<Vector2>(); public readonly List<Color> colors = new List<Color>(); public readonly List<int> triangles = new List<int>(); }
    }
}
