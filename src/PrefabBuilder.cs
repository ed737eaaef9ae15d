/*
 * Builds the enemy prefab by cloning a vanilla enemy prefab, removing its behaviour components and
 * visuals, retuning its health, physics and particles, and then attaching a model assembled from
 * embedded mesh and atlas data. Build drives the whole sequence. CollectSounds fills the Sounds
 * fields from other vanilla enemies' animation components. BuildModel calls LoadMeshes and
 * MakeMaterials, then MakePart once for each layout entry. The static mesh and material fields are
 * only filled as a side effect of BuildModel, so they hold nothing until Build has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Huissier;

internal static class PrefabBuilder
{
    // Offset of the model below the rigidbody origin.
    internal const float RigidbodyHeight = 0.5f;

    /// <summary>
    /// The "seal" part's mesh; it is loaded with the others but is not placed on the model.
    /// </summary>
    internal static Mesh SealMesh;
    /// <summary>
    /// Created in MakeMaterials with a grey emission, outside the six-entry Materials array.
    /// </summary>
    internal static Material SealMaterial;
    internal static Material StampFloorMaterial;
    /// <summary>
    /// Indexed by the material ids stored in each Part; the order is set by the array returned from
    /// MakeMaterials.
    /// </summary>
    internal static Material[] Materials;

    public static GameObject Build()
    {
        // Any exception thrown here aborts the whole build.
        var vanilla = Resource.Load<GameObject>("Enemies/Enemy - Valuable Thrower");
        if (vanilla == null) throw new Exception("Vanilla prefab 'Enemies/Enemy - Valuable Thrower' not found");

        // The clone is created under Plugin.Holder and renamed, so the vanilla prefab itself is
        // never edited.
        var root = UnityEngine.Object.Instantiate(vanilla, Plugin.Holder.transform);
        root.name = "Enemy - Huissier";

        // Every later step needs these three children, so a missing one throws before anything is
        // changed.
        var enable     = root.transform.Find("Enable");
        var controller = enable.Find("Controller");
        var rigidbody  = enable.Find("Rigidbody");
        var visuals    = enable.Find("Visuals");
        if (controller == null || rigidbody == null || visuals == null)
            throw new Exception("Unexpected Rugrat hierarchy (game update?)");

        CollectSounds();

        // ---- Strip the vanilla behaviour -------------------------------
        Kill(controller.GetComponent<EnemyValuableThrower>());
        // Kill accepts null, so a component that is already missing is skipped.
        Kill(visuals.GetComponent<EnemyValuableThrowerAnim>());
        Kill(visuals.GetComponent<Animator>());

        // Kept aside: it is excluded from deletion below and repositioned after the new model
        // exists.
        var vision = visuals.Find("Vision Transform");

        // Children are collected first and destroyed afterwards, so the transform's child list is
        // not changed while it is being enumerated.
        var old = new List<GameObject>();
        foreach (Transform ch in visuals) if (ch != vision) old.Add(ch.gameObject);
        var plane = root.transform.Find("Plane");
        if (plane) old.Add(plane.gameObject);
        // DestroyImmediate removes the old visuals at once, before the replacement model is added
        // under the same parent.
        foreach (var o in old) UnityEngine.Object.DestroyImmediate(o);

        // ---- Enemy / health --------------------------------------------
        var parent = root.GetComponent<EnemyParent>();
        parent.enemyName = "Huissier";
        parent.enemyNameLocalized = null;
        // Config 1..3 maps to enum values 0..2, and anything outside that range is clamped. For
        // example, 5 gives clamp(4, 0, 2) = 2 and 0 gives clamp(-1, 0, 2) = 0.
        parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.CfgDifficulty.Value - 1, 0, 2);
        // Min/max ranges for how long the enemy stays spawned and despawned.
        parent.SpawnedTimeMin = 240f; parent.SpawnedTimeMax = 360f;
        parent.DespawnedTimeMin = 60f; parent.DespawnedTimeMax = 120f;

        controller.GetComponent<Enemy>().Type = EnemyType.Heavy;

        var health = controller.GetComponent<EnemyHealth>();
        health.health = Plugin.CfgHealth.Value;
        // Turns off stun from object hits; heavy hits are handled by HuissierImpact instead.
        health.objectHurtStun = false;
        health.spawnValuable = true;

        // ---- Rigidbody physics -----------------------------------------
        var physBody = rigidbody.GetComponent<EnemyRigidbody>();
        // Idle and chase use identical values, so movement does not change when the enemy switches
        // state.
        physBody.grabStun = false;
        physBody.positionSpeedIdle  =  4f; physBody.positionSpeedChase  =  4f;
        physBody.distanceWarpIdle   =  1.5f; physBody.distanceWarpChase  =  1.5f;
        physBody.rotationSpeedIdle  =  0.6f; physBody.rotationSpeedChase  =  0.6f;

        var collider = rigidbody.Find("Collider");
        if (collider)
        {
            // Scale is reset so that the capsule sizes below are true local units.
            collider.localScale = Vector3.one;
            collider.localPosition = new Vector3(0f, 0.3f, 0f);
            var cap = collider.GetComponent<CapsuleCollider>();
            // direction 1 is the Y axis. A 1.6-tall capsule centred at local y 0.3 spans about y
            // -0.5 to 1.1 under the rigidbody.
            cap.radius = 0.24f; cap.height = 1.6f; cap.center = Vector3.zero; cap.direction = 1;
        }
        // An empty child named "Center of Mass", placed 0.25 below the rigidbody origin.
        var com = new GameObject("Center of Mass").transform;
        com.SetParent(rigidbody, false);
        com.localPosition = new Vector3(0f, -0.25f, 0f);

        // ---- Particles (sparks) greyed out -----------------------------
        var particles = root.transform.Find("Particles");
        if (particles)
        {
            foreach (var p in particles.GetComponentsInChildren<ParticleSystem>(true))
            {
                // main is a module struct whose setters write through to the particle system, so
                // assigning into the copy takes effect.
                var m = p.main;
                // Each particle gets a random start colour between the two greys.
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.57f, 0.60f), new Color(0.25f, 0.26f, 0.29f));
            }
        }

        // ---- Replacement model -----------------------------------------
        var model = BuildModel(visuals);
        // Points health at the new model instead of the visuals that were destroyed.
        health.meshParent = model;

        if (vision)
        {
            // Positioned 1.36 up and 0.1 forward in visuals space, near the model's head height.
            vision.localPosition = new Vector3(0f, 1.36f, 0.1f);
            vision.localRotation = Quaternion.identity;
        }

        // Behaviour is attached last, after the hierarchy it depends on is complete.
        controller.gameObject.AddComponent<HuissierAI>();
        rigidbody.gameObject.AddComponent<HuissierImpact>();
        return root;
    }

    /// <summary>
    /// Immediate destruction, so later lookups in the same call no longer find the component.
    /// </summary>
    private static void Kill(Component c) { if (c != null) UnityEngine.Object.DestroyImmediate(c); }

    /// <summary>
    /// Returns the first T among the prefab's children, including inactive ones, or null when the
    /// prefab does not load.
    /// </summary>
    private static T? AnimOf<T>(string path) where T : Component
    {
        var go = Resource.Load<GameObject>(path);
        return go ? go.GetComponentInChildren<T>(true) : null;
    }

    // Borrow recordings from vanilla enemies by role.
    private static void CollectSounds()
    {
        // Any exception logs a warning and the build goes on. Sounds set before the failure keep
        // their values, and the rest stay unassigned.
        try
        {
            var hunter = AnimOf<EnemyHunterAnim>("Enemies/Enemy - Hunter");
            if (hunter)
            {
                Sounds.Footstep   = hunter.soundFootstepShort;
                Sounds.Spawn      = hunter.soundSpawn;
                Sounds.StampClick = hunter.soundReload01;
                Sounds.Deposit    = hunter.soundReload02;
                Sounds.Notice     = hunter.soundAimStart;
            }
            var bowtie = AnimOf<EnemyBowtieAnim>("Enemies/Enemy - Bowtie");
            if (bowtie) { Sounds.StepClick = bowtie.footstepSmallSound; Sounds.DeathSpark = bowtie.despawnSparkSound; }
            var walker = AnimOf<EnemySlowWalkerAnim>("Enemies/Enemy - Slow Walker");
            // Swing and Tear share a single clip.
            if (walker) { Sounds.StampSlam = walker.sfxAttackImpact; Sounds.Swing = walker.sfxSwingShort; Sounds.Tear = walker.sfxSwingShort; }
            var beamer = AnimOf<EnemyBeamerAnim>("Enemies/Enemy - Beamer");
            if (beamer) { Sounds.Stun = beamer.soundStunIntro; Sounds.StunOutro = beamer.soundStunOutro; Sounds.Hit = beamer.soundMeleeKick; }
            var bang = AnimOf<EnemyBangAnim>("Enemies/Enemy - Bang");
            if (bang) { Sounds.Hurt = bang.soundImpactMedium; Sounds.Death = bang.soundDeathSFX; }

            // Records which sources were found, since a missing prefab otherwise fails silently.
            Plugin.Log.LogDebug($"Sounds: hunter={hunter != null} bowtie={bowtie != null} walker={walker != null} beamer={beamer != null} bang={bang != null}");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not borrow vanilla sounds: {e.Message}"); }
    }

    // ---------------------------------------------------------------------
    // The model: parts are parented by ModelLayout, each with its own
    // materials picked from six shared ones.
    // ---------------------------------------------------------------------
    private static Transform BuildModel(Transform vis)
    {
        // Parses the embedded container into a dictionary keyed by part name.
        var mesh = LoadMeshes(Resource.Embedded("Huissier.huissier.mesh"));
        // Materials is filled before any part needs it.
        Materials = MakeMaterials();

        var model = new GameObject("HuissierModel").transform;
        model.SetParent(vis, false);
        // Lowers the model by RigidbodyHeight (0.5) so its origin sits below the rigidbody origin.
        model.localPosition = new Vector3(0f, -RigidbodyHeight, 0f);

        var byName = new Dictionary<string, Transform>();
        // A parent must appear earlier in ModelLayout.Parts than its children, because byName only
        // holds parts that have already been built.
        for (int i = 0; i < ModelLayout.Parts.Length; i++)
        {
            var name = ModelLayout.Parts[i];
            // The seal is skipped here; its mesh is kept in SealMesh below.
            if (name == "seal") continue;                  // the seals are separate objects

            var parentName = ModelLayout.Parents[i];
            // An empty parent name means the part hangs directly off the model root.
            var parent = string.IsNullOrEmpty(parentName) ? model : byName[parentName];
            var parentPivot = string.IsNullOrEmpty(parentName) ? Vector3.zero
                : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, parentName)];

            // Pivots are in model space, so the local offset is the part's pivot minus its
            // parent's. For example, a pivot of (0, 1.2, 0) under a parent pivot of (0, 1.0, 0)
            // gives (0, 0.2, 0).
            byName[name] = MakePart(name, mesh[name], Materials, parent, ModelLayout.Pivots[i] - parentPivot);
        }
        // Throws if the container has no "seal" part.
        SealMesh = mesh["seal"].Mesh;

        // Eye glow: a small point light on the head.
        var eye = new GameObject("EyeLight");
        eye.transform.SetParent(byName["head"], false);
        eye.transform.localPosition = new Vector3(0f, 0.205f, 0.2f);
        // A point light without shadows, parented to the head so that it follows the head's
        // movement.
        var light = eye.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 2.6f;
        light.intensity = 0.9f;
        light.color = new Color(1f, 0.66f, 0.22f);
        light.shadows = LightShadows.None;

        // Stamp nozzle: the tip below the forearm.
        var nozzle = new GameObject("StampTip").transform;
        nozzle.SetParent(byName["forearm_r"], false);
        // An empty marker at StampFaceY in the forearm's local space.
        nozzle.localPosition = new Vector3(0f, ModelLayout.StampFaceY, 0f);

        // Briefcase mouth.
        var mouth = new GameObject("BriefcaseMouth").transform;
        mouth.SetParent(byName["briefcase"], false);
        // An empty marker in the briefcase's local space.
        mouth.localPosition = new Vector3(-0.006f, -0.212f, 0f);

        return model;
    }

    private static Transform MakePart(string name, Part p, Material[] mats, Transform parent, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
        var mr = go.AddComponent<MeshRenderer>();
        var ms = new Material[p.MatIds.Length];
        // Each submesh gets one material. Out-of-range ids are clamped into the array, so with six
        // materials, 9 becomes 5 and -1 becomes 0.
        for (int i = 0; i < ms.Length; i++) ms[i] = mats[Mathf.Clamp(p.MatIds[i], 0, mats.Length - 1)];
        mr.sharedMaterials = ms;
        return go.transform;
    }

    // One shared atlas, six materials (fabric, steel, black, leather, brass, eye).
    private static Material[] MakeMaterials()
    {
        // The 2x2 size is replaced when LoadImage loads the PNG.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        ImageConversion.LoadImage(tex, Resource.Embedded("Huissier.atlas.png"), false);
        tex.name = "Huissier Atlas";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        // Regenerates mipmaps and marks the texture no longer readable on the CPU.
        tex.Apply(true, true);
        // This flag, also set on every mesh and material here, keeps the assets from being
        // unloaded as unused.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Borrow Standard shader settings from a vanilla valuable.
        Material? baseMat = null;
        // A vanilla valuable's material supplies the shader and its settings; if none is found,
        // Standard is used.
        var vase = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
        if (vase)
        {
            var mr = vase.GetComponentInChildren<MeshRenderer>(true);
            if (mr) baseMat = mr.sharedMaterial;
        }
        var shader = baseMat ? baseMat.shader : Shader.Find("Standard");

        Material Make(string n, float gloss, float metal, Color emission)
        {
            // Copying baseMat carries over its shader setup; otherwise a fresh material is made
            // from the shader alone.
            var m = baseMat ? new Material(baseMat) : new Material(shader);
            m.name = n;
            m.mainTexture = tex;
            m.color = Color.white;
            // HasProperty guards let these calls work with shaders that lack these properties.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", metal);
            // Emission is enabled only when some channel is above zero and the shader has an
            // emission colour. Otherwise the keyword is turned off and the colour set to black.
            if (emission.maxColorComponent > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", tex);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else { m.DisableKeyword("_EMISSION"); if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black); }
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // Both materials are built outside the array, so their ids never appear in MatIds.
        SealMaterial = Make("Huissier Seal", 0.2f, 0f, new Color(0.55f, 0.55f, 0.55f));     // it glows and stands out
        StampFloorMaterial = Make("Huissier Archive Stamp", 0.1f, 0f, new Color(0.35f, 0.35f, 0.35f));

        // Array position is the material id used by MatIds: Fabric 0 through Eye 5. Eye emission
        // channels above 1 make it glow brighter than a plain white surface.
        return new[] {
            Make("Huissier Fabric",  0.12f, 0f,    Color.black),
            Make("Huissier Steel",   0.62f, 0.7f,  Color.black),
            Make("Huissier Black",   0.82f, 0f,    Color.black),
            Make("Huissier Leather", 0.35f, 0f,    Color.black),
            Make("Huissier Brass",   0.7f,  0.85f, Color.black),
            Make("Huissier Eye",     0.9f,  0f,    new Color(2.2f, 1.45f, 0.5f)),
        };
    }

    /// <summary>
    /// MatIds holds one material id per submesh, in submesh order.
    /// </summary>
    internal struct Part { public Mesh Mesh; public int[] MatIds; }

    // Mesh container: "FMSH", then named parts with vertices, normals, uvs and submeshes.
    private static Dictionary<string, Part> LoadMeshes(byte[] data)
    {
        var result = new Dictionary<string, Part>();
        using var br = new BinaryReader(new MemoryStream(data));
        // The layout, read little-endian, is: the tag, a part count, then for each part a
        // length-prefixed UTF-8 name, a vertex count n, n positions, n normals, n UVs, and a
        // submesh count. Each submesh gives a material id, an index count and its indices.
        if (new string(br.ReadChars(4)) != "FMSH") throw new Exception("Bad mesh data");
        int count = br.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            // The name length is read first and then used as the byte count for the name.
            var name = Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
            int n = br.ReadInt32();
            var vertices = new Vector3[n];
            var normals = new Vector3[n];
            var uv = new Vector2[n];
            for (int j = 0; j < n; j++) vertices[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            for (int j = 0; j < n; j++) normals[j] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            for (int j = 0; j < n; j++) uv[j] = new Vector2(br.ReadSingle(), br.ReadSingle());

            int submeshCount = br.ReadInt32();
            var mesh = new Mesh { name = "Huissier " + name, vertices = vertices, normals = normals, uv = uv,
                                  subMeshCount = submeshCount };
            var ids = new int[submeshCount];
            for (int s = 0; s < submeshCount; s++)
            {
                ids[s] = br.ReadInt32();
                int tn = br.ReadInt32();
                var tris = new int[tn];
                for (int j = 0; j < tn; j++) tris[j] = br.ReadInt32();
                // Triangles are set per submesh after subMeshCount is set, so index s is already
                // valid.
                mesh.SetTriangles(tris, s);
            }
            // Bounds and tangents are computed only after every submesh's triangles are in place.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // If two parts share a name, the later one replaces the earlier.
            result[name] = new Part { Mesh = mesh, MatIds = ids };
        }
        return result;
    }
}
