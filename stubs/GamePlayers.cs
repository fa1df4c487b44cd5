// Stand-in for the game's player and item classes (global namespace): avatars, voice chat, health, the
// movement flags, the grab beam, grabbable objects and their overrides, and the game's Sound.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public bool isLocal, isDisabled, deadSet, isCrouching;
    public PlayerTumble tumble;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhotonView photonView;
    public PlayerVoiceChat voiceChat;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public Camera localCamera;
    public Vector3 clientCameraPosition;

    /// <summary>
    /// In this stub the impulse is only printed, and the avatar does not move; the game pushes the
    /// player by the force.
    /// </summary>
    public void ForceImpulse(Vector3 force) => Console.WriteLine($"[Game] {playerName} knocked back {force}");
}

public class PlayerAvatarVisuals : MonoBehaviour { public Transform attachPointJawTop, headLookAtTransform; }
public class PlayerTumble : MonoBehaviour { public bool isTumbling; }

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    public float clipLoudnessNoTTS, overrideMuteTimer;
    public void OverrideMute(float time) => overrideMuteTimer = time;
    void Update() { if (overrideMuteTimer > 0f) overrideMuteTimer = Mathf.Max(0f, overrideMuteTimer - Time.deltaTime); }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public PlayerAvatar playerAvatar;
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (playerAvatar.deadSet) return;
        health = Math.Max(0, health - damage);
        Console.WriteLine($"[Game] {playerAvatar.playerName} hurt by {damage} (health {health})");
        if (health == 0) { playerAvatar.deadSet = true; Console.WriteLine($"[Game] {playerAvatar.playerName} died"); }
    }
}

public class PlayerController : MonoBehaviour { public static PlayerController instance; public bool sprinting, moving, Crouching; }
public class PlayerCollisionGrounded : MonoBehaviour { public static PlayerCollisionGrounded instance; public bool Grounded = true; }

// A player's grab beam: what it holds, and the re-grab block after a forced release.
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedObject;
    readonly Dictionary<int, float> blockedUntil = new();

    public bool Grab(PhysGrabObject o)
    {
        if (blockedUntil.TryGetValue(o.photonView.ViewID, out var until) && Time.time < until) return false;
        Release();
        grabbedObject = o;
        o.playerGrabbing.Add(this);
        return true;
    }

    public void Release()
    {
        if (grabbedObject) grabbedObject.playerGrabbing.Remove(this);
        grabbedObject = null;
    }

    public void ReleaseObject(int viewID, float time) => OverrideGrabRelease(viewID, time);
    public void OverrideGrabRelease(int viewID, float time)
    {
        if (grabbedObject && grabbedObject.photonView.ViewID == viewID) Release();
        blockedUntil[viewID] = Time.time + time;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public List<PhysGrabber> playerGrabbing = new();
    public float zeroGravityTimer, indestructibleTimer, breakEffectsTimer;

    public Vector3 midPoint
    {
        get
        {
            var cols = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
            if (cols.Count == 0) return transform.position;
            var b = cols[0].bounds;
            foreach (var c in cols) b.Encapsulate(c.bounds);
            return b.center;
        }
    }

    void Awake() { rb = GetComponent<Rigidbody>(); photonView = GetComponent<PhotonView>(); }

    public void OverrideZeroGravity(float time) { zeroGravityTimer = time; if (rb) rb.useGravity = false; }
    public void OverrideIndestructible(float time) => indestructibleTimer = time;
    public void OverrideBreakEffects(float time) => breakEffectsTimer = time;

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (zeroGravityTimer > 0f && (zeroGravityTimer -= dt) <= 0f) { zeroGravityTimer = 0f; if (rb) rb.useGravity = true; }
        indestructibleTimer = Mathf.Max(0f, indestructibleTimer - dt);
        breakEffectsTimer = Mathf.Max(0f, breakEffectsTimer - dt);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool inCart, isCart;
    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    // The noise of an impact, for the enemies around.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyInvestigate(float radius, Vector3 position) => Console.WriteLine($"[Game] {name} makes a noise at {position}");
}

public class ValuableObject : MonoBehaviour { }
public class ItemAttributes : MonoBehaviour { }

public class AudioManager : MonoBehaviour { public enum AudioType { Default, Enemy, Clenching, Ambience } }

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public AudioManager.AudioType Type;
    public float Volume = 1f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend, Doppler, ReverbMix, FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new();

    /// <summary>
    /// In this stub, Play only prints the name of one randomly chosen clip. The volume multiplier
    /// and all of the sound's settings are ignored, and no audio plays, unlike the game's Sound,
    /// which plays the clip.
    /// </summary>
    public void Play(Vector3 position, float volumeMultiplier = 1f)
    {
        if (Sounds.Length == 0) return;
        var clip = Sounds[UnityEngine.Random.Range(0, Sounds.Length)];
        Console.WriteLine($"[Sound] {clip.name} at {position}");
    }
}
