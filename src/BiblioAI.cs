/*
 * Runs a host-authoritative librarian enemy that hears loud players, warns them, then charges and
 * gags them. It also tidies fallen items onto its cart and chases anyone who grabs it. Every
 * client measures its own local player's voice and footstep loudness in HearingTick and reports it
 * to the master, either by RPC or by a direct OnLoud call. Only the master runs MasterLogic and
 * the cart physics, and it changes state through SetState, which applies the change locally and
 * sends BiblioStateRPC so the other clients apply it too. LateUpdate on every client then snaps
 * the visuals to the rigidbody and poses the joints procedurally from the current state and
 * stateTime.
 */
namespace Bibliothecaire;

using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// The librarian. Host-authoritative; the state is synced to every client.
/// </summary>
public class BiblioAI : MonoBehaviour
{
    /// <summary>
    /// The state machine's states. Each one travels as its int value in BiblioStateRPC and is
    /// re-applied on every client. Spawn is the starting value, and OnSpawn and DebugBring both
    /// return to it.
    /// </summary>
    public enum State
    {
        Spawn,
        Patrol,
        Idle,
        Warn,
        Alert,
        Charge,
        Gag,
        Recover,
        Tidy,
        PickUp,
        Dazed,
        Refuse
    }

    /// <summary>
    /// The cached shader property id is used with eyeMpb to set the eye sub-material's emission per
    /// renderer without touching the shared material.
    /// </summary>
    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Components above 1 give HDR emission. Animate compares its target colour to EyeCalm exactly
    /// to choose the colour of the eye light.
    /// </summary>
    static readonly Color EyeCalm = new Color(0.45f, 1.9f, 1.7f);
    static readonly Color EyeAngry = new Color(2.4f, 0.25f, 0.2f);

    // instances alive
    internal static readonly List<BiblioAI> All = [];
    /// <summary>
    /// Unity-destroyed entries are removed first, then the first survivor is returned, or null if
    /// there is none. Noise goes through this, so only the first registered instance reacts to
    /// falling items.
    /// </summary>
    internal static BiblioAI Existing()
    {
        All.RemoveAll(a => a == null);
        return All.Count > 0 ? All[0] : null;
    }

    /// <summary>
    /// MP decides between sending a Photon RPC and calling the RPC method directly. Master gates
    /// every piece of logic that only the host may run.
    /// </summary>
    static bool MP => GameManager.Multiplayer();
    static bool Master => SemiFunc.IsMasterClientOrSingleplayer();

    Enemy enemy;
    PhotonView photonView;
    EnemyHealth health;
    EnemyRigidbody erb;
    Transform visuals, model, particles;
    Transform handleL, handleR, mouth;
    /// <summary>
    /// Cart anchors taken from children named Slot followed by a digit. Slot 0 is required for
    /// ready. Slots 0 and 2 mark the row in CartLayout, and slot 1 is the point FixedUpdate
    /// measures stray items against.
    /// </summary>
    Transform[] slots = new Transform[3];
    /// <summary>
    /// Joints keyed by name, holding only the names listed in ModelLayout.Parts. Animate indexes
    /// them directly, for example "torso", "head" and the wheels.
    /// </summary>
    readonly Dictionary<string, Transform> J = [];
    /// <summary>
    /// Rest local positions of the joints. Animate offsets the head and glasses from these, so the
    /// offsets never accumulate from frame to frame.
    /// </summary>
    readonly Dictionary<string, Vector3> restPos = [];
    Renderer headR, bookR;
    Light eyeLight;
    MaterialPropertyBlock eyeMpb;
    /// <summary>
    /// Index of the head's sub-material whose name starts with "Biblio Eye". It stays -1 when there
    /// is none, which skips the emission update.
    /// </summary>
    int eyeMat = -1;
    /// <summary>
    /// Computed once in Awake. While it is false, Update, LateUpdate, FixedUpdate, OnLoud and Noise
    /// do nothing.
    /// </summary>
    bool ready;

    // master state machine
    public State state = State.Spawn;
    /// <summary>
    /// stateTimer holds the countdowns each state sets on entry. stateTime counts up from the last
    /// ApplyState; the master advances it in MasterLogic and clients advance it in Animate.
    /// </summary>
    float stateTimer, stateTime;
    /// <summary>
    /// Set to true on every state entry so that the next MasterLogic pass runs that state's entry
    /// setup once and then clears it.
    /// </summary>
    bool stateImpulse = true;

    PlayerAvatar target;
    Vector3 soundPos;
    bool hasSoundPos;
    /// <summary>
    /// pathTimer throttles SetDestination calls. warnUntil is the absolute time at which Alert
    /// ends. busyUntil makes voices ignored during a tidy errand.
    /// </summary>
    float pathTimer, warnUntil, busyUntil;
    /// <summary>
    /// lastTargetLoud is the last time the target was heard; during anger it is refreshed every
    /// tick. dazeCooldown is the time left before OnHurt may daze again.
    /// </summary>
    float lastTargetLoud, dazeCooldown;
    /// <summary>
    /// One-shot flags that make the gag hit, the pick-up and the tsk fire once per entry into their
    /// state.
    /// </summary>
    bool hitDone, pickDone;
    PhysGrabObject tidyItem;
    /// <summary>
    /// Items judged too big, mapped to the Time.time until which OnNoise ignores their falls.
    /// </summary>
    readonly Dictionary<PhysGrabObject, float> refused = [];
    /// <summary>
    /// The cart arrays are parallel and indexed by slot. They hold the item, its width along the
    /// row, its midpoint height above its bottom, its height, and how long it has been away from
    /// the cart.
    /// </summary>
    const int MaxCart = 8;
    readonly PhysGrabObject[] cart = new PhysGrabObject[MaxCart];
    readonly float[] cartSize = new float[MaxCart];
    readonly float[] cartLift = new float[MaxCart];
    readonly float[] cartTall = new float[MaxCart];
    readonly float[] cartFar = new float[MaxCart];
    Vector3 patrolDest;
    bool hasPatrolDest;
    /// <summary>
    /// loudTime is the built-up loud time used by the reporting threshold. reportCooldown is the
    /// time left until the next report may be sent.
    /// </summary>
    float loudTime, reportCooldown;
    /// <summary>
    /// airTime is the time the local player has been airborne. landNoise is the time left of the
    /// loud landing window.
    /// </summary>
    float airTime, landNoise;
    /// <summary>
    /// Time of the last warning per player, keyed by the player's PhotonView ViewID.
    /// </summary>
    readonly Dictionary<int, float> lastWarn = [];

    // anger: after the librarian is grabbed it remembers who and chases
    float grabTime;
    /// <summary>
    /// angryLose is the number of seconds the target has been out of sight. angryEnd is the
    /// absolute time at which the chase ends regardless.
    /// </summary>
    float angryLose, angryEnd;
    /// <summary>
    /// gaggedOnce is set once the angry chase has gagged its target. After that, further hits only
    /// damage and shove, and the chase runs at the angry speed.
    /// </summary>
    bool angry, gaggedOnce;
    Vector3 angryLastSeen;

    // visuals
    float t, walkPhase;
    /// <summary>
    /// bodySpeed is the smoothed horizontal speed of the visuals. wheelAngle is the wheel rotation
    /// in degrees. distAcc and stepAcc accumulate distance between squeaks and between footsteps.
    /// </summary>
    float bodySpeed, wheelAngle, distAcc, stepAcc;
    float neckExt, trumpetYaw, headYaw, headPitch;
    Vector3 lastVisPos;
    /// <summary>
    /// Euler angles per joint. The dictionary is cleared and rebuilt every frame in Animate.
    /// </summary>
    readonly Dictionary<string, Vector3> pose = [];
    float eyeGlow = 1f;
    Color eyeColor = EyeCalm;

    /// <summary>
    /// Expects this component on a child of a root that holds "Rigidbody" and "Visuals", with
    /// "Particles" under the root's parent. It collects joints, handles, mouth, slots and the eye
    /// light from the model. It then subscribes to spawn, hurt and death events.
    /// </summary>
    void Awake()
    {
        enemy = GetComponent<Enemy>();
        OrbRescue.Attach(enemy);
        photonView = GetComponent<PhotonView>();
        health = GetComponent<EnemyHealth>();
        var root = transform.parent;
        erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
        visuals = root.Find("Visuals");
        model = visuals ? visuals.Find("BiblioModel") : null;
        particles = root.parent.Find("Particles");
        if (model != null)
        {
            foreach (var tr in model.GetComponentsInChildren<Transform>(true))
            {
                // Only names listed in ModelLayout.Parts become animated joints and get a rest
                // position.
                if (System.Array.IndexOf(ModelLayout.Parts, tr.name) >= 0)
                {
                    J[tr.name] = tr;
                    restPos[tr.name] = tr.localPosition;
                }
                if (tr.name == "HandleL") handleL = tr;
                if (tr.name == "HandleR") handleR = tr;
                if (tr.name == "Mouth") mouth = tr;
                // "Slot0", "Slot1" and "Slot2" fill the matching index of slots.
                if (tr.name.StartsWith("Slot") && int.TryParse(tr.name.Substring(4), out int n) && n < 3) slots[n] = tr;
                if (tr.name == "EyeLight") eyeLight = tr.GetComponent<Light>();
            }
        }
        if (J.TryGetValue("head", out var head))
        {
            headR = head.GetComponent<Renderer>();
            var mats = headR.sharedMaterials;
            // If several materials match the prefix, the last one wins.
            for (int i = 0; i < mats.Length; i++) if (mats[i] && mats[i].name.StartsWith("Biblio Eye")) eyeMat = i;
        }
        if (J.TryGetValue("book", out var book)) bookR = book.GetComponent<Renderer>();
        eyeMpb = new MaterialPropertyBlock();

        var spawn = GetComponent<EnemyStateSpawn>();
        if (spawn) spawn.OnSpawn.AddListener(OnSpawn);
        if (health)
        {
            health.onHurt.AddListener(OnHurt);
            health.onDeath.AddListener(OnDeath);
        }
        // The check counts joints but does not verify particular names, while Animate later
        // indexes specific names directly.
        ready = model && erb && J.Count >= 22 && handleL && handleR && mouth && slots[0];
        if (!ready) Plugin.Log.LogError("BiblioAI: hierarchy incomplete, behaviour disabled.");
        // The instance is registered even when not ready; Noise checks ready itself before using
        // it.
        All.Add(this);
    }

