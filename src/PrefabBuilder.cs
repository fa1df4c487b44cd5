/*
 * Builds a new enemy prefab by cloning the game's Valuable Thrower enemy under the plugin holder
 * and stripping its throwing behaviour, child visuals and plane. It then retunes the surviving
 * parent, health, rigidbody and collider, and builds a replacement model from an embedded mesh
 * blob and texture atlas. `Build` drives the whole sequence. Sounds are gathered first into the
 * static `Sounds` fields, and `LoadMeshes` and `MakeMaterials` feed `BuildModel`, which leaves the
 * shared `TapeMesh` and `Materials` behind for other code. Missing resources or an unexpected
 * child layout throw, while sound failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Bibliothecaire;

/// <summary>
/// Builds the enemy in code from the vanilla Valuable Thrower. No AssetBundle is shipped.
///
/// The throwing logic, its animation script and its animator are removed; the rest of the
/// vanilla enemy (parent, health, rigidbody, vision) is kept and retuned, a new model is built
/// from embedded mesh and texture data, and BiblioAI is added as the behaviour.
/// </summary>
static class PrefabBuilder
{
    /// <summary>
    /// The model root is lowered by this amount inside Visuals, so model-space heights sit this far
    /// below the Visuals origin.
    /// </summary>
    internal const float RigidbodyHeight = 0.5f;

    /// <summary>The tape mesh from the embedded model data.</summary>
    internal static Mesh TapeMesh;
    /// <summary>
    /// Filled by `BuildModel` with the eight materials from `MakeMaterials`; part material ids
    /// index into this array.
    /// </summary>
    internal static Material[] Materials;

    /// <summary>
    /// Returns the configured clone. It throws if the vanilla prefab or any of Controller,
    /// Rigidbody or Visuals is missing. `BiblioAI` is added only after the model, sockets and eye
    /// light exist.
    /// </summary>
    public static GameObject Build()
    {
        var vanilla = Resource.Load<GameObject>("Enemies/Enemy - Valuable Thrower");
        if (vanilla == null) throw new Exception("Vanilla prefab 'Enemies/Enemy - Valuable Thrower' not found");

        // Instantiated inside our holder directly.
        var go = Object.Instantiate(vanilla, Plugin.Holder.transform);
        go.name = "Enemy - Bibliothecaire";
        var enable = go.transform.Find("Enable");
        var ctrl = enable.Find("Controller");
        var rb = enable.Find("Rigidbody");
        var vis = enable.Find("Visuals");
        if (ctrl == null || rb == null || vis == null) throw new Exception("Unexpected Rugrat hierarchy (game update?)");

        // Sounds are collected before anything is destroyed.
        CollectSounds();

        // The throwing logic, its animation script and its animator go.
        Kill(ctrl.GetComponent<EnemyValuableThrower>());
        // `Kill` uses DestroyImmediate, so these components are already gone when the Visuals
        // children are walked below.
        Kill(vis.GetComponent<EnemyValuableThrowerAnim>());
        Kill(vis.GetComponent<Animator>());

        // The vanilla's Vision Transform stays and is re-aimed at the eye below.
        var vision = vis.Find("Vision Transform");
        // Children are gathered into a list first, because destroying them while enumerating the
        // transform would change the collection being iterated.
        var kill = new List<GameObject>();
        foreach (Transform child in vis) if (child != vision) kill.Add(child.gameObject);
        var plane = go.transform.Find("Plane");
        if (plane) kill.Add(plane.gameObject);
        foreach (var o in kill) Object.DestroyImmediate(o);

        var parent = go.GetComponent<EnemyParent>();
        parent.enemyName = "Bibliothecaire";
        parent.enemyNameLocalized = null;
        // Config is 1/2/3, the game's difficulty tiers are 0/1/2.
        parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.CfgDifficulty.Value - 1, 0, 2);
        parent.SpawnedTimeMin = 240f; parent.SpawnedTimeMax = 360f;
        parent.DespawnedTimeMin = 60f; parent.DespawnedTimeMax = 120f;

        var enemy = ctrl.GetComponent<Enemy>();
        enemy.Type = EnemyType.Medium;

        var health = ctrl.GetComponent<EnemyHealth>();
        health.health = Plugin.CfgHealth.Value;
        health.objectHurtStun = false;
        health.spawnValuable = true;

        var erb = rb.GetComponent<EnemyRigidbody>();
        erb.grabStun = false;
        // Idle and chase values are equal, so the body moves and turns at the same rate whether or
        // not it is chasing.
        erb.positionSpeedIdle = 4f; erb.positionSpeedChase = 4f;
        erb.distanceWarpIdle = 1.5f; erb.distanceWarpChase = 1.5f;
        erb.rotationSpeedIdle = 0.6f; erb.rotationSpeedChase = 0.6f;

        // An upright capsule body.
        var collider = rb.Find("Collider");
        if (collider)
        {
            // With direction 1 (the Y axis), height 1.5 and local y 0.25, the capsule spans y =
            // -0.5 to 1.0. Its bottom meets the model origin, which sits 0.5 down.
            collider.localScale = Vector3.one;
            collider.localPosition = new Vector3(0f, 0.25f, 0f);
            var cap = collider.GetComponent<CapsuleCollider>();
            cap.radius = 0.24f;
            cap.height = 1.5f;
            cap.center = Vector3.zero;
            cap.direction = 1;
        }
        // The centre of mass marker is placed 0.25 below the rigidbody origin.
        var com = new GameObject("Center of Mass").transform;
        com.SetParent(rb, false);
        com.localPosition = new Vector3(0f, -0.25f, 0f);

        // Recolor the vanilla particles to a grey dust.
        var particles = go.transform.Find("Particles");
        if (particles)
            foreach (var ps in particles.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                m.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.55f, 0.57f, 0.6f), new Color(0.25f, 0.26f, 0.29f));
            }

        // The model root becomes the health component's mesh parent, so it must be built before
        // this assignment.
        health.meshParent = BuildModel(vis);
        if (vision)
        {
            // Expressed in Visuals space, where the model origin is 0.5 lower, so this height is
            // 1.62 in model coordinates.
            vision.localPosition = new Vector3(0f, 1.12f, 0.25f);
            vision.localRotation = Quaternion.identity;
        }

        ctrl.gameObject.AddComponent<BiblioAI>();                  // the entire AI
        return go;
    }

    /// <summary>
    /// Tolerates a missing component and removes it at once rather than at the end of the frame.
    /// </summary>
    static void Kill(Component c) { if (c != null) Object.DestroyImmediate(c); }

    // ---- SOUNDS --------------------------------------------------------------------------
    // Own clips are loaded from embedded files; the rest are borrowed from the animation
    // components of vanilla enemies.
    static T AnimOf<T>(string path) where T : Component
    {
        var go = Resource.Load<GameObject>(path);
        return go ? go.GetComponentInChildren<T>(true) : null;
    }

    /// <summary>
    /// The plugin's own clips are created first, then clips are copied off the loaded vanilla
    /// prefabs' animation components. Each borrowed group is skipped when its prefab is missing. An
    /// exception stops the rest of the collection and is only logged, so later `Sounds` fields stay
    /// unset.
    /// </summary>
    static void CollectSounds()
    {
        try
        {
            Sounds.Chut = Sounds.Make("Chut", AudioManager.AudioType.Clenching, 0.55f, 0.35f,
                0.04f, "chut_1.wav", "chut_2.wav");
            Sounds.ChutAngry = Sounds.Make("ChutAngry", AudioManager.AudioType.Clenching, 0.75f, 0.5f,
                0.03f, "chut_angry.wav");
            Sounds.Squeak = Sounds.Make("Squeak", AudioManager.AudioType.Enemy, 0.45f, 1f,
                0.08f, "squeak_1.wav", "squeak_2.wav", "squeak_3.wav");
            Sounds.Tape = Sounds.Make("Tape", AudioManager.AudioType.Enemy, 0.8f, 1f,
                0.05f, "tape.wav");
            Sounds.Tsk = Sounds.Make("Tsk", AudioManager.AudioType.Enemy, 0.7f, 1f,
                0.05f, "tsk.wav");

            var hunter = AnimOf<EnemyHunterAnim>("Enemies/Enemy - Hunter");
            if (hunter)
            {
                Sounds.Footstep = hunter.soundFootstepShort;
                Sounds.Notice = hunter.soundReload01;
            }

            var swinger = AnimOf<EnemySlowWalkerAnim>("Enemies/Enemy - Slow Walker");
            if (swinger)
            {
                Sounds.Slam = swinger.sfxAttackImpact;
                Sounds.Swing = swinger.sfxSwingShort;
            }

            // This reads the loaded prefab, not the clone whose animation component `Build`
            // destroys.
            var vanilla = AnimOf<EnemyValuableThrowerAnim>("Enemies/Enemy - Valuable Thrower");
            if (vanilla) Sounds.PickUp = vanilla.pickupIntroSound;

            var beamer = AnimOf<EnemyBeamerAnim>("Enemies/Enemy - Beamer");
            if (beamer)
            {
                Sounds.Stun = beamer.soundStunIntro;
                Sounds.StunOutro = beamer.soundStunOutro;
            }

            var bang = AnimOf<EnemyBangAnim>("Enemies/Enemy - Bang");
            if (bang)
            {
                Sounds.Hurt = bang.soundImpactLight;
                Sounds.Death = bang.soundDeathSFX;
            }

            var bowtie = AnimOf<EnemyBowtieAnim>("Enemies/Enemy - Bowtie");
            if (bowtie)
                Sounds.DeathSpark = bowtie.despawnSparkSound;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not prepare sounds: " + e.Message); }
    }

    /// <summary>
    /// Loads the meshes and materials, creates the model root, then the part hierarchy, the sockets
    /// and the eye light, and returns the root.
    /// </summary>
    static Transform BuildModel(Transform vis)
    {
        var meshes = LoadMeshes(Resource.Embedded("Bibliothecaire.biblio.mesh"));
        Materials = MakeMaterials();

        var model = new GameObject("BiblioModel").transform;
        model.SetParent(vis, false);
        model.localPosition = new Vector3(0f, -RigidbodyHeight, 0f);

        // Hierarchy built from ModelLayout: each part sits at its pivot relative to its parent's.
        // The tape is not a part of the model; only its mesh is kept.
        var parts = new Dictionary<string, Transform>();
        for (int i = 0; i < ModelLayout.Parts.Length; i++)
        {
            var partName = ModelLayout.Parts[i];
            // The tape needs no transform, but `meshes` must still contain a "tape" entry or the
            // lookup further down throws.
            if (partName == "tape") continue;
            var parentName = ModelLayout.Parents[i];
            // A part's parent must appear earlier in `ModelLayout.Parts`; otherwise this
            // dictionary lookup throws.
            var parentPart = string.IsNullOrEmpty(parentName) ? model : parts[parentName];
            var parentPivot = string.IsNullOrEmpty(parentName)
                ? Vector3.zero
                : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, parentName)];
            // Pivots are in model space, so the local offset is the difference. For example, a
            // pivot at (0, 1.5, 0) under a parent pivot at (0, 1.0, 0) gets a local position of
            // (0, 0.5, 0).
            parts[partName] = MakePart(partName, meshes[partName], Materials, parentPart, ModelLayout.Pivots[i] - parentPivot);
        }

        TapeMesh = meshes["tape"].Mesh;
        parts["book"].GetComponent<Renderer>().enabled = false;    // the cart starts without a book
        // Sockets (part-local):
        var cartP = ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, "cart")];
        var headP = ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, "head")];
        Marker("HandleL", parts["cart"], ModelLayout.HandleL - cartP);
        Marker("HandleR", parts["cart"], ModelLayout.HandleR - cartP);
        for (int k = 0; k < ModelLayout.CartSlots.Length; k++)
            Marker("Slot" + k, parts["cart"], ModelLayout.CartSlots[k] - cartP);
        Marker("Mouth", parts["head"], new Vector3(0f, 1.598f, 0.108f) - headP);

        var lit = new GameObject("EyeLight");
        lit.transform.SetParent(parts["head"], false);
        // The eye light's height is given in model space and made local to the head by subtracting
        // the head pivot's y.
        lit.transform.localPosition = new Vector3(0f, 1.678f - headP.y, 0.16f);
        var eye = lit.AddComponent<Light>();
        eye.type = LightType.Point; eye.range = 2.2f; eye.intensity = 0.7f; eye.color = new Color(0.4f, 1f, 0.9f);
        eye.shadows = LightShadows.None;

        return model;
    }

    /// <summary>
    /// Creates an empty transform used purely as a named position under a part.
    /// </summary>
    static void Marker(string name, Transform parent, Vector3 local)
    {
        var tr = new GameObject(name).transform;
        tr.SetParent(parent, false);
        tr.localPosition = local;
    }

    /// <summary>
    /// Builds one renderable part at the given local position. Each submesh gets one material,
    /// chosen by its id.
    /// </summary>
    static Transform MakePart(string name, Part p, Material[] mats, Transform parent, Vector3 localPos)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        obj.transform.localPosition = localPos;
        obj.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
        var r = obj.AddComponent<MeshRenderer>();
        var m = new Material[p.MatIds.Length];
        // Out-of-range ids clamp; with 8 materials, an id of 9 uses index 7 and -1 uses index 0.
        for (int i = 0; i < m.Length; i++) m[i] = mats[Mathf.Clamp(p.MatIds[i], 0, mats.Length - 1)];   // materials are shared across parts
        r.sharedMaterials = m;
        return obj.transform;
    }

    /// <summary>
    /// `MatIds` holds one material index per submesh, in submesh order.
    /// </summary>
    internal struct Part { public Mesh Mesh; public int[] MatIds; }

    // ---- materials: one texture, per-material gloss / metal / emission ----------------------
    static Material[] MakeMaterials()
    {
        // The 2×2 size is only a starting point, because LoadImage resizes the texture to the
        // decoded PNG.
        var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        ImageConversion.LoadImage(atlas, Resource.Embedded("Bibliothecaire.atlas.png"), false);
        atlas.name = "Bibliothecaire Atlas";
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlas.filterMode = FilterMode.Trilinear; atlas.anisoLevel = 4;
        // Mipmaps are regenerated and the texture is made non-readable. DontUnloadUnusedAsset
        // keeps it from being freed by unused-asset unloading.
        atlas.Apply(true, true); atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // When the vase prefab or its renderer is missing, the materials fall back to the Standard
        // shader.
        Material baseMat = null;               // the game's own valuable material as a template
        var vase = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
        if (vase) { var r = vase.GetComponentInChildren<MeshRenderer>(true); if (r) baseMat = r.sharedMaterial; }
        var shader = baseMat ? baseMat.shader : Shader.Find("Standard");

        // Copying the template keeps its shader and settings. Each property is set only if the
        // shader has it.
        Material Make(string nm, float gloss, float metal, Color emission)
        {
            var m = baseMat ? new Material(baseMat) : new Material(shader);
            m.name = nm; m.mainTexture = atlas; m.color = Color.white;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            // Emission is enabled only when some channel is above zero. The eye's 1.9 green
            // exceeds 1, giving an over-bright glow.
            if (emission.maxColorComponent > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", atlas);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {   // no emission: turn the keyword off
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            }
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
        // The order is significant because submesh material ids index into this array: Cloth is 0
        // and Dark is 7.
        return new[]
        {
            Make("Biblio Cloth", 0.10f, 0f, Color.black),
            Make("Biblio Enamel", 0.66f, 0.05f, Color.black),
            Make("Biblio Steel", 0.55f, 0.75f, Color.black),
            Make("Biblio Brass", 0.76f, 0.9f, Color.black),
            Make("Biblio Glass", 0.95f, 0f, Color.black),
            Make("Biblio Eye", 0.9f, 0f, new Color(0.45f, 1.9f, 1.7f)),  // glowing eye pixels
            Make("Biblio Wood", 0.38f, 0f, Color.black),
            Make("Biblio Dark", 0.20f, 0f, Color.black),
        };
    }

    // ---- mesh loader for the embedded FMSH data ----
    static Dictionary<string, Part> LoadMeshes(byte[] data)
    {
        // The format is a four-character "FMSH" tag, then a mesh count. Each mesh stores a
        // length-prefixed UTF-8 name and a vertex count, followed by all positions, all normals,
        // all UVs and a submesh count. Each submesh then holds a material id, an index count and
        // its triangle indices.
        var meshes = new Dictionary<string, Part>();
        using (var r = new BinaryReader(new MemoryStream(data)))
        {
            if (new string(r.ReadChars(4)) != "FMSH") throw new Exception("Bad mesh data");
            int count = r.ReadInt32();
            for (int j = 0; j < count; j++)
            {
                // A repeated name overwrites the earlier entry in the dictionary.
                string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                int vc = r.ReadInt32();
                var v = new Vector3[vc]; var n = new Vector3[vc]; var u = new Vector2[vc];
                for (int i = 0; i < vc; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < vc; i++) n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < vc; i++) u[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                int sm = r.ReadInt32();
                // Vertices and the submesh count are set before `SetTriangles`, which needs both
                // to accept the indices.
                var mesh = new Mesh { name = "Biblio " + name, vertices = v, normals = n, uv = u, subMeshCount = sm };
                var ids = new int[sm];
                for (int s = 0; s < sm; s++)
                {
                    ids[s] = r.ReadInt32();
                    int tc = r.ReadInt32();
                    var t = new int[tc];
                    for (int i = 0; i < tc; i++) t[i] = r.ReadInt32();
                    mesh.SetTriangles(t, s);
                }
                // Tangents are computed from the normals and UVs assigned above.
                mesh.RecalculateBounds(); mesh.RecalculateTangents(); mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                meshes[name] = new Part { Mesh = mesh, MatIds = ids };
            }
        }
        return meshes;
    }
}
