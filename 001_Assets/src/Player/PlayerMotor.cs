/*
 * Moves the player's CharacterController each frame, either in camera-relative WASD (or fear)
 * direction or toward a ground point picked with the secondary pointer, and applies gravity.
 * Update first checks a series of gates (impact motion, death, pause or blocking UI, stuns or
 * casting). Each gate either returns early or drops the queued destination. Only after that does
 * it build a direction and move. SetDestination and SetCombatDestination both write the shared
 * hasDestination, destination and stuckTime state that Update consumes. A destination is dropped
 * on arrival or after the character makes too little progress for 0.75 seconds.
 */
using UnityEngine;
using Bradaza.Combat;
namespace Bradaza.Player
{
    [RequireComponent(typeof(CharacterController), typeof(PlayerInputReader), typeof(Combatant))]
    public sealed class PlayerMotor : MonoBehaviour
    {
        /// <summary>
        /// Gravity is negative and accumulates into verticalVelocity every airborne frame.
        /// </summary>
        [SerializeField] private float rotationSharpness = 14f; [SerializeField] private float gravity = -28f;
        private CharacterController characterController; private PlayerInputReader input; private Combatant combatant; private float verticalVelocity;
        private Bradaza.Combat.AbilityController abilities;
        private Bradaza.Combat.BradazaCommanderR10 commander;
        /// <summary>
        /// stuckTime counts seconds in which movement toward the destination fell short; it is
        /// reset when progress resumes or an order is cancelled.
        /// </summary>
        private bool hasDestination; private Vector3 destination; private float stuckTime;
        private LineRenderer destinationRing; private Material destinationMaterial;
        public Vector3 LastMoveDirection { get; private set; }
        public bool HasDestination => hasDestination;
        /// <summary>
        /// A squared threshold of .01 means a horizontal direction longer than 0.1 counts as
        /// moving.
        /// </summary>
        public bool IsMoving => LastMoveDirection.sqrMagnitude > .01f;
        /// <summary>
        /// AbilityController is not a required component, so abilities may stay null; commander is
        /// looked up lazily in Update instead.
        /// </summary>
        private void Awake() => (characterController,input,combatant, abilities) = (GetComponent<CharacterController>(),GetComponent<PlayerInputReader>(),GetComponent<Combatant>(), GetComponent<AbilityController>());
        private void Update()
        {
            // Vertical velocity is also zeroed here, so gravity builds up again from rest once
            // impact motion ends.
            if (BradazaImpactMotionR76210.IsActive(combatant)) { CancelDestination(); LastMoveDirection = Vector3.zero; verticalVelocity = 0f; return; }
            if (commander == null) commander = GetComponent<BradazaCommanderR10>();
            bool pointerReport = input.SecondaryPressed;
            // The click flag is read before the gates so a blocked click can still report why it
            // was ignored; this path returns before Move, so neither movement nor gravity is
            // applied.
            if (!combatant.IsAlive || !characterController.enabled) { if (pointerReport) Bradaza.Core.BradazaPointerUtility.ReportResult("Oyuncu olu veya hareket bileseni kapali"); CancelDestination(); LastMoveDirection=Vector3.zero; return; }
            bool abilityBlocksMove = abilities != null && (abilities.BlocksPrimaryAttack || abilities.IsCasting);
            // While paused or behind blocking UI, any queued destination is dropped rather than
            // resumed later.
            if (Time.timeScale <= 0f || Bradaza.Core.BradazaPointerUtility.InputSuppressed || BradazaMatchUiR7617.BlocksGameplay) { if (pointerReport) Bradaza.Core.BradazaPointerUtility.ReportResult("Oyun duraklatilmis / kahraman secimi acik"); CancelDestination(); LastMoveDirection=Vector3.zero; return; }
            // WASD is the player's manual command and always outranks a right-click
            // destination queued earlier.
            if (input.Move.sqrMagnitude > .01f || !combatant.CanAct || abilityBlocksMove) { if (pointerReport) Bradaza.Core.BradazaPointerUtility.ReportResult(input.Move.sqrMagnitude>.01f?"WASD basili; manuel hareket oncelikli":!combatant.CanAct?"Sersemleme / donma / korku nedeniyle hareket kilitli":"Yetenek hedeflemesi veya kullanimi aktif"); CancelDestination(); }
            else if (pointerReport) { bool consumed=GetComponent<PlayerCombatController>()?.ConsumesSecondaryR3115==true; if(consumed){} else if (Bradaza.Core.BradazaPointerUtility.IsOverUi(Bradaza.Core.BradazaPointerUtility.SecondaryPosition)) Bradaza.Core.BradazaPointerUtility.ReportResult("Arayuz engelliyor: " + Bradaza.Core.BradazaPointerUtility.LastUiBlocker); else SetDestination(Bradaza.Core.BradazaPointerUtility.SecondaryPosition); }
            // Without a main camera, world forward and right are used as the input basis.
            var cam = Camera.main;
            Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;
            // Flattening and renormalizing keeps WASD speed independent of camera pitch.
            forward.y=0f; right.y=0f; forward.Normalize(); right.Normalize();
            // Fear replaces player input, and the next line keeps it even when CanAct is false.
            Vector3 wasdDirection = combatant.IsFrightened ? combatant.FearDirection : forward * input.Move.y + right * input.Move.x;
            if (!combatant.CanAct && !combatant.IsFrightened) wasdDirection = Vector3.zero;
            // Speed is 82% of the stat value, and 5 is used when there are no stats, so the
            // fallback speed is 4.1.
            float speed = (combatant.Stats != null ? combatant.MoveSpeed : 5f) * 0.82f;
            Vector3 direction = wasdDirection;
            // The destination overrides WASD direction. Near the target the direction is shortened
            // so one frame cannot overshoot: at speed 4.1 and a 0.1 s frame the step is 0.41, and
            // with 0.3 remaining the factor is 0.73, covering exactly 0.3.
            if (hasDestination)
            {
                Vector3 remaining = destination - transform.position; remaining.y = 0f;
                // Arrival is judged on horizontal distance only, within 0.18.
                if (remaining.magnitude <= .18f) { CancelDestination(); Bradaza.Core.BradazaPointerUtility.ReportResult("Hedefe ulasildi"); }
                else direction = remaining.normalized * Mathf.Min(1f, remaining.magnitude / Mathf.Max(0.001f, speed*Time.deltaTime));
            }
            // A busy commander or a movement-blocking hero ability freezes horizontal motion, but
            // gravity below still applies.
            if (commander != null && commander.IsActive && commander.IsBusy) direction = Vector3.zero;
            var abilitiesMotor = GetComponent<Bradaza.Core.IBradazaHeroAbilitiesR31>();
            if (abilitiesMotor != null && abilitiesMotor.ActiveR31 && abilitiesMotor.BlocksMovementR31) direction = Vector3.zero;
            // Diagonal WASD gives a length of about 1.41; clamping keeps it from moving faster.
            direction = Vector3.ClampMagnitude(direction,1f);
            LastMoveDirection = direction;
            // Facing changes only while moving, easing toward the direction at rotationSharpness
            // per second.
            if (direction.sqrMagnitude>.001f) transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(direction,Vector3.up),rotationSharpness*Time.deltaTime);
            // When grounded and falling, velocity is pinned at -2 so the controller stays pressed
            // to the ground instead of accumulating speed.
            if (characterController.isGrounded && verticalVelocity<0f) verticalVelocity=-2f; else verticalVelocity+=gravity*Time.deltaTime;
            Vector3 velocity=direction*speed+Vector3.up*verticalVelocity; Vector3 before=transform.position;
            characterController.Move(velocity*Time.deltaTime);
            // Progress is the frame's horizontal displacement projected onto the direction to the
            // destination. Anything below 10% of the expected step counts as stuck time. At speed
            // 4.1 and 0.02 s, that threshold is 0.0082.
            if (hasDestination) { Vector3 actual=transform.position-before; actual.y=0f; Vector3 expected=destination-before; expected.y=0f; float progress=Vector3.Dot(actual,expected.normalized); stuckTime=progress < Mathf.Max(.0001f,speed*Time.deltaTime*.1f)?stuckTime+Time.deltaTime:0f; if(stuckTime>.75f) { CancelDestination(); Bradaza.Core.BradazaPointerUtility.ReportResult("Engel nedeniyle durdu; baska bir nokta sec"); Bradaza.Core.GameSignals.RaiseMessage("Yol kapali. Baska bir noktaya sag tikla."); } }
        }
        /// <summary>
        /// Casts up to 300 units against all layers, ignoring triggers, and keeps the nearest hit
        /// that is neither part of this player nor any Combatant.
        /// </summary>
        private void SetDestination(Vector2 pointer)
        {
            var cam=Camera.main; if(cam==null) { Bradaza.Core.BradazaPointerUtility.ReportResult("MainCamera bulunamadi"); return; }
            RaycastHit groundHit=default; float distance=float.PositiveInfinity;
            foreach(var hit in Physics.RaycastAll(cam.ScreenPointToRay(pointer),300f,~0,QueryTriggerInteraction.Ignore)) {
                if(hit.collider.transform.IsChildOf(transform)||hit.collider.GetComponentInParent<Bradaza.Combat.Combatant>()!=null) continue;
                if(hit.distance>=distance) continue; groundHit=hit; distance=hit.distance;
            }
            // If nothing was hit, distance stays infinite; the old order is cancelled rather than
            // kept.
            if(float.IsPositiveInfinity(distance)) { CancelDestination(); Bradaza.Core.BradazaPointerUtility.ReportResult("Tiklanan yerde zemin collider bulunamadi"); return; }
            // The same slope limit the controller can climb is used to reject surfaces that are
            // too steep.
            if(Vector3.Angle(groundHit.normal,Vector3.up)>characterController.slopeLimit) { CancelDestination(); Bradaza.Core.BradazaPointerUtility.ReportResult("Tiklanan yuzey cok dik: "+groundHit.collider.name); return; }
            // Accepting a move order also clears the combat target, so attacking does not resume
            // the old target.
            destination=groundHit.point; hasDestination=true; stuckTime=0f; Bradaza.Core.BradazaPointerUtility.ReportResult("Hedef kabul edildi; yuruyor ("+groundHit.collider.name+")"); Bradaza.Audio.R76228.BradazaAudioBridgeR76228.ReportMoveOrderAccepted(gameObject); GetComponent<PlayerCombatController>()?.SelectTarget(null); ShowDestination(groundHit.point,groundHit.normal);
        }
        public void CancelDestination() { hasDestination=false; stuckTime=0f; if(destinationRing!=null) destinationRing.gameObject.SetActive(false); }
        /// <summary>
        /// Lets other code steer the player without showing the marker; it does nothing while
        /// disabled, dead or unable to act. The height is flattened to the current y, and stuckTime
        /// is kept when an order is replaced so repeated calls cannot hide a stall.
        /// </summary>
        public void SetCombatDestination(Vector3 worldPosition)
        {
            if (!enabled || combatant == null || !combatant.IsAlive || !combatant.CanAct) return;
            bool startedNewOrder = !hasDestination;
            destination = worldPosition;
            destination.y = transform.position.y;
            hasDestination = true;
            if (startedNewOrder) stuckTime = 0f;
            if (destinationRing != null) destinationRing.gameObject.SetActive(false);
        }
        /// <summary>
        /// Builds the ring once and reuses it. It copies the landing marker material, or falls back
        /// to a sprite shader; if neither exists, the move proceeds with no marker.
        /// </summary>
        private void ShowDestination(Vector3 point,Vector3 normal)
        {
            if(destinationRing==null)
            {
                var template = Resources.Load<Material>("Targeting/LandingMarker");
                var shader = template != null ? template.shader : Shader.Find("Sprites/Default");
                if(shader==null) return;
                destinationMaterial = template != null ? new Material(template) : new Material(shader);
                destinationMaterial.name = "MoveDestination_Runtime";
                var ring=new GameObject("RightClickDestination",typeof(LineRenderer)); ring.transform.SetParent(transform,false);
                destinationRing=ring.GetComponent<LineRenderer>(); destinationRing.useWorldSpace=true; destinationRing.loop=true; destinationRing.positionCount=48; destinationRing.widthMultiplier=.065f;
                destinationRing.startColor=destinationRing.endColor=new Color(.15f,1f,.65f,1f); destinationRing.sharedMaterial=destinationMaterial;
                destinationRing.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; destinationRing.receiveShadows=false;
            }
            destinationRing.gameObject.SetActive(true);
            Quaternion rotation=Quaternion.FromToRotation(Vector3.up,normal);
            // Places 48 points on a circle of radius 0.42, rotated onto the surface and lifted
            // 0.08 along its normal so the ring is not hidden by the ground.
            for(int i=0;i<destinationRing.positionCount;i++) { float angle=i*Mathf.PI*2f/destinationRing.positionCount; destinationRing.SetPosition(i,point+normal*.08f+rotation*new Vector3(Mathf.Cos(angle)*.42f,0f,Mathf.Sin(angle)*.42f)); }
        }
        /// <summary>
        /// Clearing state here keeps a re-enabled motor from resuming a stale order.
        /// </summary>
        private void OnDisable() { CancelDestination(); LastMoveDirection=Vector3.zero; }
        /// <summary>
        /// The material is created at runtime by this component, so it is destroyed here.
        /// </summary>
        private void OnDestroy() { if(destinationMaterial!=null) Destroy(destinationMaterial); }
    }
}