    void OnDestroy() => All.Remove(this);

    /// <summary>
    /// Resetting the last visual position means the first Animate after enabling measures no jump.
    /// </summary>
    void OnEnable()
    {
        if (erb) lastVisPos = erb.transform.position;
    }

    // despawned/killed while carrying: the carried items are dropped in place
    void OnDisable()
    {
        // Only the master owns the cart. Each item is released with no push, and DropFromCart
        // still adds its 0.5 m/s upward velocity.
        if (!Master) return;
        for (int i = 0; i < cart.Length; i++)
            if (cart[i])
                DropFromCart(i, Vector3.zero);
    }

    /// <summary>
    /// Hearing runs on every client because each one can only measure its own local player. The
    /// state machine runs only on the master.
    /// </summary>
    void Update()
    {
        if (!ready) return;
        float dt = Time.deltaTime;
        t += dt;
        HearingTick(dt);
        if (Master)
        {
            MasterLogic(dt);
        }
    }

    /// <summary>
    /// Runs after physics so the visuals sit exactly on this frame's rigidbody pose before they are
    /// animated on every client.
    /// </summary>
    void LateUpdate()
    {
        if (!ready) return;
        visuals.position = erb.transform.position;
        visuals.rotation = erb.transform.rotation;
        Animate(Time.deltaTime);
    }

    // what he carries is kept on the cart until grabbed or carried off; the body is kept upright
    void FixedUpdate()
    {
        // Only the master moves cart items and rights the body; clients see the results through
        // physics sync.
        if (!ready || !Master) return;
        float dt = Time.fixedDeltaTime;
        for (int i = 0; i < cart.Length; i++)
        {
            var po = cart[i];
            if (!po) continue;
            // A player grabbing an item, or the item being deactivated, releases it from the cart
            // at once, restores its scale and protects it.
            if (po.playerGrabbing.Count > 0 || !po.gameObject.activeInHierarchy)
            {
                cart[i] = null;
                Shrink(po, false);
                Protect(po);
            }
            else if (slots[1] && Vector3.Distance(po.midPoint, slots[1].position) > 3.5f)
            {
                // away from the cart for more than a second: let go
                if ((cartFar[i] += dt) > 1f)
                {
                    // Stray time is counted in fixed steps, so the item is released on the first
                    // step after more than one second spent beyond 3.5 m from slot 1.
                    cartFar[i] = 0f;
                    cart[i] = null;
                    Shrink(po, false);
                    Protect(po);
                }
            }
            else cartFar[i] = 0;
        }
        // The layout runs after the release pass, so freed slots are no longer pulled and the
        // remaining items pack together.
        CartLayout(dt);

        var rb = erb.rb;
        // Righting is skipped while the body is kinematic, stunned or held by a player, so it does
        // not fight those.
        if (rb && !rb.isKinematic && !enemy.IsStunned() && erb.physGrabObject.playerGrabbing.Count == 0)
        {
            // The cross product of body-up and world-up is the axis that turns the body back
            // upright, and its length is the sine of the tilt. A 30° tilt gives 0.5, or 30 rad/s²
            // of corrective acceleration, minus 10 times the horizontal spin as damping.
            Vector3 f = Vector3.Cross(rb.transform.up, Vector3.up);
            Vector3 w = rb.angularVelocity;
            rb.AddTorque(f * 60f - new Vector3(w.x, 0, w.z) * 10f, ForceMode.Acceleration);
        }
    }

    #region Hearing

    /// <summary>
    /// Uses a 20·log10 scale with an amplitude of 0.025 mapped to 60 dB. So 0.25 gives 80 dB and
    /// 0.0025 gives 40 dB. Amplitudes at or below 1e-6 return 0 instead of negative infinity.
    /// </summary>
    internal static float AmpToDb(float amp)
    {
        return amp <= 0.000001f ? 0f : 60f + 20f * Mathf.Log10(amp / 0.025f);
    }

    void HearingTick(float dt)
    {
        // The cooldown keeps counting down even on frames that return early.
        if (reportCooldown > 0) reportCooldown -= dt;
        var lp = SemiFunc.PlayerAvatarLocal();
        // Loudness built up so far is discarded when the local player is dead or disabled, or
        // while the enemy is still spawning.
        if (!lp || lp.isDisabled || lp.deadSet || state == State.Spawn) { loudTime = 0; return; }
        if (Vector3.Distance(lp.transform.position, erb.transform.position) > Plugin.CfgHearingRange.Value) { loudTime = 0; return; }

        // voice loudness (text-to-speech excluded), unless muted
        float db = 0f;
        // Uses the avatar's own voice chat and falls back to the shared instance.
        var vc = lp.voiceChat ? lp.voiceChat : PlayerVoiceChat.instance;
        // While the voice chat's override mute timer is running, the voice counts as silence.
        if (vc && vc.overrideMuteTimer <= 0) db = AmpToDb(vc.clipLoudnessNoTTS);
        // In debug mode, holding the configured key forces at least 70 dB.
        if (Plugin.CfgDebugSpawn.Value && Input.GetKey(Plugin.CfgDebugShoutKey.Value)) db = Mathf.Max(db, 70f);

        // running/landing is just as loud, it's not only a shout that wakes him
        if (Plugin.CfgFootsteps.Value && PlayerController.instance)
        {
            var pc = PlayerController.instance;
            float d = Vector3.Distance(lp.transform.position, erb.transform.position);
            // With no grounded-state component present, the player is treated as grounded, which
            // disables landing noise.
            bool grounded = !PlayerCollisionGrounded.instance || PlayerCollisionGrounded.instance.Grounded;
            // landing is judged on landing (after the fall), running runs the whole time grounded
            if (!grounded) airTime += dt;
            else
            {
                // A landing counts only after more than 0.35 s in the air and within CfgLandRange.
                // It then keeps the level at 68 dB or more for 0.5 s.
                if (airTime > 0.35f && d <= Plugin.CfgLandRange.Value) landNoise = 0.5f;
                airTime = 0;
            }
            if (landNoise > 0)
            {
                landNoise -= dt;
                db = Mathf.Max(db, 68f);
            }
            // A sprint counts only while grounded, moving and not crouching within CfgSprintRange,
            // and it holds the level at 64 dB or more.
            if (grounded && pc.sprinting && pc.moving && !pc.Crouching && d <= Plugin.CfgSprintRange.Value)
                db = Mathf.Max(db, 64f);
        }

        // Quiet frames drain loudTime twice as fast as loud frames fill it. For example, 0.15 s
        // loud followed by 0.05 s quiet leaves 0.05 s.
        if (db >= Plugin.CfgThresholdDb.Value) loudTime += dt;
        else loudTime = Mathf.Max(0f, loudTime - dt * 2f);

        // Once 0.2 s of loudness has built up, reports go out at most every 0.6 s while it lasts.
        // Each report carries the current level rounded to whole dB; a quiet frame sends none.
        if (db >= Plugin.CfgThresholdDb.Value && loudTime >= 0.2f && reportCooldown <= 0)
        {
            reportCooldown = 0.6f;
            int level = Mathf.RoundToInt(db);
            // In multiplayer the report goes only to the master, which identifies the player from
            // the message's sender.
            if (MP) photonView.RPC(nameof(BiblioLoudRPC), RpcTarget.MasterClient, level);
            else OnLoud(lp, level);
        }
    }

    [PunRPC]
    void BiblioLoudRPC(int db, PhotonMessageInfo info = default)
    {
        // The avatar is taken from the Photon sender, not from a parameter. The master ignores
        // reports that have no sender.
        if (!Master || info.Sender == null) return;
        var p = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        if (p) OnLoud(p, db);
    }

    void OnLoud(PlayerAvatar p, int db)
    {
        // The order of checks matters. Disabled states drop the report, an errand within busyUntil
        // drops it, Charge only refreshes the target, and then the warning logic runs. With a
        // window of 8 s: a shout at t=10 warns, one at t=11 is ignored, one at t=13 charges, and
        // one at t=19 warns again.
        if (!ValidPlayer(p) || !ready) return;
        if (state == State.Spawn || state == State.Gag || state == State.Recover ||
            state == State.Dazed || enemy.IsStunned()) return;
        // This pattern reads as state being any one of the three errand states, and it applies
        // only until busyUntil passes.
        if (Time.time < busyUntil && state is State.Tidy or State.PickUp or State.Refuse) return;

        int key = p.photonView.ViewID;
        if (state == State.Charge)
        {
            if (p == target) lastTargetLoud = Time.time;
            return;
        }
        Plugin.Log.LogInfo($"[Bibliothecaire] {p.playerName} too loud ({db} dB)");
        // The sound position is set one metre above the player's feet, which is what the head
        // turns to.
        soundPos = p.transform.position + Vector3.up;
        hasSoundPos = true;

        // A shout counts as repeated only when it comes more than 2 s and at most CfgWarningWindow
        // after that player's last warning.
        if (lastWarn.TryGetValue(key, out float last) && Time.time - last <= Plugin.CfgWarningWindow.Value && Time.time - last > 2)
        {
            // loud again while still warned: enough, he goes for them
            target = p;
            lastTargetLoud = Time.time;
            SetState(State.Charge);
            return;
        }
        if (lastWarn.TryGetValue(key, out last) && Time.time - last <= 2) return; // every 2s = 1 shout
        lastWarn[key] = Time.time;
        target = p;

        // SetState ignores a move to the same state, so a renewed warning in Warn calls ApplyState
        // directly to restart the timer. SyncState then sends it, and clients re-apply Warn as a
        // special case.
        if (state is State.Warn or State.Alert)
        {
            // already alert: renew the warning
            ApplyState(State.Warn);
            SyncState();
        }
        else SetState(State.Warn);
    }

