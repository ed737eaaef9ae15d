/*
 * Runs an enemy whose decisions are made only on the master client or in single player. Other
 * clients receive its state and target view IDs through RPCs and only animate and play effects. On
 * the master it patrols toward the most valuable usable item or the player reporting the largest
 * bag. It watches players holding valuables, stamps a seal on an item after enough gaze time,
 * confiscates sealed items into its briefcase mouth, carries them to an archive point and drops
 * them there. Being grabbed makes it angry and chase; being hurt triggers a riposte; a sealed item
 * still held by players can start a tug of war. Update runs the state machine, FixedUpdate applies
 * physics forces, and LateUpdate snaps the visuals to the rigidbody and builds a procedural pose.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Huissier
{
    /// <summary>
    /// Sits on the enemy object. Awake resolves its sibling Rigidbody and Visuals objects and sets
    /// ready; if the model hierarchy is incomplete, the Update, LateUpdate and FixedUpdate methods
    /// return early.
    /// </summary>
    public class HuissierAI : MonoBehaviour
    {
        /// <summary>
        /// Registry of live instances: Awake adds to it and OnDestroy removes from it. Destroyed
        /// Unity objects compare equal to null, and Existing relies on that to prune them.
        /// </summary>
        internal static readonly List<HuissierAI> All = new List<HuissierAI>();
        /// <summary>
        /// Prunes destroyed entries, then returns the earliest registered instance still alive, or
        /// null when none remain.
        /// </summary>
        internal static HuissierAI Existing()
        {
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        /// <summary>
        /// HuissierStateRPC sends a State as its int value and casts it back on arrival, so both
        /// ends depend on this member order.
        /// </summary>
        public enum State { Spawn, Patrol, Inspect, Stamp, Wait, Confiscate, Carry, Deposit, Riposte, Stunned, Angry, Tug }

        // ------------------------------------------------------------------
        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        private Transform visuals;
        private Transform model;
        private Transform visionT;
        private Transform particles;
        private Transform stampTip;
        private Transform mouth;
        private Light eyeLight;
        private Renderer headR;
        private int eyeMat = -1;
        private MaterialPropertyBlock eyeMpb;
        /// <summary>
        /// Joint transforms by name, filled in Awake from the names in ModelLayout.Parts; Animate
        /// writes rotations only to joints found here.
        /// </summary>
        private readonly Dictionary<string, Transform> J = new Dictionary<string, Transform>();
        private bool ready;
        /// <summary>
        /// ApplyState sets this, so each state case in MasterLogic runs its entry block once and
        /// then clears it.
        /// </summary>
        private bool stateImpulse = true;

        // networked state
        public State state = State.Spawn;
        private State resumeState = State.Patrol;
        /// <summary>
        /// stateTimer counts down inside a state's own case; stateTime counts up from zero at every
        /// ApplyState and drives the animation curves.
        /// </summary>
        private float stateTimer;
        private float stateTime;
        private PlayerAvatar targetPlayer;
        private PhysGrabObject targetItem;
        private float retargetTimer;
        private float pathTimer;
        private float tick;
        private float riposteCooldown;
        /// <summary>
        /// Time.time when GazeTick last found a watched suspicious player; Inspect gives up 1.2 s
        /// after this.
        /// </summary>
        private float lastSeenWatched;
        private bool stampApplied;
        private bool depositDone;
        private bool riposteDone;
        private float appealTick;
        /// <summary>
        /// View IDs of items dropped at the archive. AppealTick watches them and grants an appeal
        /// once a player picks one up again.
        /// </summary>
        private readonly HashSet<int> archived = new HashSet<int>();
        /// <summary>
        /// View ID -&gt; Time.time until which PickTarget ignores the item; PatrolMove sets it to
        /// 30 s ahead when a path ends short of the item.
        /// </summary>
        private readonly Dictionary<int, float> unreachable = new Dictionary<int, float>();
        /// <summary>
        /// View ID -&gt; expiry time of an appeal; Usable rejects the item until then.
        /// </summary>
        private readonly Dictionary<int, float> appealUntil = new Dictionary<int, float>();
        /// <summary>
        /// Avatar view ID -&gt; that player's flat distance from the body when TugTick first saw
        /// them in the current tug.
        /// </summary>
        private readonly Dictionary<int, float> tugStart = new Dictionary<int, float>();

        /// <summary>
        /// True only while the stored expiry is still ahead. Expired entries stay in the dictionary
        /// but read as false.
        /// </summary>
        private bool Appealed(int id) => appealUntil.TryGetValue(id, out float f) && Time.time < f;

        /// <summary>
        /// Called every 0.25 s from MasterLogic. It iterates a copy of archived because entries are
        /// removed inside the loop. Items whose view or PhysGrabObject no longer resolves are
        /// dropped silently. An archived item grabbed by any player leaves the set and gets an
        /// appeal.
        /// </summary>
        private void AppealTick()
        {
            if (archived.Count == 0) return;
            foreach (int id in archived.ToList())
            {
                PhotonView pv = PhotonView.Find(id);
                PhysGrabObject p = pv ? pv.GetComponent<PhysGrabObject>() : null;
                if (p == null) { archived.Remove(id); continue; }
                if (p.playerGrabbing.Count > 0) { archived.Remove(id); Appeal(p, "taken back from the archives"); }
            }
        }

        /// <summary>
        /// Grants an item CfgAppeal seconds during which it is skipped. A value of 0 or less turns
        /// appeals off entirely. If the item is the current target, it is dropped and retargeting
        /// happens on the next patrol frame. Example: CfgAppeal 30 gives appealUntil = now + 30,
        /// and every client is told 30 s.
        /// </summary>
        private void Appeal(PhysGrabObject p, string why)
        {
            if (p == null || p.photonView == null || Plugin.CfgAppeal.Value <= 0f) return;
            int id = p.photonView.ViewID;
            appealUntil[id] = Time.time + Plugin.CfgAppeal.Value;
            if (targetItem == p) { targetItem = null; retargetTimer = 0f; SyncState(); }
            Plugin.Log.LogInfo($"[Huissier] Appeal on {p.name} ({why}): left alone {Plugin.CfgAppeal.Value:0} s.");
            if (MP) photonView.RPC(nameof(HuissierAppealRPC), RpcTarget.All, id, Mathf.RoundToInt(Plugin.CfgAppeal.Value));
            else HuissierAppealRPC(id, Mathf.RoundToInt(Plugin.CfgAppeal.Value));
        }

        /// <summary>
        /// Accepted only from the master; the message appears only for players currently holding
        /// that item.
        /// </summary>
        [PunRPC]
        private void HuissierAppealRPC(int viewID, int seconds, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (HeldLocally(viewID)) SemiFunc.UIFocusText(Lang.M("appeal", seconds), Color.white, new Color(0.45f, 0.8f, 1f), 4f);
        }

        /// <summary>
        /// True when any grabber of the item belongs to the local player's avatar. It is false if
        /// the view or its PhysGrabObject cannot be found.
        /// </summary>
        private static bool HeldLocally(int viewID)
        {
            PhotonView pv = PhotonView.Find(viewID);
            PhysGrabObject p = pv ? pv.GetComponent<PhysGrabObject>() : null;
            if (p == null) return false;
            foreach (PhysGrabber g in p.playerGrabbing)
                if (g && g.playerAvatar && g.playerAvatar.isLocal) return true;
            return false;
        }

        // tug of war
        private PhysGrabObject tugItem;
        /// <summary>
        /// Runs between -1 and 1. Reaching 1 hands the win to the players; reaching -1 makes him
        /// confiscate.
        /// </summary>
        private float tugGauge;

        /// <summary>
        /// Targets the item and its first grabber. tugStart is cleared so each player's baseline
        /// distance is taken on their first TugTick.
        /// </summary>
        private void StartTug(PhysGrabObject p)
        {
            tugItem = p;
            targetItem = p;
            targetPlayer = (p.playerGrabbing.Count > 0 && p.playerGrabbing[0]) ? p.playerGrabbing[0].playerAvatar : null;
            tugGauge = 0f;
            tugStart.Clear();
            Plugin.Log.LogInfo($"[Huissier] Tug of war over {p.name} with {p.playerGrabbing.Count} player(s).");
            SetState(State.Tug);
            if (MP) photonView.RPC(nameof(HuissierTugRPC), RpcTarget.All, p.photonView.ViewID);
            else HuissierTugRPC(p.photonView.ViewID);
        }

        /// <summary>
        /// Plays the tug sounds at the body on every client; only clients holding the item see the
        /// warning text.
        /// </summary>
        [PunRPC]
        private void HuissierTugRPC(int viewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 where = erb ? erb.transform.position : transform.position;
            Sounds.Play(Sounds.StampClick, where, 0.8f, 0.8f);
            Sounds.Play(Sounds.Notice, where, 0.7f, 0.9f);
            if (HeldLocally(viewID)) SemiFunc.UIFocusText(Lang.M("tug"), Color.white, new Color(1f, 0.35f, 0.3f), 3f);
        }

        /// <summary>
        /// Called each frame while in Tug. The tug ends and he returns to Patrol if the item is
        /// destroyed, inactive, unsealed or torn. If all players let go, he takes the item with
        /// force so no new tug starts. If the item's midpoint gets more than 4.5 m from the body,
        /// the players win.
        /// </summary>
        private void TugTick(float dt)
        {
            PhysGrabObject p = tugItem;
            if (p == null || !p.gameObject.activeInHierarchy || !Seals.IsSealed(p) || Seals.IsTorn(p))
            { tugItem = null; SetState(State.Patrol); return; }

            if (p.playerGrabbing.Count == 0)
            {
                tugItem = null;
                Plugin.Log.LogInfo("[Huissier] Tug: they let go.");
                StartConfiscate(p, true);
                return;
            }
            if (Vector3.Distance(p.midPoint, erb.transform.position) > 4.5f)
            { TugWon(p, "pulled out of reach"); return; }

            // Each valid grabber adds 0.35 for holding, plus up to 0.65 more as they back away,
            // reaching the full amount at 1.2 m beyond their starting distance.
            float power = 0f;
            foreach (PhysGrabber g in p.playerGrabbing)
            {
                if (!g || !g.playerAvatar) continue;
                int id = g.playerAvatar.photonView.ViewID;
                float d = Flat(g.playerAvatar.transform.position - erb.transform.position).magnitude;
                if (!tugStart.TryGetValue(id, out float start)) tugStart[id] = start = d;
                // holding on counts a little, backing away counts more
                power += 0.35f + 0.65f * Mathf.Clamp01((d - start) / 1.2f);
            }
            // The gauge breaks even at a power of 0.35/0.55, about 0.64, and the rate is scaled by
            // 3/CfgTugTime. Example with CfgTugTime 6: one player standing still adds
            // 0.55*0.35-0.35 = -0.1575, times 0.5, so about -0.08 per second toward confiscation.
            // One player who backed off 1.2 m adds +0.2*0.5 = +0.1 per second. Two players
            // standing still add +0.035*0.5 per second.
            tugGauge += (0.55f * power - 0.35f) * dt * (3f / Mathf.Max(0.5f, Plugin.CfgTugTime.Value));
            if (tugGauge >= 1f) { TugWon(p, "gauge"); return; }
            if (tugGauge <= -1f)
            {
                tugItem = null;
                StartConfiscate(p, true);
                return;
            }
            // When the tug time runs out, a positive gauge goes to the players; a gauge of zero or
            // below means he confiscates.
            if (stateTime >= Plugin.CfgTugTime.Value)
            {
                if (tugGauge > 0f) TugWon(p, "time");
                else { tugItem = null; StartConfiscate(p, true); }
            }
        }

        /// <summary>
        /// Ends the tug in the players' favour. The item gets an appeal and the body is pushed 3
        /// m/s away from it. If the enemy has a stun state and CfgTugStun is above 0, it is
        /// stunned, and MasterLogic switches to Stunned on its next frame; otherwise it goes back
        /// to Patrol.
        /// </summary>
        private void TugWon(PhysGrabObject p, string why)
        {
            tugItem = null;
            Plugin.Log.LogInfo($"[Huissier] Tug lost ({why}, gauge {tugGauge:0.00}): stunned {Plugin.CfgTugStun.Value:0.0} s.");
            Appeal(p, "won a tug of war");
            if (erb.rb) erb.rb.AddForce(Flat(erb.transform.position - p.midPoint).normalized * 3f, ForceMode.VelocityChange);
            if (enemy.HasStateStunned && Plugin.CfgTugStun.Value > 0f)
                enemy.StateStunned.Set(Plugin.CfgTugStun.Value);
            else SetState(State.Patrol);
        }
        /// <summary>
        /// Set by SeizeBag. For 4 s afterwards, TouchTick seals the first unsealed money bag lying
        /// within 4 m of this player.
        /// </summary>
        private PlayerAvatar pendingBagOwner;
        private float pendingBagUntil;
        /// <summary>
        /// Client-side countdown between bag value reports to the master.
        /// </summary>
        private float bagReportTimer;
        /// <summary>
        /// Set when an angry strike starts a Riposte, so RiposteHit uses grab damage instead of
        /// counter damage.
        /// </summary>
        private bool angryHit;
        /// <summary>
        /// Seconds the body has been grabbed since the last GrabTick reaction.
        /// </summary>
        private float grabTime;
        /// <summary>
        /// Seconds the angry target has been out of sight; 0 means currently seen.
        /// </summary>
        private float angryLose;
        /// <summary>
        /// Absolute Time.time at which anger expires.
        /// </summary>
        private float angryEnd;
        private bool angry;
        /// <summary>
        /// Chase destination used while the target is out of sight.
        /// </summary>
        private Vector3 angryLastSeen;

        // carry / deposit
        private PhysGrabObject carried;
        /// <summary>
        /// Picked once by the master in ChooseArchive and copied to clients by HuissierArchiveRPC.
        /// </summary>
        private Vector3 archivePos;
        private bool archiveSet;

        // animation
        private float t;
        private float walkPhase;
        private float bodySpeed;
        private float eyeGlow;
        /// <summary>
        /// Rebuilt from scratch every frame in Animate: joint name -&gt; Euler angles.
        /// </summary>
        private readonly Dictionary<string, Vector3> pose = new Dictionary<string, Vector3>();
        /// <summary>
        /// Sine value from the last frame; a sign change marks a footstep.
        /// </summary>
        private float lastStepSin;
        /// <summary>
        /// Seconds of eye flicker left after being hurt.
        /// </summary>
        private float flicker;
        /// <summary>
        /// Previous rigidbody position, so speed is derived from motion on every client without
        /// networked velocity.
        /// </summary>
        private Vector3 lastVisPos;
        private float headYaw, headPitch;
        private GameObject archiveMarker;

        /// <summary>
        /// Set by DebugBring so the next OnSpawn skips its own placement and keeps the teleport
        /// already done.
        /// </summary>
        internal static float SkipTeleportUntil;
        /// <summary>
        /// MP means networked play, where RPCs are sent; without it each method calls the RPC body
        /// directly.
        /// </summary>
        private static bool MP => GameManager.Multiplayer();
        private static bool Master => SemiFunc.IsMasterClientOrSingleplayer();

        // ==================================================================
        #region lifecycle

        private void Awake()
        {
            // OrbRescue is attached to the enemy before any other setup.
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            // The Rigidbody and Visuals objects are siblings under the parent; Particles sits
            // under the grandparent.
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("HuissierModel") : null;
            visionT = visuals ? visuals.Find("Vision Transform") : null;
            particles = root.parent.Find("Particles");

            if (model)
                foreach (Transform tr in model.GetComponentsInChildren<Transform>(true))
                {
                    // Collects joints whose names appear in ModelLayout.Parts, plus the stamp tip,
                    // briefcase mouth and eye light markers.
                    if (System.Array.IndexOf(ModelLayout.Parts, tr.name) >= 0) J[tr.name] = tr;
                    if (tr.name == "StampTip") stampTip = tr;
                    if (tr.name == "BriefcaseMouth") mouth = tr;
                    if (tr.name == "EyeLight") eyeLight = tr.GetComponent<Light>();
                }
            // Finds the head's eye material slot. If several slot names start with the prefix, the
            // last one wins; eyeMat stays -1 when none match.
            if (J.TryGetValue("head", out Transform h))
            {
                headR = h.GetComponent<Renderer>();
                Material[] mats = headR.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] && mats[i].name.StartsWith("Huissier Eye")) eyeMat = i;
            }
            // A property block lets the eye emission change on this renderer without editing the
            // shared material.
            eyeMpb = new MaterialPropertyBlock();

            // The impact component on the rigidbody gets a back-reference to this AI.
            HuissierImpact imp = erb.GetComponent<HuissierImpact>();
            if (imp) imp.ai = this;
            EnemyStateSpawn ss = GetComponent<EnemyStateSpawn>();
            if (ss) ss.OnSpawn.AddListener(OnSpawn);
            if (health) { health.onHurt.AddListener(OnHurt); health.onDeath.AddListener(OnDeath); }

            // Behaviour needs the model, rigidbody, at least 15 named joints, the stamp tip and
            // the mouth. The instance is still added to All when these are missing.
            ready = model && erb && J.Count >= 15 && stampTip && mouth;
            if (!ready) Plugin.Log.LogError("HuissierAI: hierarchy incomplete, behaviour disabled.");
            All.Add(this);
        }
        /// <summary>
        /// Also removes the archive floor marker this instance created.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (archiveMarker) Destroy(archiveMarker);
        }

        /// <summary>
        /// Resets lastVisPos so the first Animate after re-enabling does not read the jump as
        /// walking speed.
        /// </summary>
        private void OnEnable()
        {
            if (visuals && erb) lastVisPos = erb.transform.position;
        }

        /// <summary>
        /// On the master, a carried item is set down 0.5 m ahead and 0.7 m up with zero velocity
        /// and 2 s of indestructibility. On every client, carried is cleared and all items stashed
        /// by this instance are shown again.
        /// </summary>
        private void OnDisable()
        {
            if (Master && carried && carried.rb)
            {
                Vector3 f = Flat(erb.transform.forward).normalized;
                Vector3 p = erb.transform.position + f * 0.5f + Vector3.up * 0.7f;
                carried.rb.position = p;
                carried.transform.position = p;
                carried.rb.linearVelocity = Vector3.zero;
                carried.OverrideIndestructible(2f);
            }
            carried = null;
            Stash.ShowAllHostedBy(this);
        }

        private void Update()
        {
            if (!ready) return;
            float dt = Time.deltaTime;
            t += dt;
            // Integer halves of t differ only when t crosses a half-second boundary. Example: 0.49
            // -> 0.51 gives 0 versus 1, so it fires once.
            if ((int)(t * 2f) != (int)((t - dt) * 2f)) Sounds.TryLevelSounds();
            // The master runs the state machine; other clients only report their IRS bag value.
            if (Master) MasterLogic(dt); else BagReportTick(dt);
            Seals.HintTick();
        }

        private void LateUpdate()
        {
            if (!ready) return;
            // Visuals copy the rigidbody pose before Animate, so the joint pose is applied on top
            // of the physics result.
            visuals.position = erb.transform.position;
            visuals.rotation = erb.transform.rotation;
            Animate(Time.deltaTime);
        }
        #endregion

        // ==================================================================
        #region physics

        private void FixedUpdate()
        {
            // Physics forces are applied only by the master.
            if (!ready || !Master) return;
            float dt = Time.fixedDeltaTime;
            Rigidbody rb = erb.rb;

            // The carried item is pulled toward the mouth by setting its velocity to 60% of the
            // gap per step, capped at 25 m/s. Example: a 0.1 m gap with dt 0.02 gives 3 m/s. The
            // zero-gravity, indestructible and no-break overrides are renewed every step so they
            // do not lapse while carried.
            if (carried)
            {
                Rigidbody cr = carried.rb;
                if (cr)
                {
                    carried.OverrideZeroGravity(0.25f);
                    carried.OverrideIndestructible(0.5f);
                    carried.OverrideBreakEffects(0.5f);
                    Vector3 d = mouth.position - cr.position;
                    cr.linearVelocity = Vector3.ClampMagnitude(d / dt * 0.6f, 25f);
                    cr.angularVelocity = Vector3.zero;
                }
            }

            // Upright torque. The cross product of body up and world up is an axis that tips the
            // body back upright, scaled by the sine of the tilt. The x/z angular velocity is
            // damped. It is skipped while kinematic, stunned or grabbed by a player.
            if (rb && !rb.isKinematic && !enemy.IsStunned() && erb.physGrabObject.playerGrabbing.Count == 0)
            {
                Vector3 f = Vector3.Cross(rb.transform.up, Vector3.up);
                Vector3 ang = rb.angularVelocity;
                rb.AddTorque(f * 60f - new Vector3(ang.x, 0f, ang.z) * 10f, ForceMode.Acceleration);
            }

            if (state == State.Tug && tugItem && tugItem.rb && stampTip)
            {
                // pulls the item toward the stamp tip, weaker as the gauge rises
                tugItem.OverrideIndestructible(0.5f);
                tugItem.OverrideBreakEffects(0.5f);
                // share = 0.15*(1-gauge): 0.3 at gauge -1, 0.15 at 0, and 0 at 1. The follow
                // strength and the impulse both scale with it, so the pull fades as the players
                // gain.
                float share = 0.3f * (1f - tugGauge) * 0.5f;
                Vector3 pull = SemiFunc.PhysFollowPosition(tugItem.midPoint, stampTip.position,
                    tugItem.rb.linearVelocity, 10f * share);
                tugItem.rb.AddForce(pull * (10f * dt * share), ForceMode.Impulse);
            }
            Seals.TearTick(this, dt);
        }
        #endregion


        /// <summary>
        /// Order matters. Cooldowns and stateTime advance first, a stun from any source forces
        /// Stunned, then grab, anger, facing and appeal checks run, and only then the current
        /// state's case.
        /// </summary>
        private void MasterLogic(float dt)
        {
            if (riposteCooldown > 0) riposteCooldown -= dt;
            stateTime += dt;

            if (enemy.IsStunned() && state != State.Stunned) SetState(State.Stunned);
            GrabTick(dt);
            AngerTick(dt);
            FaceLogic(dt);
            if ((appealTick -= dt) <= 0f) { appealTick = 0.25f; AppealTick(); }

            tick -= dt;
            // Think steps run once per 0.1 s; GazeTick is passed that same 0.1 so gaze time adds
            // up in seconds.
            bool think = tick <= 0f;
            if (think) tick = 0.1f;

            switch (state)
            {
                case State.Spawn:
                    // Entry pause of 1.6 s. The first spawn also picks the archive point;
                    // ChooseArchive does nothing once archiveSet is true.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 1.6f; ChooseArchive(); }
                    Halt();
                    stateTimer -= dt;
                    if (stateTimer <= 0f) SetState(State.Patrol);
                    break;

                case State.Patrol:
                    if (stateImpulse) { stateImpulse = false; retargetTimer = 0f; }
                    // TouchTick or GazeTick can switch state. These checks stop the rest of the
                    // Patrol case from acting for a state it has already left.
                    if (think) { TouchTick(); if (state != State.Patrol) break; GazeTick(0.1f); if (state != State.Patrol) break; }
                    retargetTimer -= dt;
                    // Retargets once a second, and at once after entering Patrol because the entry
                    // block zeroes the timer.
                    if (retargetTimer <= 0f) { retargetTimer = 1.0f; PickTarget(); }
                    PatrolMove(dt);
                    break;

                case State.Inspect:
                    // Follows the watched player to within 1.3 m flat and returns to Patrol if
                    // GazeTick has not refreshed lastSeenWatched for 1.2 s.
                    if (stateImpulse) { stateImpulse = false; lastSeenWatched = Time.time; }
                    if (think) { TouchTick(); if (state != State.Inspect) break; GazeTick(0.1f); if (state != State.Inspect) break; }
                    if (ValidPlayer(targetPlayer))
                    {
                        float d = Flat(targetPlayer.transform.position - erb.transform.position).magnitude;
                        if (d > 1.3f) GoTo(targetPlayer.transform.position, dt); else Halt();
                    }
                    if (Time.time - lastSeenWatched > 1.2f || !ValidPlayer(targetPlayer))
                        SetState(State.Patrol);
                    break;

                case State.Stamp:
                    // One-second stamp. The seal lands when 0.45 s remain (0.55 s in), matching
                    // the slam window in Animate. The stamp effect plays even when the item is out
                    // of CfgGazeRange + 0.6 m and no seal is applied.
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 1.0f;
                        stampApplied = false;
                        Sounds.Play(Sounds.StampClick, erb.transform.position, 0.6f, 1f);
                    }
                    Halt();
                    stateTimer -= dt;
                    if (!stampApplied && stateTimer <= 0.45f)
                    {
                        stampApplied = true;
                        if (targetItem != null &&
                            Vector3.Distance(targetItem.midPoint, erb.transform.position) < Plugin.CfgGazeRange.Value + 0.6f)
                            ApplySeal(targetItem);
                        RpcStamp(stampTip.position);
                    }
                    if (stateTimer <= 0f)
                        SetState(targetItem && targetItem.playerGrabbing.Count == 0 ? State.Wait : State.Patrol);
                    break;

                case State.Wait:
                    // After 1.6 s, he takes the item only if it is still sealed and within 1.7 m;
                    // otherwise he patrols.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 1.6f; }
                    Halt();
                    stateTimer -= dt;
                    if (stateTimer <= 0f)
                    {
                        if (targetItem && Seals.IsSealed(targetItem) && InReach(targetItem, 1.7f))
                            StartConfiscate(targetItem);
                        else SetState(State.Patrol);
                    }
                    break;

                case State.Confiscate:
                    // StartConfiscate has already set carried, so after this 0.8 s pause he
                    // normally moves on to Carry.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 0.8f; }
                    Halt();
                    stateTimer -= dt;
                    if (stateTimer <= 0f) SetState(carried ? State.Carry : State.Patrol);
                    break;

                case State.Carry:
                    if (stateImpulse) { stateImpulse = false; pathTimer = 0f; }
                    if (!carried) { SetState(State.Patrol); break; }
                    // Switches to Deposit within 1.6 m flat of the archive point; otherwise he
                    // keeps walking there.
                    if (Flat(archivePos - erb.transform.position).magnitude < 1.6f) SetState(State.Deposit);
                    else GoTo(archivePos, dt);
                    break;

                case State.Deposit:
                    // Drops the item halfway through the one-second deposit.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 1.0f; depositDone = false; }
                    Halt();
                    stateTimer -= dt;
                    if (!depositDone && stateTimer <= 0.5f) { depositDone = true; DepositCarried(); }
                    if (stateTimer <= 0f) SetState(State.Patrol);
                    break;

                case State.Angry:
                    if (stateImpulse) { stateImpulse = false; }
                    // Exits when anger has ended elsewhere or the target died or was disabled.
                    if (!angry || !ValidPlayer(targetPlayer)) { EndAnger("target gone"); break; }
                    {
                        bool seen = angryLose <= 0f;
                        pathTimer -= dt;
                        // Repaths every 0.25 s, to the player when seen or to their last seen spot
                        // otherwise, at the angry speed.
                        if (pathTimer <= 0f) { pathTimer = 0.25f; enemy.NavMeshAgent.SetDestination(seen ? targetPlayer.transform.position : angryLastSeen); }
                        enemy.NavMeshAgent.OverrideAgent(Plugin.CfgAngrySpeed.Value, 20f, 0.3f);
                        float d = Flat(targetPlayer.transform.position - erb.transform.position).magnitude;
                        // A strike needs a seen target, an expired riposte cooldown, a flat
                        // distance below 1.8 m and a clear strike from Reach.CanStrike at 2.4 m.
                        bool inReach = d < 1.8f && Reach.CanStrike(StrikeOrigin, targetPlayer, 2.4f, IsMine);
                        if (seen && riposteCooldown <= 0f && inReach)
                        {
                            angryHit = true;
                            riposteCooldown = Plugin.CfgAngryHitCooldown.Value;
                            SetState(State.Riposte);
                        }
                        // close by but out of reach for too long: dropped
                        if (d >= Reach.UnreachableNear || inReach) unreachT = 0f; else unreachT += dt;
                        if (unreachT > Reach.UnreachableTime) { unreachT = 0f; EndAnger("can't reach"); break; }
                    }
                    break;

                case State.Riposte:
                    // 0.8 s swing; the hit lands when 0.5 s remain, 0.3 s in.
                    if (stateImpulse) { stateImpulse = false; stateTimer = 0.8f; riposteDone = false; Sounds.Play(Sounds.Swing, erb.transform.position, 0.9f, 1f); }
                    Halt();
                    stateTimer -= dt;
                    if (!riposteDone && stateTimer <= 0.5f) { riposteDone = true; RiposteHit(); }
                    // After a riposte, anger takes priority, then a carried item, then Patrol.
                    if (stateTimer <= 0f) SetState(angry ? State.Angry : (carried ? State.Carry : State.Patrol));
                    break;

                case State.Stunned:
                    if (stateImpulse) { stateImpulse = false; }
                    // Leaves Stunned only once the enemy's own stun ends, using the same priority
                    // as after a riposte.
                    if (!enemy.IsStunned()) SetState(angry ? State.Angry : (carried ? State.Carry : State.Patrol));
                    break;

                case State.Tug:
                    if (stateImpulse) { stateImpulse = false; }
                    Halt();
                    TugTick(dt);
                    break;
            }
        }

        // ------------------------------------------------------------------
        #region movement

        private void GoTo(Vector3 p, float dt)
        {
            pathTimer -= dt;
            if (pathTimer <= 0f) { pathTimer = 0.4f; enemy.NavMeshAgent.SetDestination(p); }
            enemy.NavMeshAgent.OverrideAgent(Plugin.CfgWalkSpeed.Value, 12f, 0.5f);
        }
        private void Halt() => enemy.NavMeshAgent.Stop(0.2f);

        /// <summary>
        /// Rotates this object toward what the current state cares about, falling back to the nav
        /// velocity. Spawn and Stunned do not turn. The factor 1-exp(-6dt) makes the turn rate
        /// frame-rate independent: about 0.095 per frame at 60 fps.
        /// </summary>
        private void FaceLogic(float dt)
        {
            Vector3 dir = Vector3.zero;
            switch (state)
            {
                case State.Inspect:
                case State.Riposte:
                case State.Angry:
                    if (ValidPlayer(targetPlayer)) dir = targetPlayer.transform.position - erb.transform.position;
                    break;
                case State.Stamp:
                case State.Wait:
                case State.Confiscate:
                case State.Tug:
                    if (targetItem) dir = targetItem.midPoint - erb.transform.position;
                    else if (ValidPlayer(targetPlayer)) dir = targetPlayer.transform.position - erb.transform.position;
                    break;
                case State.Spawn:
                case State.Stunned:
                    return;
            }
            // Velocity is used only above 0.2 m/s (0.04 squared), so standing still does not cause
            // jittery turning.
            if (dir == Vector3.zero)
            {
                Vector3 v = enemy.NavMeshAgent.AgentVelocity;
                if (v.sqrMagnitude > 0.04f) dir = v;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            Quaternion want = Quaternion.LookRotation(dir.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-6f * dt));
        }
        #endregion

        // ------------------------------------------------------------------
        #region targets

        private void PickTarget()
        {
            ValuableDirector vd = ValuableDirector.instance;
            PhysGrabObject bestP = null;
            float bestV = 0f;
            if (vd && vd.valuableList != null)
                foreach (ValuableObject v in vd.valuableList)
                {
                    PhysGrabObject p = Usable(v);
                    if (!p) continue;
                    int id = p.photonView.ViewID;
                    if (unreachable.TryGetValue(id, out float u) && Time.time < u) continue;
                    float val = v.dollarValueCurrent * (Seals.IsSealed(p) ? 2.5f : 1f);
                    if (val > bestV) { bestV = val; bestP = p; }
                }

            PlayerAvatar bestPl = null;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!ValidPlayer(p)) continue;
                int bag = BagValue(p);
                if (bag > bestV) { bestV = bag; bestPl = p; bestP = null; }
            }

            // Sends state only when a target actually changed, to avoid an RPC every second.
            if (bestP != targetItem || bestPl != targetPlayer)
            {
                // A new target gets its path at once, so the old destination is not taken for it.
                pathTimer = 0f;
                targetItem = bestP;
                // For an item target, the player is its first grabber, or null when it lies loose.
                targetPlayer = bestPl ? bestPl : (bestP && bestP.playerGrabbing.Count > 0 ? bestP.playerGrabbing[0].playerAvatar : null);
                SyncState();
            }
        }

        /// <summary>
        /// Returns the item's PhysGrabObject or null. It rejects inactive, carried, stashed or
        /// appealed items.
        /// </summary>
        private PhysGrabObject Usable(ValuableObject v)
        {
            if (!v || !v.gameObject.activeInHierarchy) return null;
            PhysGrabObject p = v.physGrabObject;
            if (!p || p == carried || !p.photonView) return null;
            if (Stash.IsHidden(p.photonView.ViewID)) return null;
            if (Appealed(p.photonView.ViewID)) return null;
            // already archived and left there: leave it be
            if (archived.Contains(p.photonView.ViewID) || Seals.IsSealed(p))
                if (archiveSet && p.playerGrabbing.Count == 0 &&
                    Flat(p.transform.position - archivePos).magnitude < 5f)
                    return null;
            return p;
        }

        /// <summary>
        /// Destination order: the target item, then the target player, then the archive when more
        /// than 2 m from it; otherwise he stops.
        /// </summary>
        private void PatrolMove(float dt)
        {
            Vector3 dest;
            if (targetItem) dest = targetItem.midPoint;
            else if (ValidPlayer(targetPlayer)) dest = targetPlayer.transform.position;
            else if (archiveSet && Flat(archivePos - erb.transform.position).magnitude > 2f) dest = archivePos;
            else { Halt(); return; }
            GoTo(dest, dt);

            // Items being held are never stamped or confiscated here.
            if (!targetItem || targetItem.playerGrabbing.Count > 0) return;
            if (InReach(targetItem, 1.45f))
            {
                if (Seals.IsSealed(targetItem)) StartConfiscate(targetItem);
                else SetState(State.Stamp);
                return;
            }
            // path ends short of the item: skip it for a while
            Vector3 navDest = enemy.NavMeshAgent.GetDestination();
            NavMeshAgent agent = enemy.NavMeshAgent.Agent;
            if (agent && !agent.pathPending &&
                Flat(navDest - erb.transform.position).magnitude < 0.8f &&
                Vector3.Distance(targetItem.midPoint, erb.transform.position) > 2.6f)
            {
                unreachable[targetItem.photonView.ViewID] = Time.time + 30f;
                targetItem = null;
                retargetTimer = 0f;
            }
        }

        /// <summary>
        /// A flat radius around the body with a vertical window from 1.2 m below to 1.8 m above it.
        /// </summary>
        private bool InReach(PhysGrabObject p, float r)
        {
            Vector3 d = p.midPoint - erb.transform.position;
            return Flat(d).magnitude < r && d.y > -1.2f && d.y < 1.8f;
        }

        // seals a seized bag near its owner, and confiscates sealed items within reach
        private void TouchTick()
        {
            if (carried) return;
            ValuableDirector vd = ValuableDirector.instance;
            if (!vd || vd.valuableList == null) return;

            if (pendingBagOwner && Time.time < pendingBagUntil)
                foreach (ValuableObject v in vd.valuableList)
                    {
                        PhysGrabObject p = Usable(v);
                        if (p && !Seals.IsSealed(p) && IRSBridge.IsMoneyBag(v) &&
                            Vector3.Distance(p.transform.position, pendingBagOwner.transform.position) < 4f)
                        {
                            ApplySeal(p);
                            targetItem = p;
                            pendingBagOwner = null;
                            SyncState();
                            break;
                        }
                    }

            // Takes the first sealed, untorn item within 1.25 m, held or not; StartConfiscate
            // turns a held one into a tug when tugs are enabled.
            foreach (ValuableObject v in vd.valuableList)
                {
                    PhysGrabObject p = Usable(v);
                    if (!p) continue;
                    if (Seals.IsSealed(p) && !Seals.IsTorn(p) && InReach(p, 1.25f))
                    { StartConfiscate(p); return; }
                }
        }
        #endregion

        // ------------------------------------------------------------------
        #region gaze

        private readonly Dictionary<int, float> gaze = new Dictionary<int, float>();

        /// <summary>
        /// First maps each player to the most valuable unsealed usable item they hold. A player is
        /// suspicious when holding one, or when bag seizing is on and their bag is worth more than
        /// 0. Gaze grows by dt while seen and falls twice as fast while unseen. Non-suspicious
        /// players reset to 0. Example with CfgGazeTime 2: 20 think steps in view trigger; losing
        /// sight for 0.5 s takes back 1 s.
        /// </summary>
        private void GazeTick(float dt)
        {
            Dictionary<PlayerAvatar, PhysGrabObject> holders = new Dictionary<PlayerAvatar, PhysGrabObject>();
            ValuableDirector vd = ValuableDirector.instance;
            if (vd && vd.valuableList != null)
                foreach (ValuableObject v in vd.valuableList)
                {
                    PhysGrabObject p = Usable(v);
                    if (!p || p.playerGrabbing.Count == 0 || Seals.IsSealed(p)) continue;
                    foreach (PhysGrabber g in p.playerGrabbing)
                    {
                        if (!g || !g.playerAvatar) continue;
                        if (!holders.TryGetValue(g.playerAvatar, out PhysGrabObject cur) ||
                            cur.GetComponent<ValuableObject>().dollarValueCurrent < v.dollarValueCurrent)
                            holders[g.playerAvatar] = p;
                    }
                }

            PlayerAvatar best = null;
            float bestTime = 0f;
            float range = Plugin.CfgGazeRange.Value;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!ValidPlayer(p)) continue;
                int id = p.photonView.ViewID;
                bool suspicious = holders.ContainsKey(p) || (Plugin.CfgSeizeBag.Value && BagValue(p) > 0);
                if (!gaze.TryGetValue(id, out float g)) g = 0f;
                if (!suspicious) { gaze[id] = 0f; continue; }

                bool sees = CanSee(p, range);
                g = sees ? g + dt : Mathf.Max(0f, g - 2f * dt);
                gaze[id] = g;
                if (sees && g > bestTime) { bestTime = g; best = p; }
            }
            if (best == null) return;
            lastSeenWatched = Time.time;
            // Switches to or stays in Inspect on the player watched longest, sending state only
            // when something changed.
            if (state != State.Inspect || targetPlayer != best)
            {
                targetPlayer = best;
                if (state != State.Inspect) SetState(State.Inspect); else SyncState();
            }
            // Once the threshold is reached, that player's gaze restarts. A held item gets
            // stamped; otherwise the player's bag is seized.
            if (bestTime >= Plugin.CfgGazeTime.Value)
            {
                gaze[best.photonView.ViewID] = 0f;
                if (holders.TryGetValue(best, out PhysGrabObject held))
                { targetItem = held; SetState(State.Stamp); }
                else SeizeBag(best);
            }
        }

        /// <summary>
        /// Back faces are hit so a segment starting inside a collider still counts as blocked. The
        /// global physics flag is restored in finally, even if the cast throws.
        /// </summary>
        private static bool ClearLine(Vector3 a, Vector3 b, int mask)
        {
            bool was = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try { return !Physics.Linecast(a, b, mask, QueryTriggerInteraction.Ignore); }
            finally { Physics.queriesHitBackfaces = was; }
        }

        /// <summary>
        /// The target must be within range + 0.3 m flat and 2.5 m vertically, and within a 70°
        /// half-cone of the body's forward direction. In Inspect the cone is skipped so a watched
        /// player stays seen when behind.
        /// </summary>
        private bool CanSee(PlayerAvatar p, float range)
        {
            Vector3 eye = visionT ? visionT.position : erb.transform.position + Vector3.up * 1.3f;
            Vector3 tgt = p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform
                ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up * 1.0f;
            Vector3 to = tgt - erb.transform.position;
            if (Flat(to).magnitude > range + 0.3f || Mathf.Abs(to.y) > 2.5f) return false;
            if (state != State.Inspect && Vector3.Angle(Flat(erb.transform.forward).normalized, Flat(to)) > 70f) return false;
            return ClearLine(eye, tgt, LayerMask.GetMask("Default"));
        }

        /// <summary>
        /// Point 0.7 m above the body used by Reach for strike checks.
        /// </summary>
        private Vector3 StrikeOrigin => erb.transform.position + Vector3.up * 0.7f;

        /// <summary>
        /// Lets Reach ignore the item he carries or targets when testing for blockers.
        /// </summary>
        private bool IsMine(PhysGrabObject po) => po == carried || po == targetItem;

        /// <summary>
        /// Used by other code to ask whether a point is watched. It is false while not ready,
        /// stunned or spawning. The 70° cone is skipped within 1.2 m of the eye, and hinge and
        /// static grab objects also block the line.
        /// </summary>
        internal bool WatchesPoint(Vector3 point, float range)
        {
            if (!ready || state == State.Stunned || state == State.Spawn) return false;
            Vector3 eye = visionT ? visionT.position : erb.transform.position + Vector3.up * 1.3f;
            Vector3 to = point - eye;
            if (to.magnitude > range) return false;
            if (to.magnitude > 1.2f && Vector3.Angle(Flat(erb.transform.forward), Flat(to)) > 70f) return false;
            return ClearLine(eye, point, LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject"));
        }

        /// <summary>
        /// Wider than WatchesPoint: there is no cone, it also works during Spawn, and only the
        /// Default layer blocks.
        /// </summary>
        internal bool SeesPoint(Vector3 point, float range)
        {
            if (!ready || state == State.Stunned) return false;
            Vector3 eye = visionT ? visionT.position : erb.transform.position + Vector3.up * 1.3f;
            if (Vector3.Distance(eye, point) > range) return false;
            return ClearLine(eye, point, LayerMask.GetMask("Default"));
        }
        #endregion

        // ------------------------------------------------------------------
        #region IRS bag

        private readonly Dictionary<int, int> bagValues = new Dictionary<int, int>();
        private int lastBagSent = -1;

        /// <summary>
        /// The local player's value is read directly; remote players use the last reported value,
        /// or 0 when none has arrived.
        /// </summary>
        private int BagValue(PlayerAvatar p)
        {
            if (!IRSBridge.Available || !p) return 0;
            if (p.isLocal) return IRSBridge.LocalBagValue();
            return bagValues.TryGetValue(p.photonView.ViewID, out int v) ? v : 0;
        }

        /// <summary>
        /// Client side, networked games only. Checks every 1.5 s and sends when the value changed,
        /// or with a 25% chance anyway, so the master's copy recovers from stale values.
        /// </summary>
        private void BagReportTick(float dt)
        {
            if (!IRSBridge.Available || !MP) return;
            bagReportTimer -= dt;
            if (bagReportTimer > 0f) return;
            bagReportTimer = 1.5f;
            int v = IRSBridge.LocalBagValue();
            if (v != lastBagSent || UnityEngine.Random.value < 0.25f)
            {
                lastBagSent = v;
                photonView.RPC(nameof(HuissierBagReportRPC), RpcTarget.MasterClient, v);
            }
        }

        [PunRPC]
        private void HuissierBagReportRPC(int value, PhotonMessageInfo info = default)
        {
            // Negative reports are stored as 0, keyed by the sender's avatar rather than a claimed
            // ID.
            if (!Master || info.Sender == null) return;
            PlayerAvatar who = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
            if (who) bagValues[who.photonView.ViewID] = Mathf.Max(0, value);
        }

        /// <summary>
        /// Zeroes the stored value so the player stops counting as suspicious until the next
        /// report. The 4 s window lets TouchTick seal the bag that drops.
        /// </summary>
        private void SeizeBag(PlayerAvatar p)
        {
            if (!IRSBridge.Available || !p) return;
            pendingBagOwner = p;
            pendingBagUntil = Time.time + 4f;
            bagValues[p.photonView.ViewID] = 0;
            RpcStamp(p.transform.position + Vector3.up);
            if (MP) photonView.RPC(nameof(HuissierSeizeBagRPC), RpcTarget.All, p.photonView.ViewID);
            else HuissierSeizeBagRPC(p.photonView.ViewID);
            Plugin.Log.LogInfo("[Huissier] Seizing the IRS bag of " + p.playerName);
        }

        [PunRPC]
        private void HuissierSeizeBagRPC(int playerViewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Only the named player's client drops its bag.
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            if (me && me.photonView.ViewID == playerViewID) IRSBridge.DropLocalBag();
        }
        #endregion

        #region seals

        /// <summary>
        /// Seals only unsealed valuables. The new value loses CfgValueLoss percent, is rounded and
        /// is kept at least 1. Example: 250 with a loss of 40 gives 150; 1 with a loss of 90 rounds
        /// to 0 and becomes 1.
        /// </summary>
        private void ApplySeal(PhysGrabObject p)
        {
            ValuableObject v = p ? p.GetComponent<ValuableObject>() : null;
            if (!v || Seals.IsSealed(p)) return;
            float newValue = Mathf.Max(1f, Mathf.Round(v.dollarValueCurrent * (1f - Plugin.CfgValueLoss.Value / 100f)));
            float mass = Plugin.CfgMassMultiplier.Value;
            Plugin.Log.LogInfo($"[Huissier] SAISI: {v.name} {v.dollarValueCurrent:0} -> {newValue:0}");
            if (MP) photonView.RPC(nameof(HuissierSealRPC), RpcTarget.All, p.photonView.ViewID, newValue, mass);
            else HuissierSealRPC(p.photonView.ViewID, newValue, mass);
        }

        [PunRPC]
        private void HuissierSealRPC(int viewID, float newValue, float massMult, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Seals.Apply(viewID, newValue, massMult);
        }

        /// <summary>
        /// Forwards a progress bucket for an item's seal to all clients, or sets it directly in
        /// single player.
        /// </summary>
        internal void SealProgress(int viewID, int bucket)
        {
            if (MP) photonView.RPC(nameof(HuissierSealProgressRPC), RpcTarget.All, viewID, bucket);
            else Seals.SetProgress(viewID, bucket);
        }

        [PunRPC]
        private void HuissierSealProgressRPC(int viewID, int bucket, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Seals.SetProgress(viewID, bucket);
        }

        /// <summary>
        /// Only the master can tear a seal off; it is logged once there.
        /// </summary>
        internal void Unseal(PhysGrabObject p)
        {
            if (!Master || p == null) return;
            if (MP) photonView.RPC(nameof(HuissierUnsealRPC), RpcTarget.All, p.photonView.ViewID);
            else HuissierUnsealRPC(p.photonView.ViewID);
            Plugin.Log.LogInfo("[Huissier] Seal torn off " + p.name);
        }

        [PunRPC]
        private void HuissierUnsealRPC(int viewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Seals.Tear(viewID);
        }

        /// <summary>
        /// Stamp sound and camera shake at a position on every client, with or without a seal.
        /// </summary>
        private void RpcStamp(Vector3 pos)
        {
            if (MP) photonView.RPC(nameof(HuissierStampRPC), RpcTarget.All, pos);
            else HuissierStampRPC(pos);
        }

        [PunRPC]
        private void HuissierStampRPC(Vector3 pos, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Sounds.Play(Sounds.StampSlam, pos, 0.55f, 1.25f);
            Sounds.Play(Sounds.Seal, pos, 0.8f, 1f);
            if (GameDirector.instance && GameDirector.instance.CameraShake)
                GameDirector.instance.CameraShake.ShakeDistance(3f, 2f, 8f, pos, 0.25f);
        }
        #endregion

        // ==================================================================
        #region carrying

        private void StartConfiscate(PhysGrabObject p, bool force = false)
        {
            if (!p || carried) return;
            if (!force && Plugin.CfgTug.Value && p.playerGrabbing.Count > 0 && state != State.Tug)
            { StartTug(p); return; }
            targetItem = p;
            int viewID = p.photonView.ViewID;
            foreach (PhysGrabber g in p.playerGrabbing.ToList())
                if (g)
                {
                    if (SemiFunc.IsMultiplayer()) g.ReleaseObject(viewID, 1.5f); else g.OverrideGrabRelease(viewID, 1.5f);
                }
            carried = p;
            // Removed from archived so AppealTick stops watching it while it is carried.
            archived.Remove(viewID);
            if (MP) photonView.RPC(nameof(HuissierStashRPC), RpcTarget.All, viewID, true);
            else HuissierStashRPC(viewID, true);
            SetState(State.Confiscate);
            Plugin.Log.LogInfo("[Huissier] Confiscated " + p.name + " -> archives at " + archivePos);
        }

        [PunRPC]
        private void HuissierStashRPC(int viewID, bool hide, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 w = erb ? erb.transform.position : transform.position;
            if (hide) { Sounds.Play(Sounds.Stash, w, 0.8f, 1f); Stash.Hide(viewID, this, mouth); }
            else { Sounds.Play(Sounds.Deposit, w, 0.7f, 1f); Stash.Show(viewID); }
        }

        /// <summary>
        /// Places the item 0.75 m ahead, snapped to the navmesh within 1.5 m when possible, then
        /// 0.45 m up at rest, and marks it archived.
        /// </summary>
        private void DepositCarried()
        {
            if (!carried) return;
            Vector3 f = Flat(erb.transform.forward).normalized;
            Vector3 p = erb.transform.position + f * 0.75f;
            if (NavMesh.SamplePosition(p, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) p = hit.position;
            Release(carried, p + Vector3.up * 0.45f, Vector3.zero);
            archived.Add(carried.photonView.ViewID);
            carried = null;
        }

        /// <summary>
        /// Throws the item forward and up without marking it archived; used on death and debug
        /// teleport.
        /// </summary>
        private void SpillCarried()
        {
            if (!carried) return;
            Vector3 f = Flat(erb.transform.forward).normalized;
            Release(carried, erb.transform.position + f * 0.5f + Vector3.up * 0.7f, f * 1.5f + Vector3.up * 2f);
            carried = null;
        }

        /// <summary>
        /// Moves the rigidbody and transform together and gives 2 s of indestructibility and no
        /// break effects before the item is shown again on every client.
        /// </summary>
        private void Release(PhysGrabObject p, Vector3 pos, Vector3 vel)
        {
            int viewID = p.photonView.ViewID;
            if (p.rb)
            {
                p.rb.position = pos;
                p.transform.position = pos;
                p.rb.linearVelocity = vel;
                p.rb.angularVelocity = Vector3.zero;
            }
            p.OverrideIndestructible(2f);
            p.OverrideBreakEffects(2f);
            if (MP) photonView.RPC(nameof(HuissierStashRPC), RpcTarget.All, viewID, false);
            else HuissierStashRPC(viewID, false);
        }
        #endregion

        #region archive

        /// <summary>
        /// Chooses the non-truck level point farthest from the truck. It falls back to the body
        /// position when there are no points, and then the log shows -1 m.
        /// </summary>
        private void ChooseArchive()
        {
            if (archiveSet) return;
            LevelGenerator lg = LevelGenerator.Instance;
            Vector3 truck = lg && lg.LevelPathTruck ? lg.LevelPathTruck.transform.position : erb.transform.position;
            float best = -1f;
            Vector3 pos = erb.transform.position;
            if (lg && lg.LevelPathPoints != null)
                foreach (LevelPoint lp in lg.LevelPathPoints)
                {
                    if (!lp || lp.Truck) continue;
                    float d = Vector3.Distance(lp.transform.position, truck);
                    if (d > best) { best = d; pos = lp.transform.position; }
                }
            archivePos = pos;
            archiveSet = true;
            if (MP) photonView.RPC(nameof(HuissierArchiveRPC), RpcTarget.All, archivePos);
            else HuissierArchiveRPC(archivePos);
            Plugin.Log.LogInfo($"[Huissier] Archives set at {archivePos} ({best:0} m from the truck).");
        }

        /// <summary>
        /// Clients take the archive point and rebuild the floor marker. Without the seal mesh there
        /// is no marker, but the point is still set.
        /// </summary>
        [PunRPC]
        private void HuissierArchiveRPC(Vector3 pos, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            archivePos = pos;
            archiveSet = true;
            if (archiveMarker) Destroy(archiveMarker);
            if (PrefabBuilder.SealMesh == null) return;
            archiveMarker = new GameObject("Huissier Archives");
            Vector3 floor = pos;
            // Drops the marker onto the floor up to 3 m below the point, lifted 1.2 cm to avoid
            // z-fighting.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) floor = hit.point;
            archiveMarker.transform.position = floor + Vector3.up * 0.012f;
            // Rotated -90° about X with a random yaw, scaled sevenfold, with no shadows.
            archiveMarker.transform.rotation = Quaternion.Euler(-90f, UnityEngine.Random.Range(0f, 360f), 0f);
            archiveMarker.transform.localScale = Vector3.one * 7f;
            archiveMarker.AddComponent<MeshFilter>().sharedMesh = PrefabBuilder.SealMesh;
            MeshRenderer mr = archiveMarker.AddComponent<MeshRenderer>();
            mr.sharedMaterial = PrefabBuilder.StampFloorMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }
        #endregion

        #region anger

        /// <summary>
        /// Seconds spent close to the angry target without being able to strike.
        /// </summary>
        private float unreachT;

        /// <summary>
        /// Needs grab anger enabled and a grab lasting 0.25 s outside Stunned and Spawn. All
        /// grabbers are then released for 1.5 s, and the first valid one becomes the angry target.
        /// Anger lasts CfgAngryTime seconds. An ongoing Riposte or Stunned finishes first and then
        /// resumes Angry.
        /// </summary>
        private void GrabTick(float dt)
        {
            List<PhysGrabber> grabbers = erb.physGrabObject.playerGrabbing;
            if (!Plugin.CfgGrabAnger.Value || grabbers.Count == 0 || state == State.Stunned || state == State.Spawn)
                { grabTime = 0f; return; }
            if ((grabTime += dt) < 0.25f) return;
            grabTime = 0f;

            PlayerAvatar p = null;
            int viewID = erb.physGrabObject.photonView.ViewID;
            foreach (PhysGrabber g in grabbers.ToList())
                if (g)
                {
                    if (!p && ValidPlayer(g.playerAvatar)) p = g.playerAvatar;
                    if (SemiFunc.IsMultiplayer()) g.ReleaseObject(viewID, 1.5f); else g.OverrideGrabRelease(viewID, 1.5f);
                }
            if (!p) return;
            Plugin.Log.LogInfo("[Huissier] Grabbed by " + p.playerName + ": angry.");
            targetPlayer = p;
            angry = true;
            angryLose = 0f;
            angryEnd = Time.time + Plugin.CfgAngryTime.Value;
            angryLastSeen = p.transform.position;
            if (state == State.Angry) SyncState(); else if (state != State.Riposte && state != State.Stunned) SetState(State.Angry);
        }

        /// <summary>
        /// Ends anger on timeout, a lost target, more than CfgLoseSight seconds unseen, or distance
        /// beyond CfgLoseDistance. Sight is tested from 0.9 m above the body.
        /// </summary>
        private void AngerTick(float dt)
        {
            if (!angry) return;
            if (!ValidPlayer(targetPlayer) || Time.time > angryEnd) { EndAnger(Time.time > angryEnd ? "time limit" : "target gone"); return; }

            Vector3 eye = erb.transform.position + Vector3.up * 0.9f;
            if (Reach.Sees(eye, targetPlayer, IsMine))
            {
                angryLose = 0f;
                angryLastSeen = targetPlayer.transform.position;
            }
            else angryLose += dt;
            if (angryLose > Plugin.CfgLoseSight.Value ||
                Vector3.Distance(eye, targetPlayer.transform.position) > Plugin.CfgLoseDistance.Value)
                EndAnger("shaken off");
        }

        /// <summary>
        /// Safe to call repeatedly; it only changes state if currently in Angry.
        /// </summary>
        private void EndAnger(string why)
        {
            if (!angry) return;
            angry = false;
            angryHit = false;
            Plugin.Log.LogInfo("[Huissier] Calms down (" + why + ").");
            if (state == State.Angry) SetState(carried ? State.Carry : State.Patrol);
        }

        /// <summary>
        /// Ignored when the enemy has no stun state or is already stunned. A hit during a tug gives
        /// the item an appeal; the stun itself makes MasterLogic leave Tug.
        /// </summary>
        internal void HeavyHit(PhysGrabObject by, float speed)
        {
            if (!enemy.HasStateStunned || enemy.IsStunned()) return;
            if (state == State.Tug && tugItem)
            {
                PhysGrabObject p = tugItem;
                tugItem = null;
                Appeal(p, "he was hit during a tug of war");
            }
            enemy.StateStunned.Set(Plugin.CfgStunDuration.Value);
            Plugin.Log.LogInfo($"[Huissier] Stunned by {by.name} ({by.rb.mass:0.0} kg at {speed:0.0} m/s)");
        }

        /// <summary>
        /// The target must be within 2.3 m flat, in front (dot of at least 0.2, roughly 78°), and
        /// strikeable at 2.9 m. Damage is grab damage after anger, otherwise counter damage, and 0
        /// means only the shove. The player is pushed 5 m/s away and 2 up.
        /// </summary>
        private void RiposteHit()
        {
            PlayerAvatar p = targetPlayer;
            if (!ValidPlayer(p)) return;
            Vector3 d = p.transform.position - erb.transform.position;
            if (Flat(d).magnitude > 2.3f || Vector3.Dot(Flat(erb.transform.forward).normalized, Flat(d).normalized) < 0.2f) return;
            if (!Reach.CanStrike(StrikeOrigin, p, 2.9f, IsMine))
            { Plugin.Log.LogInfo("[Huissier] Swing blocked: " + p.playerName + " is out of reach."); return; }

            int dmg = angryHit ? Plugin.CfgGrabDamage.Value : Plugin.CfgCounterDamage.Value;
            angryHit = false;
            if (dmg > 0)
                p.playerHealth.HurtOther(dmg, p.transform.position + Vector3.up, false, SemiFunc.EnemyGetIndex(enemy));
            p.ForceImpulse(Flat(d).normalized * 5f + Vector3.up * 2f);
            if (MP) photonView.RPC(nameof(HuissierFineRPC), RpcTarget.All, p.photonView.ViewID);
            else HuissierFineRPC(p.photonView.ViewID);
        }

        [PunRPC]
        private void HuissierFineRPC(int playerViewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 w = erb ? erb.transform.position : transform.position;
            Sounds.Play(Sounds.Hit, w, 1f, 1f);
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            // Only the struck player's client gets the speed penalty and camera shake; everyone
            // hears the hit.
            if (me && me.photonView.ViewID == playerViewID && PlayerController.instance)
            {
                PlayerController.instance.OverrideSpeed(Plugin.CfgFineSpeed.Value, Plugin.CfgFineDuration.Value);
                if (GameDirector.instance && GameDirector.instance.CameraShake)
                    GameDirector.instance.CameraShake.Shake(4f, 0.35f);
            }
        }
        #endregion

        #region state network

        /// <summary>
        /// No-op for the current state, so entry blocks are not restarted by a repeat request.
        /// </summary>
        private void SetState(State s)
        {
            if (s == state) return;
            if (s == State.Riposte || s == State.Stunned) resumeState = state;
            ApplyState(s);
            SyncState();
        }

        /// <summary>
        /// Sent to Others because the master has already applied the state; a missing target is
        /// sent as -1.
        /// </summary>
        private void SyncState()
        {
            if (!MP) return;
            photonView.RPC(nameof(HuissierStateRPC), RpcTarget.Others, (int)state,
                targetPlayer ? targetPlayer.photonView.ViewID : -1,
                (targetItem && targetItem.photonView) ? targetItem.photonView.ViewID : -1);
        }

        [PunRPC]
        private void HuissierStateRPC(int s, int playerID, int itemID, PhotonMessageInfo info = default)
        {
            // Targets are cleared first, so an ID that no longer resolves leaves that target null.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            targetPlayer = null;
            targetItem = null;
            if (playerID >= 0)
            {
                PhotonView pv = PhotonView.Find(playerID);
                if (pv) targetPlayer = pv.GetComponent<PlayerAvatar>();
            }
            if (itemID >= 0)
            {
                PhotonView pv = PhotonView.Find(itemID);
                if (pv) targetItem = pv.GetComponent<PhysGrabObject>();
            }
            // Applied only on change, so a resync with new targets does not restart the animation
            // timers.
            if (s != (int)state) ApplyState((State)s);
        }

        private void ApplyState(State s)
        {
            State prev = state;
            state = s;
            // Resets both timers and raises the entry flag on every client, keeping
            // stateTime-driven poses aligned.
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            Vector3 w = erb ? erb.transform.position : transform.position;
            if (Master)
                Plugin.Log.LogInfo($"[Huissier] {prev} -> {s}"
                    + (targetItem ? " (item: " + targetItem.name + ")" : "")
                    + (targetPlayer ? " (player: " + targetPlayer.playerName + ")" : ""));
            switch (s)
            {
                case State.Spawn: Sounds.Play(Sounds.Spawn, w, 0.7f, 1f); break;
                case State.Inspect: Sounds.Play(Sounds.Notice, w, 0.6f, 1f); break;
                case State.Stunned: Sounds.Play(Sounds.Stun, w, 1f, 1f); break;
                case State.Angry:
                    Sounds.Play(Sounds.StampSlam, w, 1f, 0.8f);
                    Sounds.Play(Sounds.Notice, w, 0.9f, 0.75f);
                    break;
                // The recovery sound plays only when Patrol follows Stunned directly.
                case State.Patrol when prev == State.Stunned: Sounds.Play(Sounds.StunOutro, w, 0.8f, 1f); break;
            }
        }
        #endregion

        // ==================================================================
        #region spawn / damage / death

        private void OnSpawn()
        {
            // Visual resets run on every client; placement and state run only on the master.
            eyeGlow = 0f;
            if (erb) lastVisPos = erb.transform.position;
            if (!Master) return;
            angry = false;
            // A recent DebugBring skips placement. Otherwise he teleports to a far level point if
            // Plugin provides one, then falls back to the game's own spawn. If none of these
            // succeeds, the state is left unchanged.
            bool arriving = Time.time < SkipTeleportUntil;
            if (arriving) SkipTeleportUntil = 0f;
            if (!arriving && Plugin.TryFarLevelPoint(out Vector3 far))
            { enemy.EnemyTeleported(far); arriving = true; }
            if (!arriving) arriving = SemiFunc.EnemySpawn(enemy);
            if (!arriving) return;
            Plugin.Log.LogInfo("[Huissier] Spawned at " + erb.transform.position);
            targetItem = null;
            targetPlayer = null;
            // Already in Spawn, so the entry block and timers are re-armed by hand, because
            // SetState would ignore a repeated state.
            if (state == State.Spawn) { stateImpulse = true; stateTimer = 0f; stateTime = 0f; }
            else SetState(State.Spawn);
        }

        /// <summary>
        /// Spawns the parent if needed, teleports to the position, throws out any carried item and
        /// restarts from Spawn with no targets.
        /// </summary>
        internal void DebugBring(Vector3 pos)
        {
            EnemyParent parent = enemy.EnemyParent;
            if (parent && !parent.Spawned) { SkipTeleportUntil = Time.time + 5f; parent.Spawn(); }
            enemy.EnemyTeleported(pos);
            if (carried) SpillCarried();
            targetItem = null;
            targetPlayer = null;
            angry = false;
            SetState(State.Spawn);
        }

        /// <summary>
        /// Sound and eye flicker play everywhere. The master ripostes unless stunned, mid-riposte
        /// or cooling down. It uses the recorded attacker if within 3.5 m, else the nearest player
        /// within 3 m, and only when that player is in front (dot of at least 0.25). The cooldown
        /// is 2.5 s.
        /// </summary>
        private void OnHurt()
        {
            Vector3 p = erb.transform.position;
            Sounds.Play(Sounds.Hurt, p, 0.8f, 1f);
            flicker = 0.25f;
            if (!Master || state == State.Stunned || state == State.Riposte || riposteCooldown > 0) return;
            PlayerAvatar pa = health.onObjectHurtPlayer;
            if (!ValidPlayer(pa) || Vector3.Distance(pa.transform.position, p) > 3.5f)
                pa = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(3.0f, p);
            if (!ValidPlayer(pa)) return;
            Vector3 d = Flat(pa.transform.position - p);
            if (Vector3.Dot(Flat(erb.transform.forward).normalized, d.normalized) < 0.25f) return;
            targetPlayer = pa;
            riposteCooldown = 2.5f;
            SetState(State.Riposte);
        }

        private void OnDeath()
        {
            Vector3 p = erb.transform.position;
            Sounds.Play(Sounds.Death, p, 1f, 1f);
            Sounds.Play(Sounds.DeathSpark, p, 0.9f, 1f);
            if (particles)
            {
                particles.position = p + Vector3.up * 0.8f;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }
            if (Master)
            {
                // The master tears every seal, throws out the carried item and despawns the enemy.
                foreach (PhysGrabObject p2 in Seals.AllSealed()) Unseal(p2);
                if (carried) SpillCarried();
                enemy.EnemyParent.Despawn();
            }
        }
        #endregion

        #region animation

        /// <summary>
        /// Runs on every client. Non-master clients advance stateTime here because MasterLogic does
        /// not run for them.
        /// </summary>
        private void Animate(float dt)
        {
            if (dt <= 0f) return;
            if (!Master) stateTime += dt;
            Vector3 pos = erb.transform.position;
            Vector3 step = Flat(pos - lastVisPos);
            lastVisPos = pos;
            float speed = step.magnitude / dt;
            // Above 15 m/s the motion is treated as a teleport and not as walking.
            if (speed > 15f) speed = 0f;
            bodySpeed = Damp(bodySpeed, speed, 8f, dt);
            float w = Mathf.Clamp01(bodySpeed / 1.4f);
            // One full stride cycle per 1.7 m travelled; a jump over 15 m/s adds no phase.
            walkPhase += (step.magnitude / 1.7f) * Mathf.PI * 2f * (step.magnitude > 15f * dt ? 0f : 1f);
            float s = Mathf.Sin(walkPhase);
            float s2 = Mathf.Cos(walkPhase);

            // A footstep plays each time the stride sine changes sign while moving above a quarter
            // of full walk weight, offset 0.1 m to the stepping side.
            if (w > 0.25f && Mathf.Sign(s) != Mathf.Sign(lastStepSin) && state != State.Stunned)
            {
                Vector3 foot = pos + erb.transform.right * (s > 0f ? 0.1f : -0.1f) - Vector3.up * 0.45f;
                Sounds.Play(Sounds.Footstep, foot, 0.55f, 0.9f);
                Sounds.Play(Sounds.StepClick, foot, 0.18f, 1.3f);
            }
            lastStepSin = s;

            pose.Clear();
            // Gait amplitudes scale with w, the walk weight that reaches 1 at 1.4 m/s; knees bend
            // only in the forward half of each leg's cycle.
            float ls = 24f * w, ks = 38f * w;
            P("thigh_l", -ls * s - 2f);
            P("thigh_r", ls * s - 2f);
            P("shin_l", ks * Mathf.Pow(Mathf.Max(0f, s2), 1.3f) + 4f * w);
            P("shin_r", ks * Mathf.Pow(Mathf.Max(0f, -s2), 1.3f) + 4f * w);
            // Feet cancel 85% of the thigh plus shin angle so they stay nearly level.
            P("foot_l", -(pose["thigh_l"].x + pose["shin_l"].x) * 0.85f);
            P("foot_r", -(pose["thigh_r"].x + pose["shin_r"].x) * 0.85f);
            P("pelvis", 0f, 5f * w * s);
            P("torso", 3f + 4f * w, -6f * w * s);
            P("upperarm_l", 14f * w * s + 2f, 0f, -7f);
            P("forearm_l", -5f - 6f * w * Mathf.Max(0f, -s));
            P("briefcase", -9f * w * s2);
            P("upperarm_r", -24f - 4f * w * s, 0f, 5f);
            P("forearm_r", -62f);
            P("hat", 1.5f * w * s2);
            float bob = -0.02f * w * Mathf.Abs(s2);

            // head: look at whatever he cares about
            Vector3 lookAt = Vector3.zero;
            bool hasLook = false;
            // The head follows the item during Stamp, Wait, Confiscate and Patrol; a valid player
            // overrides this during Inspect and Riposte.
            if (targetItem)
            {
                if (state == State.Stamp || state == State.Wait || state == State.Confiscate || state == State.Patrol)
                { lookAt = targetItem.midPoint; hasLook = true; }
            }
            if (ValidPlayer(targetPlayer))
            {
                if (state == State.Inspect || state == State.Riposte) { lookAt = targetPlayer.transform.position + Vector3.up * 1f; hasLook = true; }
            }
            float yawTo = 0f, pitchTo = 0f;
            if (hasLook && J.TryGetValue("torso", out Transform _))
            {
                // The look direction in visuals space gives a yaw clamped to ±55° and a pitch
                // clamped from -25° to 40°.
                Vector3 local = visuals.InverseTransformDirection(lookAt - J["head"].position);
                yawTo = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -55f, 55f);
                pitchTo = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -25f, 40f);
            }
            // During Spawn the head sweeps 40° to each side regardless of any target.
            if (state == State.Spawn) yawTo = 40f * Mathf.Sin(stateTime * 3f);
            headYaw = Damp(headYaw, yawTo, 7f, dt);
            headPitch = Damp(headPitch, pitchTo, 7f, dt);
            P("head", headPitch - 2f * w * s2, headYaw, 0f);

            // State overlays blend toward fixed angles on top of the gait, with weights shaped by
            // Smooth over stateTime.
            float st = stateTime;
            switch (state)
            {
                case State.Inspect:
                {
                    float k = Smooth(0f, 0.3f, st);
                    Blend("torso", 9f, 0f, 0f, k);
                    Blend("upperarm_r", -40f, 0f, 6f, k);
                    Blend("forearm_r", -70f, 0f, 0f, k);
                    break;
                }
                case State.Stamp:
                {
                    // dip measures item height from 0.5 m below the body's origin over 1.3 m: 0
                    // bends the legs and torso deeply, 1 barely reaches. Example: an item 0.5 m
                    // above that point gives about 0.38, so reach = lerp(42, 6, 0.38), about 28°.
                    float dip = targetItem ? Mathf.Clamp01((targetItem.midPoint.y - (pos.y - 0.5f)) / 1.3f) : 0.6f;
                    float reach = Mathf.Lerp(42f, 6f, dip);
                    // Wind-up ramps up over 0.42 s; the slam runs from 0.42 to 0.55 s and releases
                    // from 0.75 to 1 s, matching the seal moment in MasterLogic.
                    float win = Smooth(0f, 0.42f, st) * (1f - Smooth(0.42f, 0.55f, st));
                    float slam = Smooth(0.42f, 0.55f, st) * (1f - Smooth(0.75f, 1f, st));
                    Blend("upperarm_r", -155f, 0f, 8f, win); Blend("forearm_r", -20f, 0f, 0f, win);
                    Blend("torso", -6f, 0f, 0f, win);
                    Blend("upperarm_r", -62f - reach * 0.5f, 0f, 4f, slam);
                    Blend("forearm_r", -18f, 0f, 0f, slam);
                    Blend("torso", reach, 0f, 0f, slam);
                    Blend("head", 20f, 0f, 0f, slam);
                    Blend("thigh_l", -18f, 0f, 0f, slam * (1f - dip));
                    Blend("thigh_r", -18f, 0f, 0f, slam * (1f - dip));
                    Blend("shin_l", 30f, 0f, 0f, slam * (1f - dip));
                    Blend("shin_r", 30f, 0f, 0f, slam * (1f - dip));
                    bob -= 0.06f * slam * (1f - dip);
                    break;
                }
                case State.Wait:
                {
                    float k = Smooth(0.1f, 0.4f, st) * (1f - Smooth(1.1f, 1.5f, st));
                    Blend("head", 22f, 0f, 0f, k);
                    Blend("torso", 8f, 0f, 0f, k);
                    Blend("hat", -28f, 0f, 0f, k);
                    break;
                }
                case State.Confiscate:
                {
                    float k = Smooth(0f, 0.25f, st) * (1f - Smooth(0.6f, 0.8f, st));
                    Blend("upperarm_l", -72f, 0f, -12f, k); Blend("forearm_l", -40f, 0f, 0f, k);
                    Blend("briefcase", 25f, 0f, 0f, k);
                    Blend("torso", 10f, -15f, 0f, k);
                    break;
                }
                case State.Deposit:
                {
                    float k = Smooth(0f, 0.35f, st) * (1f - Smooth(0.7f, 1f, st));
                    Blend("upperarm_l", -55f, 0f, -10f, k); Blend("forearm_l", -25f, 0f, 0f, k);
                    Blend("briefcase", 35f, 0f, 0f, k);
                    Blend("torso", 24f, 0f, 0f, k);
                    Blend("thigh_l", -22f, 0f, 0f, k); Blend("thigh_r", -22f, 0f, 0f, k);
                    Blend("shin_l", 36f, 0f, 0f, k); Blend("shin_r", 36f, 0f, 0f, k);
                    bob -= 0.07f * k;
                    break;
                }
                case State.Tug:
                {
                    // bracing back and hauling, with a jittering pull
                    float k = Smooth(0f, 0.25f, st);
                    // High-frequency sines give the tug its shake; they use t, so they keep
                    // running while stateTime resets.
                    float haul = Mathf.Sin(t * 31f);
                    float sway = Mathf.Sin(t * 23f + 1f);
                    Blend("upperarm_r", -82f + 4f * haul, 0f, 4f, k);
                    Blend("forearm_r", -12f, 0f, 0f, k);
                    Blend("torso", -12f + 2f * sway, 6f * haul, 0f, k);
                    Blend("head", 12f, 0f, 3f * haul, k);
                    Blend("thigh_l", -26f, 0f, 0f, k);
                    Blend("thigh_r", 14f, 0f, 0f, k);
                    Blend("shin_l", 22f, 0f, 0f, k);
                    Blend("shin_r", 10f, 0f, 0f, k);
                    Blend("upperarm_l", -30f, 0f, -18f, k);
                    Blend("briefcase", 15f, 0f, 0f, k);
                    bob -= 0.04f * k;
                    break;
                }
                case State.Angry:
                {
                    // arm up, briefcase raised
                    float k = Smooth(0f, 0.3f, st);
                    Blend("upperarm_l", -70f, 0f, -20f, k); Blend("forearm_l", -45f, 0f, 0f, k);
                    Blend("briefcase", 20f, 0f, 0f, k);
                    Blend("torso", 12f, 0f, 0f, k);
                    break;
                }
                case State.Riposte:
                {
                    // Raise from 0 to 0.25 s, swing from 0.25 to 0.4 s, recover until 0.8 s, so
                    // the swing peaks near the 0.3 s hit.
                    float up = Smooth(0f, 0.25f, st) * (1f - Smooth(0.25f, 0.4f, st));
                    float swing = Smooth(0.25f, 0.4f, st) * (1f - Smooth(0.55f, 0.8f, st));
                    Blend("upperarm_l", 45f, 0f, -25f, up); Blend("torso", 4f, 25f, 0f, up);
                    Blend("upperarm_l", -100f, 0f, -38f, swing);
                    Blend("forearm_l", -20f, 0f, 0f, swing);
                    Blend("torso", 6f, -30f, 0f, swing);
                    Blend("briefcase", -40f, 0f, 0f, swing);
                    break;
                }
                case State.Stunned:
                {
                    float k = Smooth(0f, 0.3f, st);
                    Blend("torso", 28f, 6f * Mathf.Sin(t * 9f), 4f * Mathf.Sin(t * 7f), k);
                    Blend("head", 35f + 8f * Mathf.Sin(t * 13f), 15f * Mathf.Sin(t * 5f), 10f * Mathf.Sin(t * 11f), k);
                    Blend("upperarm_l", 6f, 0f, -12f, k);
                    Blend("upperarm_r", -6f, 0f, 10f, k);
                    Blend("forearm_r", -12f, 0f, 0f, k);
                    Blend("thigh_l", -14f, 0f, 0f, k); Blend("thigh_r", -14f, 0f, 0f, k);
                    Blend("shin_l", 26f, 0f, 0f, k); Blend("shin_r", 26f, 0f, 0f, k);
                    Blend("hat", -15f, 0f, 12f, k);
                    bob -= 0.05f * k;
                    break;
                }
                case State.Spawn:
                {
                    // Starts fully hunched and straightens between 0.8 and 1.6 s, matching the 1.6
                    // s Spawn pause.
                    float k = 1f - Smooth(0.8f, 1.6f, st);
                    Blend("torso", 18f, 0f, 0f, k);
                    Blend("head", 25f, 0f, 0f, k);
                    break;
                }
            }

            // Pose names missing from J are skipped.
            foreach (KeyValuePair<string, Vector3> kv in pose)
                if (J.TryGetValue(kv.Key, out Transform tr)) tr.localRotation = Quaternion.Euler(kv.Value);
            // Lowers the model by the rigidbody height so its feet meet the ground, plus the
            // frame's bob.
            model.localPosition = new Vector3(0f, -PrefabBuilder.RigidbodyHeight + bob, 0f);

            // hat: lifted a little while waiting
            Transform hat = J["hat"];
            float hatDrop = state == State.Wait ? 0.03f * Smooth(0.1f, 0.4f, st) * (1f - Smooth(1.1f, 1.5f, st)) : 0f;
            // The hat is positioned from the difference between two ModelLayout pivots, lifted by
            // hatDrop during Wait.
            hat.localPosition = ModelLayout.Pivots[3] - ModelLayout.Pivots[2] + new Vector3(0f, hatDrop, 0f);

            // eyes
            float targetGlow = 1f;
            // Eye glow ramps from 1 to 2.6 over CfgGazeTime in Inspect and jumps to 2.4 while
            // stamping.
            if (state == State.Inspect) targetGlow = 1f + 1.6f * Mathf.Clamp01(st / Plugin.CfgGazeTime.Value);
            if (state == State.Stamp) targetGlow = 2.4f;
            if (state == State.Spawn) targetGlow = Smooth(0.2f, 1.2f, st) * (Mathf.PerlinNoise(t * 20f, 0f) > 0.35f ? 1f : 0.2f);
            if (state == State.Stunned) targetGlow = Mathf.PerlinNoise(t * 15f, 3f) > 0.5f ? 0.7f : 0.05f;
            // After a hit the glow drops to 15% on random frames for 0.25 s.
            if (flicker > 0f) { flicker -= dt; targetGlow *= UnityEngine.Random.value > 0.5f ? 1f : 0.15f; }
            eyeGlow = Damp(eyeGlow, targetGlow, 14f, dt);
            if (headR && eyeMat >= 0)
            {
                // Writes the emission through the property block to the eye slot only.
                eyeMpb.SetColor(EmissionId, EyeBase * eyeGlow);
                headR.SetPropertyBlock(eyeMpb, eyeMat);
            }
            if (eyeLight) eyeLight.intensity = 0.9f * eyeGlow;
        }

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Values above 1 give an HDR emission that blooms.
        /// </summary>
        private static readonly Color EyeBase = new Color(2.2f, 1.45f, 0.5f);

        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        private static bool ValidPlayer(PlayerAvatar p) => p != null && !p.isDisabled && !p.deadSet;
        /// <summary>
        /// Frame-rate independent exponential approach: a speed of 8 at 60 fps moves about 12.5% of
        /// the gap per frame.
        /// </summary>
        private static float Damp(float c, float target, float speed, float dt) => Mathf.Lerp(c, target, 1f - Mathf.Exp(-speed * dt));
        /// <summary>
        /// Smoothstep of x between a and b, clamped to 0..1. Example: halfway gives 0.5, and a
        /// quarter of the way gives 0.15625.
        /// </summary>
        private static float Smooth(float a, float b, float x) { float k = Mathf.Clamp01((x - a) / (b - a)); return k * k * (3f - 2f * k); }
        private void P(string j, float x, float y = 0f, float z = 0f) => pose[j] = new Vector3(x, y, z);
        /// <summary>
        /// Lerps a joint's current pose toward the target by w; a joint not yet posed starts from
        /// zero.
        /// </summary>
        private void Blend(string j, float x, float y, float z, float w)
        {
            Vector3 cur = pose.TryGetValue(j, out Vector3 c) ? c : Vector3.zero;
            pose[j] = Vector3.Lerp(cur, new Vector3(x, y, z), w);
        }
        #endregion
    }
}