    #endregion

    #region Master logic

    /// <summary>
    /// Each tick runs in a fixed order: cooldowns, stateTime, a forced Dazed while stunned, the
    /// grab check, the anger check and facing, and only then the current state's case.
    /// </summary>
    void MasterLogic(float dt)
    {
        if (dazeCooldown > 0) dazeCooldown -= dt;
        stateTime += dt;
        if (enemy.IsStunned() && state != State.Dazed) SetState(State.Dazed);
        GrabTick(dt);
        AngerTick(dt);
        Face(dt);

        switch (state)
        {
            // just spawned: waits a moment before patrolling
            case State.Spawn:
                // Spawn holds still for 1.5 s before it starts patrolling.
                if (stateImpulse) { stateImpulse = false; stateTimer = 1.5f; }
                Halt();
                if ((stateTimer -= dt) <= 0) SetState(State.Patrol);
                break;
            case State.Patrol:
                if (stateImpulse) { stateImpulse = false; hasPatrolDest = false; }
                // Reaching the destination within 1.2 m flat sends it to Idle instead of picking
                // another point. A fresh Patrol entry clears the destination so a new one is
                // requested.
                if (!hasPatrolDest || Flat(patrolDest - erb.transform.position).magnitude < 1.2f)
                {
                    if (hasPatrolDest) { SetState(State.Idle); break; }
                    // When Plugin.TryQuietPoint finds no point, the enemy idles and retries on the
                    // next Patrol.
                    hasPatrolDest = Plugin.TryQuietPoint(erb.transform.position, 6f, 35f, out patrolDest);
                    if (!hasPatrolDest) { SetState(State.Idle); break; }
                }
                GoTo(patrolDest, Plugin.CfgPatrolSpeed.Value, dt);
                break;
            case State.Idle:
                // Idle lasts a random 2 to 5 seconds before patrolling again.
                if (stateImpulse) { stateImpulse = false; stateTimer = Random.Range(2f, 5f); }
                Halt();
                if ((stateTimer -= dt) <= 0) SetState(State.Patrol);
                break;
            case State.Warn:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // The scolding takes 1.8 s and its "chut" sound plays on every client.
                    stateTimer = 1.8f;
                    if (MP) photonView.RPC(nameof(BiblioChutRPC), RpcTarget.All, false);
                    else BiblioChutRPC(false);
                }
                Halt();
                if ((stateTimer -= dt) <= 0)
                {
                    // warnUntil is set so that Warn plus Alert together last CfgWarningWindow.
                    // With a window of 6 s, Alert lasts 4.2 s; a window under 1.8 s ends Alert on
                    // the next tick.
                    warnUntil = Time.time + Mathf.Max(0f, Plugin.CfgWarningWindow.Value - 1.8f);
                    SetState(State.Alert);
                }
                break;
            case State.Alert:
                if (stateImpulse) { stateImpulse = false; }
                Halt();
                if (Time.time > warnUntil) SetState(State.Patrol);
                break;
            case State.Charge:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // A normal charge lasts at most 20 s. The angry "chut" plays unless this is an
                    // angry chase that has already gagged.
                    stateTimer = 20f;
                    if (!angry || !gaggedOnce)
                    {
                        if (MP) photonView.RPC(nameof(BiblioChutRPC), RpcTarget.All, true);
                        else BiblioChutRPC(true);
                    }
                }
                if (angry)
                {
                    // chases whoever grabbed him
                    if (!ValidPlayer(target)) { EndAnger("target gone"); break; }
                    lastTargetLoud = Time.time;
                    // AngerTick sets angryLose to zero on every tick the target is seen, so zero
                    // means seen right now. Otherwise the chase heads for the last seen position.
                    bool see = angryLose <= 0;
                    // Before the first gag in an angry chase it runs at charge speed, and after
                    // that at CfgAngrySpeed.
                    float spd = gaggedOnce ? Plugin.CfgAngrySpeed.Value : Plugin.CfgChargeSpeed.Value;
                    soundPos = (see ? target.transform.position : angryLastSeen) + Vector3.up;
                    hasSoundPos = true;
                    GoTo(see ? target.transform.position : angryLastSeen, spd, dt, 0.2f);
                    if (!gaggedOnce) erb.OverrideFollowPosition(0.3f, spd + 2f);
                    // Each chase ends when Unreachable reports that the target has stayed close
                    // but out of striking reach for too long.
                    if (Unreachable(dt)) { EndAnger("can't reach"); break; }
                    if (see && CanGag())
                    {
                        SetState(State.Gag);
                        break;
                    }
                }
                else
                {
                    // A normal charge ends when the target becomes invalid, goes quiet for longer
                    // than CfgForgetTime, or the 20 s cap runs out.
                    if (!ValidPlayer(target) || Time.time - lastTargetLoud > Plugin.CfgForgetTime.Value || (stateTimer -= dt) <= 0)
                    {
                        Plugin.Log.LogInfo($"[Bibliothecaire] Lost interest in {(target ? target.playerName : "?")}");
                        target = null;
                        SetState(State.Patrol);
                        break;
                    }
                    soundPos = target.transform.position + Vector3.up;
                    hasSoundPos = true;
                    GoTo(target.transform.position, Plugin.CfgChargeSpeed.Value, dt, 0.2f);
                    erb.OverrideFollowPosition(0.3f, Plugin.CfgChargeSpeed.Value + 2f);
                    if (Unreachable(dt))
                    {
                        Plugin.Log.LogInfo($"[Bibliothecaire] Can't reach {target.playerName}: lost interest.");
                        target = null;
                        SetState(State.Patrol);
                        break;
                    }
                    if (CanGag())
                    {
                        SetState(State.Gag);
                        break;
                    }
                }
                break;
            case State.Gag:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // The gag takes 1.1 s. The hit fires once when 0.65 s are left, that is 0.45 s
                    // in, during the downswing that Animate draws between 0.42 and 0.5 s.
                    stateTimer = 1.1f;
                    hitDone = false;
                }
                Halt();
                stateTimer -= dt;
                if (!hitDone && stateTimer <= 0.25f + 0.4f)
                {
                    hitDone = true;
                    GagHit();
                }
                if (stateTimer <= 0) SetState(State.Recover);
                break;
            case State.Recover:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // Recovery is shorter when angry, and an angry recovery returns to Charge
                    // instead of Patrol.
                    stateTimer = angry ? 0.7f : 1.5f;
                }
                Halt();
                if ((stateTimer -= dt) <= 0) SetState(angry ? State.Charge : State.Patrol);
                break;
            case State.Tidy:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // The errand is dropped when the item disappears, is grabbed, is deactivated,
                    // or 12 s pass.
                    stateTimer = 12f; // gives up if it can't even reach it
                }
                if (!tidyItem || tidyItem.playerGrabbing.Count > 0 || !tidyItem.gameObject.activeInHierarchy || (stateTimer -= dt) <= 0)
                {
                    tidyItem = null;
                    SetState(State.Patrol);
                    break;
                }
                soundPos = tidyItem.midPoint;
                hasSoundPos = true;
                // Heads to the item at no less than 2.6 m/s even when the patrol speed is lower.
                GoTo(tidyItem.midPoint, Mathf.Max(2.6f, Plugin.CfgPatrolSpeed.Value), dt);
                // Arrival counts when the item's centre is within 1.4 m flat, or the nearest point
                // of its bounds is within 0.9 m, so long objects whose centre stays far away still
                // count.
                if (Flat(tidyItem.midPoint - erb.transform.position).magnitude < 1.4f || Flat(BoundsOf(tidyItem).ClosestPoint(erb.transform.position) - erb.transform.position).magnitude < 0.9f)
                {
                    if (TooBig(tidyItem, out var dims))
                    {
                        Plugin.Log.LogInfo($"[Bibliothecaire] {tidyItem.name} is too big for the cart ({dims.x:0.00} x {dims.y:0.00} x {dims.z:0.00} m): leaves it.");
                        // A refused item's falls are ignored for 20 s, so the enemy does not come
                        // straight back to it.
                        refused[tidyItem] = Time.time + 20;
                        SetState(State.Refuse);
                        break;
                    }
                    SetState(State.PickUp);
                }
                break;
            case State.PickUp:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    // The pick-up takes 1.3 s. The item goes onto the cart when 0.6 s remain, that
                    // is 0.7 s in, as the animation switches from reaching to lifting.
                    stateTimer = 1.3f;
                    pickDone = false;
                }
                Halt();
                stateTimer -= dt;
                if (!pickDone && stateTimer <= 0.6f)
                {
                    pickDone = true;
                    PutOnCart(tidyItem);
                    tidyItem = null;
                }
                if (stateTimer <= 0) SetState(State.Patrol);
                break;
            case State.Refuse:
                if (stateImpulse)
                {
                    stateImpulse = false;
                    pickDone = false;
                }
                Halt();
                // Refuse is timed on stateTime: the tsk plays at 0.85 s and the state ends at 2.3
                // s.
                if (!pickDone && stateTime >= 0.85f) // at the peak of the gesture
                {
                    pickDone = true;
                    if (MP) photonView.RPC(nameof(BiblioTskRPC), RpcTarget.All);
                    else BiblioTskRPC();
                }
                if (stateTime >= 2.3f)
                {
                    tidyItem = null;
                    SetState(State.Patrol);
                }
                break;
            case State.Dazed:
                if (stateImpulse) { stateImpulse = false; }
                // Waits until the stun ends, then forgets all warnings. It keeps the target only
                // for an ongoing angry chase.
                if (!enemy.IsStunned())
                {
                    lastWarn.Clear();
                    if (!angry) target = null;
                    SetState(angry ? State.Charge : State.Patrol);
                }
                break;
        }
    }

    void GoTo(Vector3 p, float speed, float dt, float repath = 0.4f)
    {
        pathTimer -= dt;
        // The destination is re-sent only every repath seconds, 0.4 by default and 0.2 when
        // chasing, while the speed override is applied on every call.
        if (pathTimer <= 0) { pathTimer = repath; enemy.NavMeshAgent.SetDestination(p); }
        // Acceleration is 30 for speeds above 4 m/s and 10 otherwise.
        enemy.NavMeshAgent.OverrideAgent(speed, speed > 4f ? 30f : 10f, 0.4f);
    }

    void Halt() => enemy.NavMeshAgent.Stop(0.2f);

    void Face(float dt)
    {
        Vector3 dir = Vector3.zero;
        // Faces the target in Warn, Alert and Gag and the item in PickUp and Refuse. It keeps its
        // heading in Dazed and Spawn, and otherwise follows the agent's velocity.
        if (state is State.Warn or State.Alert or State.Gag)
        {
            if (ValidPlayer(target)) dir = target.transform.position - erb.transform.position;
        }
        else if (state is State.PickUp or State.Refuse)
        {
            if (tidyItem) dir = tidyItem.midPoint - erb.transform.position;
        }
        else if (state == State.Dazed || state == State.Spawn) return;
        if (dir == Vector3.zero)
        {
            Vector3 v = enemy.NavMeshAgent.AgentVelocity;
            // Velocity is used only above 0.2 m/s, whose square is 0.04, so a nearly stopped agent
            // does not jitter the heading.
            if (v.sqrMagnitude > 0.04f) dir = v;
        }
        dir.y = 0;
        if (dir.sqrMagnitude < 0.0001f) return;
        float angularSpeed = state == State.Charge ? 10f : 5f;
        // Frame-rate independent turning. At rate 5 and 60 fps each frame covers about 8% of the
        // remaining angle, and Charge turns twice as fast.
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 1f - Mathf.Exp(-angularSpeed * dt));
    }

    // releases whoever grabs it and turns hostile
    void GrabTick(float dt)
    {
        var grabbers = erb.physGrabObject.playerGrabbing;
        // Any frame without a grab, or while disabled, stunned or spawning, resets the timer, so
        // only 0.25 s of continuous grabbing triggers anger.
        if (!Plugin.CfgGrabAnger.Value || grabbers.Count == 0 || state == State.Spawn || state == State.Dazed || enemy.IsStunned())
        {
            grabTime = 0;
            return;
        }
        // waits a moment for the grab to settle
        if ((grabTime += dt) < 0.25f) return;
        // The timer resets after triggering, so a grab that persists triggers again every 0.25 s.
        grabTime = 0;

        PlayerAvatar hostile = null;
        int id = erb.physGrabObject.photonView.ViewID;
        // A copy is iterated because releasing a grab may change the live list.
        foreach (var g in new List<PhysGrabber>(grabbers))
        {
            if (!g) continue;
            // The first valid grabber becomes the hunted player, but every grabber is released.
            if (!hostile && ValidPlayer(g.playerAvatar)) hostile = g.playerAvatar;
            if (SemiFunc.IsMultiplayer()) g.ReleaseObject(id, 1.5f);
            else g.OverrideGrabRelease(id, 1.5f);
        }
        if (!hostile) return;

        Plugin.Log.LogInfo($"[Bibliothecaire] Grabbed by {hostile.playerName}: hunting them.");
        // gaggedOnce is reset only when anger starts fresh, so a re-grab during a chase keeps the
        // post-gag behaviour.
        if (!angry) gaggedOnce = false;
        angry = true;
        angryLose = 0;
        angryEnd = Time.time + Plugin.CfgAngryMaxTime.Value;
        angryLastSeen = hostile.transform.position;
        target = hostile;
        lastTargetLoud = Time.time;
        // While already charging, only the new target is sent. Gag and Recover are left to finish,
        // and Recover then returns to Charge because angry is set.
        if (state == State.Charge) SyncState();
        else if (state != State.Gag && state != State.Recover) SetState(State.Charge);
    }

    // line of sight, also hitting back faces
    static bool ClearLine(Vector3 a, Vector3 b, int mask)
    {
        // Back-face hits are switched on for this one linecast and the previous global setting is
        // restored in finally, even if the cast throws.
        bool was = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try { return !Physics.Linecast(a, b, mask, QueryTriggerInteraction.Ignore); }
        finally { Physics.queriesHitBackfaces = was; }
    }

    void AngerTick(float dt)
    {
        if (!angry) return;
        // Anger ends when the target becomes invalid or CfgAngryMaxTime has passed since it
        // started.
        if (!ValidPlayer(target) || Time.time > angryEnd)
        {
            EndAnger(Time.time > angryEnd ? "time limit" : "target gone");
            return;
        }
        // Sight is checked from 0.8 m above the body's position.
        Vector3 eye = erb.transform.position + Vector3.up * 0.8f;
        if (Reach.Sees(eye, target, OnCart)) { angryLose = 0; angryLastSeen = target.transform.position; }
        else angryLose += dt;
        // The target escapes by staying unseen longer than CfgLoseSight or by getting farther away
        // than CfgLoseDistance.
        if (angryLose > Plugin.CfgLoseSight.Value || Vector3.Distance(eye, target.transform.position) > Plugin.CfgLoseDistance.Value)
            EndAnger("shaken off");
    }

    // one place for where the blow “starts” from, so the reach checks measure it the same
    Vector3 StrikeOrigin => erb.transform.position + Vector3.up * 0.7f;

    bool OnCart(PhysGrabObject po)
    {
        // Scans all eight slots, including any beyond the configured capacity.
        for (int i = 0; i < cart.Length; i++) if (cart[i] == po) return true;
        return false;
    }

    bool CanGag()
    {
        // A gag starts only within 1.5 m flat, under 2 m of height difference, and when a strike
        // of reach 2.1 m from StrikeOrigin is possible.
        return Flat(target.transform.position - erb.transform.position).magnitude < 1.5f &&
               Mathf.Abs(target.transform.position.y - erb.transform.position.y) < 2f &&
               Reach.CanStrike(StrikeOrigin, target, 2.1f, OnCart);
    }

    float unreachT;

    /// <summary>
    /// Time builds up only while the target is within Reach.UnreachableNear but cannot be struck,
    /// and any other frame resets it. It returns true once on passing Reach.UnreachableTime and
    /// resets, so it expects one call per tick.
    /// </summary>
    bool Unreachable(float dt)
    {
        if (Flat(target.transform.position - erb.transform.position).magnitude < Reach.UnreachableNear &&
            !Reach.CanStrike(StrikeOrigin, target, 2.1f, OnCart))
            unreachT += dt;
        else unreachT = 0;
        if (unreachT <= Reach.UnreachableTime) return false;
        unreachT = 0;
        return true;
    }

    void EndAnger(string why)
    {
        // Only Charge and Recover drop straight to Patrol. A gag in progress finishes and its
        // Recover then goes to Patrol because angry is now false.
        if (!angry) return;
        angry = false;
        gaggedOnce = false;
        Plugin.Log.LogInfo($"[Bibliothecaire] Gives up the chase ({why}).");
        target = null;
        if (state is State.Charge or State.Recover)
            SetState(State.Patrol);
    }

    void GagHit()
    {
        var p = target;
        // Checked again at the moment of impact with looser limits (2.2 m flat, 2.8 m reach) than
        // CanGag, so a target that steps back slightly during the windup is still hit.
        if (!ValidPlayer(p)) return;
        Vector3 d = p.transform.position - erb.transform.position;
        if (Flat(d).magnitude > 2.2f) return;
        if (!Reach.CanStrike(StrikeOrigin, p, 2.8f, OnCart))
        {
            Plugin.Log.LogInfo($"[Bibliothecaire] Blocked: {p.playerName} is out of reach.");
            return;
        }
        // After an angry chase has gagged once, further hits only damage with CfgAngryHitDamage
        // and shove with a lower lift. No gag RPC is sent.
        if (angry && gaggedOnce)
        {
            if (Plugin.CfgAngryHitDamage.Value > 0)
                p.playerHealth.HurtOther(Plugin.CfgAngryHitDamage.Value, p.transform.position + Vector3.up, false, SemiFunc.EnemyGetIndex(enemy));
            p.ForceImpulse(Flat(d).normalized * 4f + Vector3.up * 1.5f);
            Sounds.Play(Sounds.Swing, erb.transform.position, 0.9f, 1.15f);
            return;
        }
        // A damage setting of zero or less skips the hurt call, but the shove and the gag still
        // happen.
        if (Plugin.CfgGagDamage.Value > 0)
            p.playerHealth.HurtOther(Plugin.CfgGagDamage.Value, p.transform.position + Vector3.up, false, SemiFunc.EnemyGetIndex(enemy));
        p.ForceImpulse(Flat(d).normalized * 4f + Vector3.up * 2f);
        if (MP)
        {
            photonView.RPC(nameof(BiblioGagRPC), RpcTarget.All, p.photonView.ViewID, Plugin.CfgMuteDuration.Value);
        }
        else BiblioGagRPC(p.photonView.ViewID, Plugin.CfgMuteDuration.Value);
        // The player's warning record is removed after the gag, so their next shout starts a fresh
        // warning instead of an instant charge.
        lastWarn.Remove(p.photonView.ViewID);
        Plugin.Log.LogInfo($"[Bibliothecaire] Gagged {p.playerName}");
        // An angry chase continues after its first gag, while a normal charge drops its target
        // here.
        if (angry) gaggedOnce = true;
        else target = null;
    }

    [PunRPC]
    void BiblioGagRPC(int playerViewID, float duration, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return; // when the host simulates it alone it comes via the local shortcut and passes;
                                                   // when mirrored from another client, it must have been sent by the host
        var view = PhotonView.Find(playerViewID);
        // The slam sound plays even if the player's view can't be resolved; the tape sound and
        // Gag.Apply need the avatar.
        var p = view ? view.GetComponent<PlayerAvatar>() : null;
        Vector3 pos = erb ? erb.transform.position : transform.position;
        Sounds.Play(Sounds.Slam, pos, 0.8f, 1.2f);
        if (!p) return;
        Sounds.Play(Sounds.Tape, p.transform.position + Vector3.up, 1f, 1f);
        Gag.Apply(p, duration);
    }

    [PunRPC]
    void BiblioChutRPC(bool angry, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // The parameter angry hides the field of the same name. It only chooses the sound and
        // whether the camera shakes.
        Vector3 pos = J.TryGetValue("head", out var h) ? h.position : erb.transform.position;
        Sounds.Play(angry ? Sounds.ChutAngry : Sounds.Chut, pos);

        if (angry && GameDirector.instance && GameDirector.instance.CameraShake)
            GameDirector.instance.CameraShake.ShakeDistance(2f, 3f, 15f, pos, 0.3f);
    }

    #endregion

    #region The object falls

    internal static void Noise(PhysGrabObjectImpactDetector det, float radius, Vector3 position)
    {
        // Called from an object impact detector. It runs only on the master and only for the first
        // ready, active instance.
        if (!Master || det == null) return;
        var a = Existing();
        if (a == null || !a.ready || !a.isActiveAndEnabled) return;
        var p = det.physGrabObject;
        // Carts, items inside carts and held objects are ignored. Among the rest, only valuables
        // or items that are not enemy bodies count.
        if (!p || det.inCart || det.isCart || p.playerGrabbing.Count > 0) return;
        if (p.GetComponent<EnemyRigidbody>() || (!p.GetComponent<ValuableObject>() && !p.GetComponent<ItemAttributes>())) return;
        a.OnNoise(p);
    }

    void OnNoise(PhysGrabObject p)
    {
        // Falls of the current errand item or of items on the cart are ignored.
        if (p == tidyItem || System.Array.IndexOf(cart, p) >= 0) return;
        // Busy or helpless states ignore falls entirely. Warn, Alert and Charge are interrupted by
        // them.
        if (state is State.Spawn or State.Gag or State.Recover or State.Dazed or State.PickUp or State.Tidy or State.Refuse) return;
        if (refused.TryGetValue(p, out float until) && Time.time < until) return;
        float d = Vector3.Distance(p.midPoint, erb.transform.position);
        // while charging, a fallen object distracts him within its own range
        float range = state == State.Charge ? Plugin.CfgChargeDistractRange.Value : Plugin.CfgDistractRange.Value;
        // Charge uses its own distraction range, CfgChargeDistractRange; every other state uses
        // CfgDistractRange.
        if (d > range) return;
        tidyItem = p;
        // busyUntil makes OnLoud ignore voices for CfgDistractTime once the errand has started.
        busyUntil = Time.time + Plugin.CfgDistractTime.Value;
        soundPos = p.midPoint;
        hasSoundPos = true;
        Plugin.Log.LogInfo($"[Bibliothecaire] Noise: going to tidy {p.name} ({d:0.0} m)");
        SetState(State.Tidy);
    }

    void PutOnCart(PhysGrabObject p)
    {
        if (!p || p.playerGrabbing.Count > 0) return;
        // Capacity is clamped to between 1 and 8 slots whatever the configuration says.
        int capacity = Mathf.Clamp(Plugin.CfgCartSlots.Value, 1, MaxCart);
        int free = -1;
        // Picks the first empty slot within capacity.
        for (int i = 0; i < capacity; i++) if (!cart[i]) { free = i; break; }
        // When the cart is full, the oldest item (slot 0) is dropped at 0.6 m/s to his left. The
        // rest shift down over the first free slot so the new item goes last.
        if (free < 0)
        {
            // With all slots full, slot 0 is dropped and becomes the gap that the shift below
            // closes.
            DropFromCart(0, Flat(-erb.transform.right) * 0.6f);
            free = 0;
        }
        // Entries above the gap shift down one place and the new item takes the last slot, so the
        // oldest stays first. For example, capacity 3 with [A, empty, C] becomes [A, C, B], and a
        // full [A, B, C] becomes [B, C, D] after A is dropped.
        for (int i = free; i < capacity - 1; i++)
        {
            cart[i] = cart[i + 1];
            cartSize[i] = cartSize[i + 1];
            cartLift[i] = cartLift[i + 1];
            cartTall[i] = cartTall[i + 1];
            cartFar[i] = cartFar[i + 1];
        }
        cart[capacity - 1] = null;
        free = capacity - 1;
        var b = BoundsOf(p);
        float f = Plugin.CfgCartShrink.Value;
        cart[free] = p;
        // Measurements are taken at full size and multiplied by the shrink factor. An item 0.4 m
        // by 0.3 m across with a factor of 0.5 takes 0.2 m of row, clamped to between 0.1 and 1.2
        // m.
        cartSize[free] = Mathf.Clamp(2f * Mathf.Max(b.extents.x, b.extents.z) * f, 0.1f, 1.2f);
        // The height of the midpoint above the bounds bottom, used so the item's base rests on its
        // layer, with a minimum of 0.02 m.
        cartLift[free] = Mathf.Max(0.02f, (p.midPoint.y - b.min.y) * f);
        cartTall[free] = Mathf.Max(0.04f, b.size.y * f);
        Shrink(p, true);
        if (MP) photonView.RPC(nameof(BiblioPickRPC), RpcTarget.All);
        else BiblioPickRPC();
    }

    void DropFromCart(int i, Vector3 push)
    {
        var p = cart[i];
        // The slot is cleared first so FixedUpdate stops pulling the item even if it has no
        // rigidbody.
        cart[i] = null;
        if (!p || !p.rb) return;
        Shrink(p, false);
        Protect(p);
        // The push replaces the current velocity and always adds 0.5 m/s upward.
        p.rb.linearVelocity = push + Vector3.up * 0.5f;
    }

    // stacked in rows along the cart from slot A to slot C, a new layer on top when a row is full
    void CartLayout(float dt)
    {
        // The row runs from slot 0 to slot 2, and a row shorter than 0.1 m disables the layout.
        if (!slots[0] || !slots[2]) return;
        Vector3 a = slots[0].position;
        Vector3 u = slots[2].position - a;
        float len = u.magnitude;
        if (len < 0.1f) return;
        u /= len;
        float along = 0;
        float bottom = 0, top = 0;
        for (int i = 0; i < cart.Length; i++)
        {
            var p = cart[i];
            if (!p || !p.rb) continue;
            // Widths are capped at the row length plus 0.2, and items are placed in slot order.
            float w = Mathf.Min(cartSize[i], len + 0.2f); // row full: start a new layer on top
            // Overflow of more than 0.1 m starts a new layer at the top of the tallest item so
            // far. For a row of 0.8 m and widths of 0.3, the third item (0.66 + 0.3 = 0.96 > 0.9)
            // starts a second layer.
            if (along > 0 && along + w > len + 0.1f)
            {
                bottom = top;
                along = 0;
            }
            // An item wider than the row is centred. Otherwise it is placed at its half-width past
            // the used length, with a 0.03 m gap after each item.
            float s = w > len ? len * 0.5f : along + w * 0.5f; // wider than its row: centred
            Vector3 target = a + u * s + Vector3.up * (bottom + cartLift[i] + 0.02f);
            along += w + 0.03f;
            top = Mathf.Max(top, bottom + cartTall[i] + 0.02f);

            // Zero gravity and the protections are renewed every step with short durations, so
            // they lapse soon after an item leaves the cart.
            p.OverrideZeroGravity(0.25f);
            p.OverrideIndestructible(0.5f); // doesn't get destroyed by whatever happens with the cart or its load
            p.OverrideBreakEffects(0.5f);
            Vector3 v = target - p.midPoint;
            // Each step moves the item halfway towards its target, capped at 25 m/s, plus 30% of
            // the body's velocity so the load keeps up while it drives.
            p.rb.linearVelocity = Vector3.ClampMagnitude(v / dt * 0.5f, 25f) + erb.rb.linearVelocity * 0.3f;
            // The angular velocity decays by 40% each step, which settles any spin.
            p.rb.angularVelocity *= 0.6f;
        }
    }

    static Bounds BoundsOf(PhysGrabObject p)
    {
        bool any = false;
        // Without any enabled, non-trigger collider the result is a 0.3 m cube at the midpoint.
        Bounds b = new Bounds(p.midPoint, Vector3.one * 0.3f);
        foreach (var c in p.GetComponentsInChildren<Collider>())
        {
            if (!c || !c.enabled || c.isTrigger) continue;
            // The first collider replaces the default box instead of being merged into it.
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        return b;
    }

    // the whole object measured in its own frame, from each collider's local box
    static bool TooBig(PhysGrabObject p, out Vector3 sorted)
    {
        // Measures in the object's own frame so its rotation does not inflate the size. Each
        // collider's local box corners go into object space, and lossyScale then turns the result
        // into metres.
        var tr = p.transform;
        bool any = false;
        Bounds box = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var c in p.GetComponentsInChildren<Collider>())
        {
            if (!c || !c.enabled || c.isTrigger) continue;
            Bounds local;
            switch (c)
            {
                case BoxCollider bc:
                    local = new Bounds(bc.center, bc.size);
                    break;
                case SphereCollider sc:
                    local = new Bounds(sc.center, Vector3.one * sc.radius * 2f);
                    break;
                case CapsuleCollider cc:
                    Vector3 cs = Vector3.one * cc.radius * 2f;
                    // The capsule's axis gets the full height, never less than its diameter.
                    cs[Mathf.Clamp(cc.direction, 0, 2)] = Mathf.Max(cc.height, cc.radius * 2f);
                    local = new Bounds(cc.center, cs);
                    break;
                // A mesh collider without a mesh falls to the default case.
                case MeshCollider mc when mc.sharedMesh:
                    local = mc.sharedMesh.bounds;
                    break;
                default: // world bounds back to local space
                    {
                        // Other colliders have their world bounds converted back to local space,
                        // with absolute values because of rotation.
                        var lb = c.transform.InverseTransformVector(c.bounds.size);
                        local = new Bounds(c.transform.InverseTransformPoint(c.bounds.center), new Vector3(Mathf.Abs(lb.x), Mathf.Abs(lb.y), Mathf.Abs(lb.z)));
                        break;
                    }
            }
            // The three low bits of i choose the sign on each axis, which gives the eight corners
            // of the box.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 pt = tr.InverseTransformPoint(c.transform.TransformPoint(corner));
                if (!any) { box = new Bounds(pt, Vector3.zero); any = true; }
                else box.Encapsulate(pt);
            }
        }
        var scale = tr.lossyScale;
        var size = new[] { Mathf.Abs(box.size.x * scale.x), Mathf.Abs(box.size.y * scale.y), Mathf.Abs(box.size.z * scale.z) };
        System.Array.Sort(size);
        // The dimensions are sorted so that x is the longest and z the shortest.
        sorted = new Vector3(size[2], size[1], size[0]); // x = the longest
        // With no colliders nothing counts as too big.
        if (!any) return false;
        sorted *= Plugin.CfgCartShrink.Value; // what fits (or not) is measured at the real size it would take
        // The shrunk dimensions are tested: the longest against CfgTooBig, the middle against 0.75
        // m and the shortest against 1 m. An item of 1.2 × 0.5 × 0.3 m with a factor of 0.5 is
        // tested as 0.6, 0.25 and 0.15.
        return sorted.x > Plugin.CfgTooBig.Value || sorted.y > 0.75f || sorted.z > 1f;
    }

    [PunRPC]
    void BiblioTskRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Sounds.Play(Sounds.Tsk, erb.transform.position + Vector3.up * 1.5f, 0.8f);
    }

    // keeps an item that leaves the cart indestructible for a while, renewing the override until the time runs out
    static void Protect(PhysGrabObject p)
    {
        float t = Plugin.CfgCartProtect.Value;
        // Runs only on the master, and a duration of zero or less disables protection.
        if (!p || t <= 0 || !Master) return;
        p.OverrideIndestructible(t);
        // The coroutine runs on the plugin instance, so it does not depend on this enemy staying
        // active.
        if (Plugin.Instance) Plugin.Instance.StartCoroutine(ProtectRun(p, t));
    }

    static IEnumerator ProtectRun(PhysGrabObject p, float time)
    {
        float end = Time.time + time;
        while (p && Time.time < end)
        {
            // Renewing every 0.2 s with at least 0.3 s left leaves no gap between renewals.
            p.OverrideIndestructible(Mathf.Max(0.3f, end - Time.time));
            yield return new WaitForSeconds(0.2f);
        }
    }

    // the scale is changed on every client
    void Shrink(PhysGrabObject p, bool on)
    {
        if (!p || !p.photonView) return;
        float f = on ? Plugin.CfgCartShrink.Value : 1f;
        // Shrinking is skipped when the factor is about 1, while restoring always sends 1.
        if (on && f >= 0.999f) return;
        if (MP) photonView.RPC(nameof(BiblioShrinkRPC), RpcTarget.All, p.photonView.ViewID, f);
        else BiblioShrinkRPC(p.photonView.ViewID, f);
    }

    [PunRPC]
    void BiblioShrinkRPC(int viewId, float factor, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        var view = PhotonView.Find(viewId);
        if (!view) return;
        var p = view.GetComponent<PhysGrabObject>();
        // Applies to the grab object's game object when there is one, otherwise to the view's
        // object, and passes this instance along.
        CartShrink.Set(p ? p.gameObject : view.gameObject, factor, this);
    }

    [PunRPC]
    void BiblioPickRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Sounds.Play(Sounds.PickUp, erb.transform.position, 0.6f);
        // squeak of the wheels
        Sounds.Play(Sounds.Squeak, erb.transform.position, 0.5f, 1.2f);
    }

    #endregion

    #region State machine over the network

    void SetState(State s)
    {
        // Entering the current state again is ignored here, which is why renewals and spawn
        // restarts set the state up directly.
        if (s == state) return;
        ApplyState(s);
        SyncState();
    }

    void SyncState()
    {
        if (MP)
        {
            // Sent to the others because the master has already applied the state. Without a
            // target the view id is -1.
            photonView.RPC(nameof(BiblioStateRPC), RpcTarget.Others,
                (int)state, target ? target.photonView.ViewID : -1, soundPos, hasSoundPos);
        }
    }

    [PunRPC]
    void BiblioStateRPC(int s, int targetID, Vector3 sound, bool hasSound, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // Clients replace the target on every message, so -1 or an unknown view id clears it.
        target = null;
        if (targetID >= 0)
        {
            var v = PhotonView.Find(targetID);
            if (v) target = v.GetComponent<PlayerAvatar>();
        }
        soundPos = sound;
        hasSoundPos = hasSound;
        // Re-applying restarts the client's stateTime, which drives the animation timelines.
        if (s != (int)state || (State)s == State.Warn) ApplyState((State)s); // a renewed warning restarts it
    }

    void ApplyState(State s)
    {
        var was = state;
        state = s;
        stateImpulse = true;
        stateTimer = 0;
        stateTime = 0;
        // Patrol and Idle drop any sound position, so the head stops looking at it.
        if (s is State.Patrol or State.Idle) hasSoundPos = false;
        // An errand cut short (daze, grab, a voice) forgets its item, so its next fall is heard.
        if (s is not (State.Tidy or State.PickUp or State.Refuse)) tidyItem = null;
        Vector3 pos = erb ? erb.transform.position : transform.position;
        // only the host logs transitions
        if (Master)
            Plugin.Log.LogInfo($"[Bibliothecaire] {was} -> {s}" + (target ? " (" + target.playerName + ")" : ""));
        switch (s)
        {
            case State.Alert:
                Sounds.Play(Sounds.Notice, pos, 0.4f, 1.3f);
                break;
            case State.Dazed:
                Sounds.Play(Sounds.Stun, pos);
                break;
            // Only leaving a daze into Patrol plays the stun outro; an angry return to Charge does
            // not.
            case State.Patrol when was == State.Dazed:
                Sounds.Play(Sounds.StunOutro, pos, 0.8f);
                break;
            case State.Gag:
                Sounds.Play(Sounds.Swing, pos, 0.9f);
                break;
        }
    }

    #endregion

    #region Spawning and health

    void OnSpawn()
    {
        angry = false;
        if (erb) lastVisPos = erb.transform.position;
        if (!Master) return;
        // DebugBring sets this window so that the spawn it triggers keeps the requested position;
        // the window is used up here.
        bool placed = Time.time < SkipTeleportUntil;
        if (placed) SkipTeleportUntil = 0f;
        // somewhere quiet, else the game's own spawn
        if (!placed && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out var quiet))
        {
            enemy.EnemyTeleported(quiet);
            placed = true;
        }
        // If no quiet point is found, the game's own spawn is tried, and if that fails the method
        // returns without resetting state.
        if (!placed) placed = SemiFunc.EnemySpawn(enemy);
        if (!placed) return;
        Plugin.Log.LogInfo($"[Bibliothecaire] Spawned at {erb.transform.position}");
        target = null;
        lastWarn.Clear();
        // SetState would ignore Spawn while already in Spawn, so its timers are restarted
        // directly.
        if (state == State.Spawn)
        {
            // already spawning: restart it
            stateImpulse = true;
            stateTimer = 0;
            stateTime = 0;
        }
        else SetState(State.Spawn);
    }

    // brings him to a position, spawning him first if he isn't yet
    internal void DebugBring(Vector3 pos)
    {
        var parent = enemy.EnemyParent;
        if (parent && !parent.Spawned)
        {
            // The spawn's own placement is suppressed for 5 s, and the teleport below then sets
            // the position.
            SkipTeleportUntil = Time.time + 5f; // OnSpawn must not move him elsewhere
            parent.Spawn();
        }
        enemy.EnemyTeleported(pos);
        target = null;
        lastWarn.Clear();
        SetState(State.Spawn);
    }

    /// <summary>
    /// Static, so every instance shares one suppression window.
    /// </summary>
    internal static float SkipTeleportUntil;

    void OnHurt()
    {
        Vector3 pos = erb.transform.position;
        Sounds.Play(Sounds.Hurt, pos, 0.8f);
        // The hurt sound plays everywhere, but only the master may daze, and only outside the 12 s
        // cooldown, when not already stunned and when a stun state exists.
        if (!Master || dazeCooldown > 0 || enemy.IsStunned() || !enemy.HasStateStunned) return;
        PlayerAvatar p = health.onObjectHurtPlayer;
        // The damage source is used if it is within 6 m; otherwise the nearest player within 4 m
        // is assumed.
        if (!ValidPlayer(p) || Vector3.Distance(p.transform.position, pos) > 6f)
            p = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(4f, pos);
        if (!ValidPlayer(p)) return;
        Vector3 toPlayer = Flat(p.transform.position - pos);
        // A dot product of 0.3 or more means the player is within about 72.5° of the body's
        // forward direction.
        bool frontal = Vector3.Dot(Flat(erb.transform.forward).normalized, toPlayer.normalized) >= 0.3f;
        if (!frontal || Plugin.CfgDazeDuration.Value <= 0) return;
        dazeCooldown = 12f;
        enemy.StateStunned.Set(Plugin.CfgDazeDuration.Value);
    }

    void OnDeath()
    {
        Vector3 pos = erb.transform.position;
        Sounds.Play(Sounds.Death, pos);
        Sounds.Play(Sounds.DeathSpark, pos, 0.9f);
        if (particles)
        {
            particles.position = pos + Vector3.up * 0.7f;
            foreach (var ps in particles.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        }
        if (Master)
        {
            // The master throws cart items out at random speeds up to 2 m/s plus 0.5 m/s upward,
            // then despawns the enemy.
            for (int i = 0; i < cart.Length; i++)
                if (cart[i])
                    DropFromCart(i, Random.insideUnitSphere * 2f);
            enemy.EnemyParent.Despawn();
        }
    }

    #endregion

    #region Visuals

    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    /// <summary>
    /// A destroyed Unity object also fails the null check here.
    /// </summary>
    static bool ValidPlayer(PlayerAvatar p) => p != null && !p.isDisabled && !p.deadSet;

    /// <summary>
    /// Frame-rate independent exponential smoothing. At rate 8 and 60 fps, each frame covers about
    /// 12.5% of the gap.
    /// </summary>
    static float Damp(float c, float tg, float s, float dt) => Mathf.Lerp(c, tg, 1f - Mathf.Exp(-s * dt));

    /// <summary>
    /// A smoothstep from a to b: x = 0.125 with a = 0 and b = 0.25 gives 0.5, and it is clamped to
    /// 0 or 1 outside the range.
    /// </summary>
    static float Smooth(float a, float b, float x)
    {
        float u = Mathf.Clamp01((x - a) / (b - a));
        return u * u * (3f - 2f * u);
    }

    /// <summary>
    /// Overwrites a joint's euler angles with the given values.
    /// </summary>
    void P(string j, float x, float y = 0, float z = 0) => pose[j] = new Vector3(x, y, z);

    /// <summary>
    /// Moves the pose towards the given angles by weight w, starting from zero if the joint has
    /// none yet. Successive calls layer on top of each other.
    /// </summary>
    void Blend(string j, float x, float y, float z, float w)
    {
        var k = pose.TryGetValue(j, out var v) ? v : Vector3.zero;
        pose[j] = Vector3.Lerp(k, new Vector3(x, y, z), w);
    }

    /// <summary>
    /// Writes the pose only when both the pose entry and the joint exist.
    /// </summary>
    void Apply(string j)
    {
        if (pose.TryGetValue(j, out var o) && J.TryGetValue(j, out var tr))
            tr.localRotation = Quaternion.Euler(o);
    }

    // arms: two-bone IK (upperarm > forearm) in the torso's space
    Vector2 ArmIK(string side, Vector3 targetWorld)
    {
        // The target is taken into torso space and only its y and z are used, so the arm swings in
        // the torso's sagittal plane.
        var torso = J["torso"];
        var up = J["upperarm_" + side];
        Vector3 dl = torso.InverseTransformDirection(targetWorld - up.position);
        const float l1 = ModelLayout.ArmUpper, l2 = ModelLayout.ArmLower;
        // Distance is clamped into the reachable range so both acos arguments stay valid.
        float dist = Mathf.Clamp(new Vector2(dl.y, dl.z).magnitude, 0.05f, l1 + l2 - 0.001f);
        // phi is the target's angle from straight down, increasing towards torso forward.
        float phi = Mathf.Atan2(dl.z, -dl.y);
        // By the law of cosines, a is the angle at the shoulder between the upper arm and the line
        // to the target.
        float a = Mathf.Acos(Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f));
        float b = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - dist * dist) / (2f * l1 * l2), -1f, 1f));
        // Returns the shoulder pitch, and an elbow bend that is zero when the arm is fully
        // straight.
        return new Vector2(-(phi - a) * Mathf.Rad2Deg, -(Mathf.PI - b) * Mathf.Rad2Deg);
    }

    /// <summary>
    /// Runs on every client. The gait is derived from the visuals' own displacement, so it matches
    /// synced movement without needing velocity data.
    /// </summary>
    void Animate(float dt)
    {
        if (dt <= 0) return;
        // Clients advance stateTime here because only the master runs MasterLogic.
        if (!Master) stateTime += dt;
        float tt = stateTime;
        Vector3 p = erb.transform.position;
        Vector3 delta = Flat(p - lastVisPos);
        lastVisPos = p;
        float dist = delta.magnitude;
        // Any displacement faster than 15 m/s is treated as a teleport and produces no stride,
        // wheel turn or squeak.
        if (dist / dt > 15f) dist = 0; // teleport

        // The speed is smoothed, and move reaches full gait strength at 1.4 m/s.
        bodySpeed = Damp(bodySpeed, dist / dt, 8f, dt);
        float move = Mathf.Clamp01(bodySpeed / 1.4f);
        bool charging = state == State.Charge;
        // stride follows the distance covered; wheels of 45 mm radius
        walkPhase += dist / (charging ? 1.6f : 1.1f) * Mathf.PI * 2f;
        // The stride phase advances 2π every 1.1 m, or every 1.6 m when charging.
        float s = Mathf.Sin(walkPhase), c = Mathf.Cos(walkPhase);
        // The wheel radius is 0.045 m, so one metre of travel turns the wheels about 1273°.
        wheelAngle += dist / 0.045f * Mathf.Rad2Deg;
        distAcc += dist;
        stepAcc += dist;

        // squeaky wheels and footsteps
        if (distAcc > (charging ? 0.9f : 0.7f) && state != State.Dazed)
        {
            // A squeak may play every 0.7 m (0.9 m when charging) with a 55% chance (90% when
            // charging). There are no squeaks while dazed.
            distAcc = 0;
            if (Random.value < (charging ? 0.9f : 0.55f))
                Sounds.Play(Sounds.Squeak, p + transform.forward * 0.6f, charging ? 0.6f : 0.35f, Random.Range(0.9f, 1.15f));
        }
        if (stepAcc > (charging ? 0.8f : 0.55f))
        {
            stepAcc = 0;
            Sounds.Play(Sounds.Footstep, p - Vector3.up * 0.45f, 0.25f, 1.15f);
        }

        // The pose is rebuilt each frame: the base gait is set first, state overlays are blended
        // on top, and the joints are applied.
        pose.Clear();
        float sw = (charging ? 26f : 18f) * move, kd = (charging ? 44f : 30f) * move;
        P("pelvis", 0, 3f * move * s);
        P("torso", charging ? 46f : 32f, -4f * move * s);
        P("thigh_l", -sw * s - 2f); P("thigh_r", sw * s - 2f);
        // Each shin bends only during its half of the cycle. The feet cancel 85% of thigh plus
        // shin, so they stay nearly level.
        P("shin_l", kd * Mathf.Pow(Mathf.Max(0f, c), 1.3f) + 3f * move);
        P("shin_r", kd * Mathf.Pow(Mathf.Max(0f, -c), 1.3f) + 3f * move);
        P("foot_l", -(pose["thigh_l"].x + pose["shin_l"].x) * 0.85f);
        P("foot_r", -(pose["thigh_r"].x + pose["shin_r"].x) * 0.85f);
        float drop = -0.015f * move * Mathf.Abs(c);

        // The head is tilted back against 70% of the torso's forward lean.
        float neckBack = -(charging ? 46f : 32f) * 0.7f;
        float neckUpV = 0, lookYaw = 0, lookPitchV = 0, trumpV = 0;
        Vector3 lookAt = Vector3.zero;
        bool hasLook = false;
        // A living target is looked at during Warn, Alert, Charge and Gag; otherwise any sound
        // position is looked at.
        if (ValidPlayer(target) && state is State.Warn or State.Alert or State.Charge or State.Gag)
        {
            lookAt = target.transform.position + Vector3.up;
            hasLook = true;
        }
        else if (hasSoundPos)
        {
            lookAt = soundPos;
            hasLook = true;
        }
        if (hasLook)
        {
            // Yaw is clamped to ±60° and pitch to between -30° and 35°, in the visuals' space.
            Vector3 dl2 = visuals.InverseTransformDirection(lookAt - J["head"].position);
            lookYaw = Mathf.Clamp(Mathf.Atan2(dl2.x, dl2.z) * Mathf.Rad2Deg, -60f, 60f);
            lookPitchV = Mathf.Clamp(-Mathf.Atan2(dl2.y, new Vector2(dl2.x, dl2.z).magnitude) * Mathf.Rad2Deg, -30f, 35f);
            // trumpets point where the head looks
            trumpV = Mathf.Clamp(lookYaw * 0.6f, -40f, 40f);
        }
        // Later checks win, and Spawn and Patrol or Idle override the look values computed above.
        if (state is State.Alert or State.Warn) neckUpV = 0.12f;
        if (state == State.Tidy) neckUpV = 0.06f;
        if (state == State.Spawn)
        {
            // looks around as it wakes up
            lookYaw = 35f * Mathf.Sin(tt * 3f);
            neckUpV = 0.12f * Smooth(0.2f, 0.8f, tt);
        }
        if (state == State.Patrol || state == State.Idle)
        {
            trumpV = 18f * Mathf.Sin(t * 0.9f);
            lookYaw = state == State.Idle ? 25f * Mathf.Sin(t * 0.6f) : 0;
        }
        headYaw = Damp(headYaw, lookYaw, 6f, dt);
        headPitch = Damp(headPitch, lookPitchV, 6f, dt);
        trumpetYaw = Damp(trumpetYaw, trumpV, 5f, dt);
        neckExt = Damp(neckExt, neckUpV, 6f, dt);
        P("head", neckBack + headPitch, headYaw);
        P("trumpet_l", 0f, -trumpetYaw);
        P("trumpet_r", 0f, -trumpetYaw);
        P("glasses", 0f);
        P("cart", 0f);

        switch (state)
        {
            case State.Warn:
                {
                    // The lean builds over 0.25 s and is released between 1.5 and 1.8 s, matching
                    // the 1.8 s Warn.
                    float w = Smooth(0, 0.25f, tt) * (1f - Smooth(1.5f, 1.8f, tt));
                    Blend("torso", 16, 0, 0, w); // leans in to tell them off
                }
                break;
            case State.Gag:
                {
                    // The windup lasts until 0.42 s and the strike from 0.42 to 0.5 s, matching
                    // the hit at 0.45 s, and everything has eased off by 1.1 s.
                    float w = Smooth(0, 0.35f, tt) * (1f - Smooth(0.42f, 0.5f, tt));
                    float s2 = Smooth(0.42f, 0.5f, tt) * (1f - Smooth(0.8f, 1.1f, tt));
                    Blend("torso", 10, 15, 0, w);
                    Blend("torso", 52, -12, 0, s2);
                }
                break;
            case State.PickUp:
                {
                    float w = Smooth(0, 0.4f, tt) * (1f - Smooth(0.9f, 1.3f, tt));
                    Blend("torso", 62, 0, 0, w);
                    Blend("thigh_l", -20, 0, 0, w); Blend("thigh_r", -20, 0, 0, w);
                    Blend("shin_l", 30, 0, 0, w); Blend("shin_r", 30, 0, 0, w);
                    drop -= 0.05f * w;
                }
                break;
            case State.Refuse:
                {
                    // bends down to look at it, then straightens and shakes its head no
                    float w = Smooth(0, 0.35f, tt) * (1f - Smooth(0.7f, 0.95f, tt));
                    float w2 = Smooth(0.85f, 1.05f, tt) * (1f - Smooth(1.9f, 2.3f, tt));
                    Blend("torso", 62 + 3f * Mathf.Sin(t * 40f), 0, 0, w);
                    Blend("thigh_l", -20, 0, 0, w); Blend("thigh_r", -20, 0, 0, w);
                    Blend("shin_l", 30, 0, 0, w); Blend("shin_r", 30, 0, 0, w);
                    Blend("torso", 14, 0, 0, w2); // back up and shaking
                    Blend("head", neckBack + 6f, 28f * Mathf.Sin(t * 10f), 0, w2);
                    drop -= 0.05f * w;
                }
                break;
            case State.Dazed:
                {
                    float w = Smooth(0, 0.3f, tt);
                    Blend("torso", 40f, 8f * Mathf.Sin(t * 7f), 6f * Mathf.Sin(t * 9f), w);
                    Blend("head", neckBack + 25f + 8f * Mathf.Sin(t * 11f), 18f * Mathf.Sin(t * 4f), 10f * Mathf.Sin(t * 13f), w);
                    Blend("glasses", 0f, 0f, 28f, w);
                }
                break;
            case State.Charge:
                P("cart", -3f + 2f * Mathf.Sin(t * 30f), 0f, 1.5f * Mathf.Sin(t * 23f));
                break;
        }
        // The torso is applied here, before the arm IK below reads its transform.
        foreach (var j in new[] { "pelvis", "torso", "head", "trumpet_l", "trumpet_r", "glasses", "thigh_l", "shin_l", "foot_l", "thigh_r", "shin_r", "foot_r", "cart" })
            Apply(j);

        // the model sits half a metre below the body, lower still when bending
        model.localPosition = new Vector3(0f, -PrefabBuilder.RigidbodyHeight + drop, 0f);
        // The neck extension moves the head up from its rest position.
        J["head"].localPosition = restPos["head"] + Vector3.up * neckExt;
        J["glasses"].localPosition = restPos["glasses"] + (state == State.Dazed ? new Vector3(0.01f, -0.025f, 0.01f) : Vector3.zero);

        // The angle is wrapped to one turn so it never grows without limit.
        float wa = wheelAngle % 360f;
        foreach (var j in new[] { "wheel_fl", "wheel_fr", "wheel_bl", "wheel_br" })
            J[j].localRotation = Quaternion.Euler(wa, 0, 0);

        // hands on the cart's handles
        var aL = ArmIK("l", handleL.position);
        // Both hands are solved to the cart handles each frame, then overridden by state gestures.
        var aR = ArmIK("r", handleR.position);
        P("upperarm_l", aL.x); P("forearm_l", aL.y);
        P("upperarm_r", aR.x); P("forearm_r", aR.y);

        // The book is shown only during the first second of a gag.
        bool reading = false;
        switch (state)
        {
            case State.Warn:
                {
                    // right hand to the mouth: shush
                    float w = Smooth(0.05f, 0.35f, tt) * (1f - Smooth(1.45f, 1.8f, tt));
                    var ik = ArmIK("r", mouth.position + J["head"].forward * 0.03f);
                    Blend("upperarm_r", ik.x, 0, -14, w);
                    Blend("forearm_r", ik.y, 0, 0, w);
                    break;
                }
            case State.Gag:
                {
                    reading = tt < 1f;
                    float w = Smooth(0, 0.35f, tt) * (1f - Smooth(0.42f, 0.5f, tt));
                    float s2 = Smooth(0.42f, 0.5f, tt) * (1f - Smooth(0.85f, 1.1f, tt));
                    Blend("upperarm_r", -165, 0, -10, w); Blend("forearm_r", -40, 0, 0, w);
                    Blend("upperarm_r", -70, 0, -5, s2); Blend("forearm_r", -10, 0, 0, s2); // comes down over whoever it's gagging
                    break;
                }
            case State.Refuse:
                {
                    // reaches toward the item
                    float w = Smooth(0, 0.35f, tt) * (1f - Smooth(0.7f, 0.95f, tt));
                    // Reaches for the item, or a point 0.6 m ahead of and below the torso when the
                    // item is gone.
                    Vector3 rs = tidyItem ? tidyItem.midPoint : (J["torso"].position + transform.forward * 0.6f - Vector3.up * 0.6f);
                    var ikL = ArmIK("l", rs);
                    var ikR = ArmIK("r", rs);
                    Blend("upperarm_l", ikL.x, 0, 0, w); Blend("forearm_l", ikL.y, 0, 0, w);
                    Blend("upperarm_r", ikR.x, 0, 0, w); Blend("forearm_r", ikR.y, 0, 0, w);
                    break;
                }
            case State.PickUp:
                {
                    // Reaching until 0.55–0.75 s, then the right arm lifts to 0.1 m above slot 0,
                    // which is when PutOnCart runs.
                    float w = Smooth(0, 0.45f, tt) * (1f - Smooth(0.55f, 0.75f, tt));
                    float s2 = Smooth(0.55f, 0.75f, tt) * (1f - Smooth(1f, 1.3f, tt));
                    Vector3 rs = tidyItem ? tidyItem.midPoint : (J["torso"].position + transform.forward * 0.6f - Vector3.up * 0.6f);
                    var ikL = ArmIK("l", rs);
                    var ikR = ArmIK("r", rs);
                    Blend("upperarm_l", ikL.x, 0, 0, w); Blend("forearm_l", ikL.y, 0, 0, w);
                    Blend("upperarm_r", ikR.x, 0, 0, w); Blend("forearm_r", ikR.y, 0, 0, w);
                    var p2 = ArmIK("r", slots[0].position + Vector3.up * 0.1f);
                    Blend("upperarm_r", p2.x, 0, 0, s2); Blend("forearm_r", p2.y, 0, 0, s2);
                    break;
                }
            case State.Dazed:
                {
                    float w = Smooth(0, 0.3f, tt);
                    Blend("upperarm_l", 4f, 0, -10, w); Blend("forearm_l", -15, 0, 0, w);
                    Blend("upperarm_r", 4f, 0, 10, w); Blend("forearm_r", -15, 0, 0, w);
                }
                break;
        }
        foreach (var j in new[] { "upperarm_l", "forearm_l", "upperarm_r", "forearm_r" })
            Apply(j);

        // The renderer is toggled only when its state differs.
        if (bookR && bookR.enabled != reading) bookR.enabled = reading;

        // eye
        float glow = 1f;
        // Later states override earlier ones: Alert and Warn brighten the eye, Charge and Gag turn
        // it red, Dazed flickers and Spawn fades it in.
        Color col = EyeCalm;
        if (state is State.Alert or State.Warn) glow = 1.7f;
        if (state is State.Charge or State.Gag) { col = EyeAngry; glow = 1.6f; }
        // Perlin noise switches the dazed glow between 0.6 and 0.05.
        if (state == State.Dazed) glow = Mathf.PerlinNoise(t * 14f, 1) > 0.5f ? 0.6f : 0.05f;
        if (state == State.Spawn) glow = Smooth(0.1f, 1f, tt); // switches on as it wakes
        eyeGlow = Damp(eyeGlow, glow, 12f, dt);
        eyeColor = Color.Lerp(eyeColor, col, 1f - Mathf.Exp(-8f * dt));
        if (headR && eyeMat >= 0)
        {
            eyeMpb.SetColor(EmissionId, eyeColor * eyeGlow);
            headR.SetPropertyBlock(eyeMpb, eyeMat);
        }
        if (eyeLight)
        {
            eyeLight.intensity = 0.7f * eyeGlow;
            // The light colour snaps to red whenever the target colour isn't EyeCalm, while the
            // emission colour blends towards it.
            eyeLight.color = Color.Lerp(new Color(1f, 0.25f, 0.2f), new Color(0.4f, 1f, 0.9f), col == EyeCalm ? 1f : 0f);
        }
    }

    #endregion
}
