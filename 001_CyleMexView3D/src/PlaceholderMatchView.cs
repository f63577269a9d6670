/*
 * Draws the simulation's world in 3D with Unity objects. Init builds the rig once: a main camera
 * with an overlay camera for screen effects, a sun, flat ambient light, a ground sprite, a relief
 * mesh, particle fields, fog and shared materials. ShowArena paints the ground and loads scenery.
 * Each Present then keeps one Stand per simulation entity id, draws them, advances effects, fog
 * and the death ring, and places the camera last. Handle turns simulation events into effects
 * immediately, or queues hits and deaths for the next Present. The model libraries follow the
 * package whose art is shown, and switching packages drops everything built from them; Dispose
 * tears it all down and restores the ambient light.
 */
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyleMex.View3D
{
    /// <summary>
    /// The visual world of the 3D game: the same simulation, standing up.
    /// The arena painting on the ground, a model (or a cylinder and nose) for
    /// each fighter, and a camera looking across the field at an angle.
    /// </summary>
    public sealed class PlaceholderMatchView : IMatchView, IWorldPointer, System.IDisposable
    {
        /// <summary>
        /// Narrow, so the camera is far away and the simulation's own flat
        /// distances read as seen.
        /// </summary>
        const float FieldOfView = 40f;

        /// <summary>
        /// World units per simulation pixel.
        /// </summary>
        const float FlatLift = 0.01f;

        /// <summary>
        /// Opacity of the shadow under an entity that is drawn and, for a fighter, also reported
        /// visible.
        /// </summary>
        const float ShadowAlpha = 0.3f;

        /// <summary>
        /// Opacity used instead of ShadowAlpha for a stealth-veiled fighter, or for a drawn fighter
        /// whose IsVisible is false.
        /// </summary>
        const float StealthShadowAlpha = 0.025f;

        /// <summary>
        /// The pixel size of labels and combat numbers, and the gap between a
        /// label and what it stands on.
        /// </summary>
        const float LabelHeight = 16f;
        /// <summary>
        /// Base height of a combat number before CombatNumbers.Scale enlarges it. NewShadow also
        /// passes it as the size of the shadow sprite.
        /// </summary>
        const float NumberHeight = 19f;
        /// <summary>
        /// Added to a nameplate's height, or used alone, as the upward offset at which a tick label
        /// is placed.
        /// </summary>
        const float LabelGap = 4f;

        /// <summary>
        /// Services taken from Init; assets is also read later by the packageText lambda.
        /// </summary>
        CyleMex.Presentation.AssetService assets;
        ISoundPlayer sounds;
        ContentDatabase content;
        /// <summary>
        /// Three particle fields created in Init: blood is flat and stays when stopped, smoke dies
        /// when stopped, and sparks fade.
        /// </summary>
        BloodField blood;
        BloodField smoke;
        BloodField sparks;
        /// <summary>
        /// Lean in degrees at a squash amount of 0.26. Squash computes 16 × a / 0.26, so a = 0.13
        /// leans 8 degrees.
        /// </summary>
        const float SquashLean = 16f;
        /// <summary>
        /// Debug drawing and the fog layer, both parented under root in Init.
        /// </summary>
        DebugOverlay debug;
        FogLayer fog;

        /// <summary>
        /// The height the fog is drawn at over the floor, and the layers of its
        /// light and dark parts.
        /// </summary>
        const float FogHeight = 0.001f;
        const float FogLightLayer = 0.815f;
        const float FogDarkLayer = 0.81f;

        /// <summary>
        /// Parent of every object this view creates, so destroying it in Dispose removes the
        /// cameras, sun, ground, relief, entities and effects together.
        /// </summary>
        GameObject root;
        /// <summary>
        /// Parent of each Stand's root object.
        /// </summary>
        Transform entityRoot;
        Camera cam;
        /// <summary>
        /// Flat ground sprite, shown only when there is a painting but no relief.
        /// </summary>
        SpriteRenderer ground;
        /// <summary>
        /// Relief renderer and its mesh. ShowRelief builds reliefMesh and fogFloor, and ClearRelief
        /// destroys them.
        /// </summary>
        MeshRenderer relief;
        MeshFilter reliefFilter;
        Material reliefMaterial;
        Mesh reliefMesh;
        Mesh fogFloor;

        /// <summary>
        /// The step of the fog's rings while the arena has relief under it.
        /// </summary>
        const float FogRingStep = 100f;
        /// <summary>
        /// The sun's facing is read in ShowRelief to shade the relief mesh, so the relief keeps the
        /// shading of the sun's rotation at build time.
        /// </summary>
        Light sun;
        /// <summary>
        /// Materials made in Init and shared by every solid and rig. They are not under root, so
        /// Dispose destroys them one by one.
        /// </summary>
        Material bodyMaterial;
        Material seeThroughMaterial;
        Material fadedMaterial;
        DeathRingView deathRing;
        ScreenEffects screenEffects;
        /// <summary>
        /// Id of the shown arena, or null while idle. UsePackageModels reloads scenery only when it
        /// is set, and NewStand uses it for arena-specific models.
        /// </summary>
        string arenaId;
        Transform decorRoot;
        /// <summary>
        /// Cached shader property id for the colour that the fallback bodies receive through the
        /// property block.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Runs at subsystem registration, before any scene loads. It registers under the key
            // "3d" a factory that builds a new view on each call.
            MatchViews.Register("3d", "3D (in development)", () => new PlaceholderMatchView(), false, 10);
        }

        /// <summary>
        /// Built once in Init: a cylinder for the fallback body, a box for its nose, and a sphere
        /// handed to each FighterRig.
        /// </summary>
        Mesh bodyMesh;
        Mesh noseMesh;
        Mesh starMesh;
        /// <summary>
        /// Supplies the camera pitch read by PlaceCamera, the nameplate lift and Update each
        /// Present.
        /// </summary>
        CameraTilt tilt;
        /// <summary>
        /// One Stand per entity id seen in the last Present. An entry is dropped when its id is
        /// missing from a frame or now maps to a different Entity object.
        /// </summary>
        readonly Dictionary<int, Stand> stands = new Dictionary<int, Stand>();
        /// <summary>
        /// Scratch collections cleared and refilled on each Present instead of being allocated.
        /// </summary>
        readonly HashSet<int> seen = new HashSet<int>();
        readonly List<int> stale = new List<int>();
        /// <summary>
        /// A single property block, refilled with each fallback body's team colour before it is
        /// applied to that body's renderers.
        /// </summary>
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// Fighters look up models by definition id or by a look's model name. Actors serve decor
        /// and other entities, statuses serve overlays and saddle lift, and effects serve effect
        /// events.
        /// </summary>
        readonly ModelLibrary models = new ModelLibrary("Fighters");
        readonly ModelLibrary actorModels = new ModelLibrary("Actors");
        readonly ModelLibrary statusModels = new ModelLibrary("Statuses");
        readonly ModelLibrary effectModels = new ModelLibrary("Effects");
        /// <summary>
        /// Death bursts wait here until they have aged two ticks, then spray and are removed in
        /// StepEffects.
        /// </summary>
        readonly List<DeathBurst> bursts = new List<DeathBurst>();
        /// <summary>
        /// Live effect models and floating texts. Each stays until its lifetime runs out,
        /// ClearEffects or ClearPersistentEffects drops it, or a newer combat number from the same
        /// source replaces it.
        /// </summary>
        readonly List<EffectModel> effects = new List<EffectModel>();
        readonly List<FloatingText> texts = new List<FloatingText>();
        /// <summary>
        /// Scratch set used by DrawStatuses to tell which status definitions were shown this frame.
        /// </summary>
        readonly HashSet<StatusDef> shownStatuses = new HashSet<StatusDef>();
        /// <summary>
        /// Filled by Handle between frames, then consumed and cleared by Blows at the start of
        /// Present.
        /// </summary>
        readonly List<SimEvent> hits = new List<SimEvent>();
        readonly List<SimEvent> deaths = new List<SimEvent>();
        readonly CameraFollow follow = new CameraFollow();
        /// <summary>
        /// The arena background's scale. ShowRelief uses it to size the relief and map it back onto
        /// the painting.
        /// </summary>
        Vector2 groundScale = Vector2.one;
        /// <summary>
        /// Starts empty, so BuildDecor draws nothing and NewStand finds no scenery model until
        /// Scenery.Load replaces it.
        /// </summary>
        Scenery scenery = new Scenery();
        /// <summary>
        /// The default backdrop colour. ShowArena restores it when an arena gives no usable clear
        /// colour.
        /// </summary>
        Color clear = new Color(0.49411765f, 0.68235296f, 0.7058824f);

        /// <summary>
        /// Ambient settings found at Init, written back in Dispose.
        /// </summary>
        AmbientMode savedAmbientMode;
        Color savedAmbientLight;

        // The package whose models the libraries answer from, so a new one empties
        // them. Zero is the built-in content.
        GameCommons.CustomContent.Hash32 packageModels;
        /// <summary>
        /// Set in Init. It reads a package file through assets and gives null when the file is
        /// missing.
        /// </summary>
        System.Func<string, string> packageText;

        /// <summary>
        /// The model files are served from the package being played, like every
        /// other art file, but only once that package's art is the one shown.
        /// </summary>
        void UsePackageModels(bool arena)
        {
            // The package hash counts only when a package is loaded and its hash equals the art
            // assets currently shows; otherwise the default, zero hash is used, which stands for
            // built-in content.
            PackageSnapshot held = content?.Package;
            GameCommons.CustomContent.Hash32 held2 = held != null && assets != null && assets.ShownArt == held.Hash
                ? held.Hash : default;
            // Nothing changes when the same package is asked for again, so repeated calls from
            // Present keep everything already built.
            if (held2 == packageModels) return;
            packageModels = held2;
            // Stands, effect models and decor were built from the old libraries, so they are
            // dropped before the libraries switch. The next Present rebuilds the stands.
            ClearEntities();
            ClearEffectModels();
            ClearDecor();
            // The built-in content gets no package reader.
            System.Func<string, string> use = held2.IsZero ? null : packageText;
            models.UsePackage(held2, use);
            actorModels.UsePackage(held2, use);
            statusModels.UsePackage(held2, use);
            effectModels.UsePackage(held2, use);
            // ShowArena passes false because it loads scenery itself right after. While idle there
            // is no arena to rebuild.
            if (!arena || arenaId == null) return;
            // Scenery, decor and relief are rebuilt so they come from the new package's files.
            scenery = Scenery.Load(arenaId, use);
            BuildDecor();
            ShowRelief();
        }

        /// <summary>
        /// Each assignment re-checks which package's models to use, and may rebuild the arena's
        /// scenery.
        /// </summary>
        public ContentDatabase Content { set { content = value; UsePackageModels(true); } }

        public void Init(ViewServices services, Transform parent)
        {
            assets = services.Assets;
            sounds = services.Sounds;
            // The lambda reads assets each time it is called, and returns null when the package
            // has no text at that path.
            packageText = p => assets.TryGetPackageText(p, out string t) ? t : null;

            root = new GameObject("View 3D");
            root.transform.SetParent(parent, false);
            tilt = new CameraTilt(root);

            GameObject camObject = new GameObject("Camera");
            camObject.transform.SetParent(root.transform, false);
            cam = camObject.AddComponent<Camera>();
            // The main camera's mask has every layer bit except the highest, and the overlay's
            // int.MinValue has only that bit. Each layer is therefore drawn by exactly one of the
            // two cameras.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = clear;
            cam.fieldOfView = FieldOfView;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 500f;
            cam.cullingMask = int.MaxValue;

            // The screen effects are drawn after the world by a second camera
            // that sees only the top layer.
            GameObject overlayObject = new GameObject("Overlay Camera");
            overlayObject.transform.SetParent(camObject.transform, false);
            Camera overlayCamera = overlayObject.AddComponent<Camera>();
            // Clearing only depth keeps the main image underneath. A depth one higher makes the
            // overlay render after the main camera, and parenting it to the main camera makes it
            // follow every move.
            overlayCamera.clearFlags = CameraClearFlags.Depth;
            overlayCamera.cullingMask = int.MinValue;
            overlayCamera.depth = cam.depth + 1f;
            overlayCamera.fieldOfView = FieldOfView;
            overlayCamera.nearClipPlane = cam.nearClipPlane;
            overlayCamera.farClipPlane = cam.farClipPlane;
            screenEffects = new ScreenEffects(overlayCamera, assets);

            sun = new GameObject("Sun").AddComponent<Light>();
            sun.transform.SetParent(root.transform, false);
            sun.type = LightType.Directional;
            sun.color = new Color(1f, 0.96f, 0.9f);
            sun.intensity = 0.85f;
            // Pitched 50 degrees down and turned -30 degrees; ShowRelief's shading depends on
            // this.
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // A flat, cool ambient keeps the sides the sun does not reach
            // readable. What was there before is put back on Dispose.
            savedAmbientMode = RenderSettings.ambientMode;
            savedAmbientLight = RenderSettings.ambientLight;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.55f);

            // The sprite is assigned in ShowArena. Until then the ground has nothing to draw.
            ground = new GameObject("Ground").AddComponent<SpriteRenderer>();
            ground.transform.SetParent(root.transform, false);

            // The relief: the arena painting laid over the terrain's mesh,
            // casting and receiving no shadows.
            GameObject reliefObject = new GameObject("Relief");
            reliefObject.transform.SetParent(root.transform, false);
            reliefFilter = reliefObject.AddComponent<MeshFilter>();
            relief = reliefObject.AddComponent<MeshRenderer>();
            relief.shadowCastingMode = ShadowCastingMode.Off;
            relief.receiveShadows = false;
            // The terrain shader where it is supported, plain unlit texture otherwise.
            Shader terrain = Resources.Load<Shader>("NQTerrain");
            reliefMaterial = new Material(terrain != null && terrain.isSupported
                ? terrain : Shader.Find("Unlit/Texture"));
            relief.sharedMaterial = reliefMaterial;
            // Stays hidden until ShowRelief finds terrain under a painted arena.
            reliefObject.SetActive(false);

            entityRoot = new GameObject("Entities").transform;
            entityRoot.SetParent(root.transform, false);
            // All three fields draw with the same plain white texture, and the colour comes from
            // each spray.
            blood = BloodField.Create(root.transform, "Blood", assets.Texture("DEBUG/white"), 6000,
                Space3D.FlatOrder(0.8f),
                dieWhenStopped: false, flat: true, fade: false);
            smoke = BloodField.Create(root.transform, "Smoke", assets.Texture("DEBUG/white"), 1500,
                Space3D.FlatOrder(0.79f), dieWhenStopped: true, flat: false, fade: false);
            sparks = BloodField.Create(root.transform, "Sparks", assets.Texture("DEBUG/white"), 1500,
                Space3D.FlatOrder(0.25f), dieWhenStopped: false, flat: false, fade: true);

            debug = new DebugOverlay(root.transform, assets);

            // The fog over the floor.
            fog = new FogLayer(root.transform, true);

            // A lit diffuse material for bodies, rigs and decor, lit by the sun and the flat
            // ambient.
            bodyMaterial = new Material(Shader.Find("Legacy Shaders/Diffuse"));
            // See-through, for what stands behind something; the sprite shader
            // where that one is not supported.
            Shader shader = Resources.Load<Shader>("NQSeeThrough");
            seeThroughMaterial = new Material(
                shader != null && shader.isSupported ? shader : Shader.Find("Sprites/Default"));
            // Half-transparent, for a fighter's model.
            Shader fadedShader = Resources.Load<Shader>("NQFaded");
            fadedMaterial = new Material(fadedShader != null && fadedShader.isSupported
                ? fadedShader : Shader.Find("Sprites/Default"));

            // The death ring draws with the see-through material.
            deathRing = new DeathRingView(root.transform, seeThroughMaterial);

            bodyMesh = Meshes.Cylinder(16);
            noseMesh = Meshes.Box();
            starMesh = Meshes.Sphere(12, 8);
        }

        void ShowRelief()
        {
            // Clearing first destroys any earlier meshes and unsets Space3D.Ground before a new
            // relief is decided.
            ClearRelief();
            Terrain reliefData = scenery.Terrain;
            Sprite sprite = ground.sprite;
            // A relief needs both terrain data and a painting to lay over it.
            bool withRelief = reliefData != null && sprite != null;
            // Exactly one of the flat sprite and the relief is shown when there is a painting, and
            // neither is shown without one.
            ground.gameObject.SetActive(sprite != null && !withRelief);
            if (!withRelief) return;
            Texture2D painting = sprite.texture;
            Rect rect = sprite.textureRect;
            Vector2 gs = groundScale;
            // The relief spans the painting's pixel rect times the background scale: a 1024×768
            // rect at scale (2, 2) gives 2048×1536.
            Vector2 size = new Vector2(rect.width * gs.x, rect.height * gs.y);
            // The direction towards the sun, for the relief's shading.
            Vector3 toSun = -sun.transform.forward;
            // The lambda maps a point of the relief back to texture coordinates. It undoes the
            // scale, adds the rect's x, and counts y down from the rect's top, so (0, 0) lands on
            // the rect's top-left corner.
            reliefMesh = reliefData.Mesh(Vector2.zero, size,
                p => new Vector2((rect.x + p.x / gs.x) / painting.width,
                                 (rect.yMax - p.y / gs.y) / painting.height),
                toSun, 0f, 0f);
            // A second mesh from the same terrain, with no texture mapping, raised by FogHeight
            // for the fog to follow.
            fogFloor = reliefData.Mesh(Vector2.zero, size, null, toSun, 6000f, FogHeight);
            reliefFilter.sharedMesh = reliefMesh;
            reliefMaterial.mainTexture = painting;
            relief.gameObject.SetActive(true);
            // The fog follows the relief's floor while it is shown.
            fog.UseFloor(fogFloor);
            // A shared static that GroundUnder, Above and the fog's ring step in Present all read.
            Space3D.Ground = reliefData;
        }

        void ClearRelief()
        {
            // Space3D.Ground is reset only when this view's relief mesh exists.
            if (reliefMesh != null) Space3D.Ground = null;
            fog.UseFloor(null);
            relief.gameObject.SetActive(false);
            reliefFilter.sharedMesh = null;
            if (reliefMesh != null) Object.Destroy(reliefMesh);
            if (fogFloor != null) Object.Destroy(fogFloor);
            // Nulling both lets the next ShowRelief or ClearRelief skip what is gone.
            reliefMesh = fogFloor = null;
        }

        void ClearDecor()
        {
            if (decorRoot != null) Object.Destroy(decorRoot.gameObject);
            decorRoot = null;
        }

        public void ShowArena(ArenaJson arena)
        {
            // A match was never necessarily preceded by the lobby, so make sure this
            // is the package's own art before building the decor out of it.
            UsePackageModels(false);
            arenaId = arena.id;
            // Scenery files are read from the package only while a package's models are in use.
            scenery = Scenery.Load(arena.id, packageModels.IsZero ? null : packageText);
            // Entities and effects of the previous arena are dropped before the new ground is set.
            ClearEntities();
            ClearEffects();

            Vector2 scale = arena.BackgroundScale;
            ground.sprite = assets.Whole(assets.Variant(arena.background, "Ground"), Vector2.zero);
            ground.transform.position = Space3D.ToWorld(Vector2.zero, 0f);
            // The sprite is laid flat, and FlatLift turns simulation pixels into world units: a
            // background scale of 2 gives a local scale of 0.02.
            ground.transform.rotation = Space3D.FlatSprite(Mathf.PI / 2f);
            ground.transform.localScale = new Vector3(scale.x, scale.y, 1f) * FlatLift;
            ground.sortingOrder = Space3D.FlatOrder(0.9f);
            // Must be stored before ShowRelief, which sizes and maps the relief with it.
            groundScale = scale;
            ShowRelief();

            // At least three entries are needed; any fourth is ignored, and a shorter or missing
            // array falls back to the default colour.
            clear = arena.clearColor != null && arena.clearColor.Length >= 3
                ? new Color(arena.clearColor[0], arena.clearColor[1], arena.clearColor[2])
                : new Color(0.49411765f, 0.68235296f, 0.7058824f);
            cam.backgroundColor = clear;
            follow.Zoom = arena.zoom;

            BuildDecor();
        }

        void BuildDecor()
        {
            ClearDecor();
            // With no decor, decorRoot stays null, which ClearDecor allows.
            if (scenery.Decor.Count == 0) return;
            decorRoot = new GameObject("Decor").transform;
            decorRoot.SetParent(root.transform, false);
            foreach ((string id, Vector2 at, float heading, float size, float elevation) in scenery.Decor)
            {
                Model3D actor = actorModels.Get(id);
                // Decor whose id has no actor model is skipped without notice.
                if (actor == null) continue;
                ActorRig scene = new ActorRig(actor, bodyMaterial, seeThroughMaterial, decorRoot, id);
                // Each decor rig is parented under decorRoot, so ClearDecor removes all of them at
                // once.
                scene.PlaceDecor(Space3D.ToWorld(at), heading, size, elevation);
            }
        }

        public void ShowIdle(Color backdrop)
        {
            ClearEntities();
            ClearEffects();
            ClearDecor();
            // With no arena id, a later package switch loads no scenery for this idle screen.
            arenaId = null;
            ClearRelief();
            ground.gameObject.SetActive(false);
            // No fog without an arena under it.
            fog.Hide();
            cam.backgroundColor = backdrop;
        }

        public void Present(ViewFrame frame)
        {
            // A match can begin after the lobby has already been shown, in which
            // case ShowArena was too early and is the one that has to notice.
            UsePackageModels(true);
            // A ghost world tints the ground red, and the relief copies the same tint.
            ground.color = frame.GhostWorld ? Color.red : Color.white;
            reliefMaterial.color = ground.color;
            // Runs before the stands are reconciled, so squash kicks land on the stands kept from
            // the previous frame.
            Blows(frame);

            seen.Clear();
            foreach (Entity e in frame.World.AllEntities())
            {
                seen.Add(e.Id);
                // The same id on a different Entity object gets a fresh stand, because the held
                // one was built for the old entity.
                if (stands.TryGetValue(e.Id, out Stand held) && !ReferenceEquals(held.Entity, e))
                {
                    Object.Destroy(held.Root);
                    stands.Remove(e.Id);
                    held = null;
                }
                if (held == null)
                {
                    held = NewStand(e);
                    stands[e.Id] = held;
                }
                Draw(held, frame);
            }

            // Stale ids are collected first because the dictionary cannot be changed while its
            // keys are enumerated.
            stale.Clear();
            foreach (int id in stands.Keys)
                if (!seen.Contains(id)) stale.Add(id);
            foreach (int id in stale)
            {
                Object.Destroy(stands[id].Root);
                stands.Remove(id);
            }

            StepEffects(frame);

            // Rings step by FogRingStep only while a relief is set; otherwise the step passed is
            // zero.
            fog.Draw(frame, p => Space3D.ToWorld(p, FogHeight), Space3D.FlatOrder(FogLightLayer), Space3D.FlatOrder(FogDarkLayer),
                Space3D.Ground != null ? FogRingStep : 0f);
            deathRing.Draw(frame.World);

            // The tilt and follow state are advanced before PlaceCamera, and the debug and screen
            // effects are drawn after it so they see this frame's camera.
            tilt.Update(frame.FrameTicks);
            follow.ShakeScale = frame.ShakeScale;
            CameraIntent intent = frame.Camera;
            // Besides the frame's intent, the follow reads the mouse wheel, pointer and screen
            // size directly from Input and Screen.
            follow.Follow(in intent, frame.FrameTicks,
                Input.mouseScrollDelta.y, Input.mousePosition,
                new Vector2(Screen.width, Screen.height));
            PlaceCamera();

            debug.Render(frame, cam);
            screenEffects.Draw(frame, cam);
        }

        Stand NewStand(Entity e)
        {
            Stand stand = new Stand
            {
                Entity = e,
                Look = LookHints.Read((Dictionary<string, object>)e.Definition.ViewHints),
                Root = new GameObject(e.ToString())
            };
            stand.Root.transform.SetParent(entityRoot, false);
            // Every stand gets a flat sprite card, which is hidden when a model stands in for it.
            stand.Flat = new GameObject("Flat").AddComponent<SpriteRenderer>();
            stand.Flat.transform.SetParent(stand.Root.transform, false);
            if (e is Fighter)
            {
                // A fighter model is looked up first by definition id, then by the model named in
                // its look.
                Model3D rig = models.Get(e.Definition.Id)
                    ?? (stand.Look.Model != null ? models.Get(stand.Look.Model) : null);
                if (rig != null)
                {
                    stand.Rig = new FighterRig(rig, bodyMaterial, fadedMaterial, starMesh,
                        stand.Root.transform, "Model");
                    stand.Flat.gameObject.SetActive(false);
                }
                else
                {
                    // Without a model, a fighter gets a cylinder with a small box nose set forward
                    // at +z on its upper part.
                    Transform trunk = Solid("Body", bodyMesh, stand.Root.transform);
                    Transform nose = Solid("Nose", noseMesh, trunk);
                    nose.localPosition = new Vector3(0f, 0.25f, 0.55f);
                    nose.localScale = new Vector3(0.3f, 0.15f, 0.3f);
                    stand.Body = trunk;
                    stand.BodyRenderers = trunk.GetComponentsInChildren<MeshRenderer>();
                }
                // Every fighter gets a shadow and a nameplate, with or without a model.
                stand.Shadow = NewShadow(stand.Root.transform, e.Id);
                stand.Plate = new Nameplate(stand.Root.transform, assets);
            }
            else
            {
                // The scenery can name a model for any other entity; "none"
                // opts one out entirely.
                Model3D fixture;
                // Lookup order: the model the scenery names for this id and position, then the id
                // with "@" and the arena id, then the plain id.
                string wanted = scenery.ModelFor(e.Definition.Id, e.Position);
                if (wanted == "none") fixture = null;
                else
                {
                    fixture = wanted != null ? actorModels.Get(wanted) : null;
                    // An arena's own model for this entity wins over the general one.
                    if (fixture == null)
                        fixture = arenaId != null
                            ? actorModels.Get(e.Definition.Id + "@" + arenaId)
                            : null;
                    if (fixture == null) fixture = actorModels.Get(e.Definition.Id);
                }
                if (fixture != null)
                {
                    stand.Actor = new ActorRig(fixture, bodyMaterial, seeThroughMaterial, stand.Root.transform, "Model");
                    stand.Flat.gameObject.SetActive(false);
                    // A non-fighter gets a shadow only when its model asks for one. Without a
                    // model it keeps just the flat card.
                    if (fixture.Shadow) stand.Shadow = NewShadow(stand.Root.transform, e.Id);
                }
            }
            return stand;
        }

        SpriteRenderer NewShadow(Transform parent, int id)
        {
            SpriteRenderer shadow = new GameObject("Shadow").AddComponent<SpriteRenderer>();
            shadow.transform.SetParent(parent, false);
            shadow.sprite = assets.Whole("Players/shadow", new Vector2(NumberHeight, NumberHeight));
            shadow.transform.localRotation = Space3D.FlatSprite(Mathf.PI / 2f);
            shadow.transform.localPosition = new Vector3(0f, 0.005f, 0f);
            shadow.sortingOrder = Space3D.FlatOrder(0.6f, id);
            return shadow;
        }

        /// <summary>
        /// The shared mesh and bodyMaterial are only referenced, so destroying the object leaves
        /// them intact.
        /// </summary>
        Transform Solid(string label, Mesh mesh, Transform parent)
        {
            GameObject o = new GameObject(label);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = bodyMaterial;
            return o.transform;
        }

        void Draw(Stand stand, ViewFrame frame)
        {
            Entity e = stand.Entity;
            LookHints look = stand.Look;
            Color ghost = default;
            // ShouldDraw also gives the ghost tint that the models, cards and body colour are
            // multiplied by.
            bool visible = frame.ShouldDraw(e, out ghost);
            // A hidden look with no model of its own is not drawn at all.
            if (look.Hidden && stand.Actor == null) visible = false;
            Vector2 at = frame.Interpolation.Position(e);
            Fighter over = null;
            // The rider is placed RidesOver simulation pixels back along y from the fighter it
            // rides.
            if (stand.Actor != null && frame.RidesOn(e, look, out over))
            {
                // A rider is drawn where the fighter it rides on is drawn.
                at = frame.Interpolation.Position(over) - new Vector2(0f, look.RidesOver);
            }
            // A fighter hidden by stealth still shows its faint shadow where the
            // frame lets it be seen.
            bool veil = !visible && !look.Hidden && e is Fighter
                && stand.Shadow != null && frame.SeesStealthShadow(e, at);
            bool shown = visible || veil;

            // The root is toggled only on change, and a hidden stand stops here with its last
            // pose.
            if (stand.Root.activeSelf != shown) stand.Root.SetActive(shown);
            if (!shown) return;

            float rotation = frame.Interpolation.Rotation(e);
            // Layer fallback order: the look, then the sprite definition, then 0.5.
            float layer = look.Layer ?? e.Definition.Sprite?.Layer ?? 0.5f;
            // Flat cards are lifted by their layer; models stand on the ground.
            stand.Root.transform.position = Space3D.ToWorld(at,
                stand.Rig != null || stand.Actor != null ? 0f : (1f - layer) * FlatLift);
            // The shadow is drawn even under a veil, and DrawShadow fades it for that case.
            if (stand.Shadow != null) DrawShadow(stand, e, at, visible);

            // The model, actor and fallback body show only when the entity is fully visible, so a
            // veiled fighter shows just its shadow.
            if (stand.Rig != null && stand.Rig.Root.activeSelf != visible)
                stand.Rig.Root.SetActive(visible);
            if (stand.Actor != null && stand.Actor.Root.activeSelf != visible)
                stand.Actor.Root.SetActive(visible);
            if (stand.Body != null && stand.Body.gameObject.activeSelf != visible)
                stand.Body.gameObject.SetActive(visible);
            if (!visible)
            {
                stand.Plate?.Hide();
                stand.Label?.Show(false);
                return;
            }

            if (stand.Rig != null)
            {
                Fighter fighter = (Fighter)e;
                int siblingOrder = Space3D.FlatOrder(layer, e.Id);
                // Negative clock ticks never run the clock back. The clock paces the status bob in
                // DrawStatuses.
                stand.Clock += Mathf.Max(0f, frame.ClockTicks);
                stand.Motion.Track(at, rotation, frame.ClockTicks);
                stand.Rig.Apply(fighter, at, rotation, frame.ClockTicks, ghost, look,
                                stand.Flash.Red, siblingOrder);
                // A fighter wearing a lifting status is raised by it, bobbing
                // with its stride.
                bool overlays = frame.ShowsStatusOverlays(true);
                float lift = overlays ? Saddle(fighter) : 0f;
                if (lift > 0f)
                    stand.Rig.Root.transform.position += Vector3.up *
                        (lift * (1f + 0.2f * Mathf.Abs(Mathf.Sin(stand.Rig.Stride)) * stand.Rig.Waddle));
                // The squash uses a unit resting shape on the rig's root after Apply has posed it.
                Squash(stand.Rig.Root.transform, in stand.Squash, Vector3.one);
                DrawStatuses(stand, fighter, rotation, overlays, frame.ClockTicks, siblingOrder);
                // Zero at pitch 0 and the full head radius at pitch 90; at pitch 60 it is half the
                // radius.
                float liftPx = stand.Rig.HeadRadiusWorld * (1f - Mathf.Cos(tilt.Pitch * Mathf.Deg2Rad));
                // The lift goes along the camera's up direction, so the plate clears the head as
                // the camera tilts.
                Vector3 above = stand.Rig.Top + cam.transform.up * liftPx;
                stand.Plate.Draw(fighter, frame, above, cam, stand.Flash.Red);
                DrawLabel(stand, above, stand.Plate.HeightPx + LabelGap);
                // The flash and squash step after this frame has used them, so the next frame sees
                // their advanced state.
                stand.Flash.Step(fighter, frame.ClockTicks);
                stand.Squash.Step(frame.ClockTicks);
            }
            else if (stand.Actor != null)
            {
                stand.Actor.Apply(e, at, rotation, frame.ClockTicks, ghost, look,
                                  Space3D.FlatOrder(layer, e.Id));
                // A rider is raised by the same saddle height as the fighter it rides.
                if (over != null && frame.ShowsStatusOverlays(true))
                    stand.Actor.Root.transform.position += Vector3.up * Saddle(over);
                DrawLabel(stand, stand.Actor.Top, LabelGap);
            }
            else
            {
                // A card's label sits 30 × size above the root, so a size of 2 gives 60.
                DrawLabel(stand, stand.Root.transform.position,
                    30f * e.FinalSizeMultiplier);
                SpriteRenderer card = stand.Flat;
                if (!string.IsNullOrEmpty(look.ShapeSprite))
                {
                    // A shape sprite is stretched to the entity's width and length: a
                    // 64-pixel-wide sprite for a width of 32 scales x by 0.5 × 0.01. It is drawn
                    // at 70% of its body alpha.
                    card.sprite = assets.Whole(look.ShapeSprite);
                    Vector2 px = card.sprite != null ? card.sprite.rect.size : Vector2.one;
                    card.transform.rotation = Space3D.Lie(at) *
                        Space3D.FlatSprite(rotation + Mathf.PI / 2f);
                    card.transform.localScale = new Vector3(e.Width / px.x, e.Length / px.y, 1f)
                        * FlatLift;
                    Color c = EntityLook.Body(e, ghost, look, 0f);
                    c.a *= 0.7f;
                    card.color = c;
                }
                else
                {
                    // Otherwise the card shows the sprite sheet's frame at the entity's column and
                    // row, or nothing without a sprite.
                    card.sprite = e.Definition.Sprite != null ? assets.Frame(e.Definition.Sprite,
                        e.FrameCol, e.FrameRow) : null;
                    float size = e.FinalSizeMultiplier * e.VisualScale * FlatLift;
                    card.transform.rotation = Space3D.Lie(at) *
                        Space3D.FlatSprite(rotation, e.SpriteSpin);
                    card.transform.localScale = new Vector3(size * look.Scale.x, size * look.Scale.y, 1f);
                    card.color = EntityLook.Body(e, ghost, look, 0f);
                }
                card.sortingOrder = Space3D.FlatOrder(layer, e.Id);

                // Only fallback fighters have a Body, since non-fighters without a model also
                // reach this branch with no Body.
                if (stand.Body != null)
                {
                    // A size of 1.333 gives a body scale of 1. A size of 2 gives 1.5, so the body
                    // is scaled 1.2 high and centred 0.6 up.
                    float bodyScale = e.FinalSizeMultiplier / 1.333f;
                    stand.Body.localScale = new Vector3(0.35f, 0.8f, 0.35f) * bodyScale;
                    stand.Body.localPosition = new Vector3(0f, 0.4f * bodyScale, 0f);
                    stand.Body.rotation = Quaternion.Euler(0f, Space3D.Yaw(rotation), 0f);
                    Squash(stand.Body, in stand.Squash, new Vector3(0.35f, 0.8f, 0.35f) * bodyScale);

                    // Team colour times ghost tint, with alpha forced to 1.
                    Color line = TeamColors.Swatch(e.Team) * ghost;
                    block.SetColor(ColorId, new Color(line.r, line.g, line.b, 1f));
                    foreach (MeshRenderer r in stand.BodyRenderers) r.SetPropertyBlock(block);

                    Fighter fighter = (Fighter)e;
                    // The plate sits 0.8 × bodyScale above the root, the height the body is scaled
                    // to.
                    Vector3 above = stand.Root.transform.position +
                                    Vector3.up * (0.8f * bodyScale);
                    stand.Plate.Draw(fighter, frame, above, cam, stand.Flash.Red);
                    DrawLabel(stand, above, stand.Plate.HeightPx + LabelGap);
                    stand.Flash.Step(fighter, frame.ClockTicks);
                    stand.Squash.Step(frame.ClockTicks);
                }
            }
        }

        void DrawLabel(Stand stand, Vector3 at, float upPx)
        {
            Entity e = stand.Entity;
            // An empty tick label hides any label that exists and creates none.
            if (string.IsNullOrEmpty(e.TickLabel))
            {
                stand.Label?.Show(false);
                return;
            }
            // The label object is made on the first non-empty label and reused after that.
            stand.Label ??= new WorldText(stand.Root.transform, assets, "Label",
                LabelHeight, TextAnchor.LowerCenter, false);
            stand.Label.Show(true);
            stand.Label.Set(e.TickLabel, e.TickLabelColor, Space3D.FlatOrder(0.15f, e.Id));
            stand.Label.Place(at, new Vector2(0f, upPx), cam);
        }

        void DrawShadow(Stand stand, Entity e, Vector2 at, bool visible)
        {
            stand.Shadow.transform.rotation = Space3D.Lie(at) * Space3D.FlatSprite(Mathf.PI / 2f);
            // A fighter's shadow follows its size: 24.2 × size × visual scale / 38. Size 1 gives
            // about 0.637 before FlatLift, with y at 90% of x.
            float offset = (e is Fighter
                    ? 24.2f * e.FinalSizeMultiplier * e.VisualScale
                    : ActorRig.Footprint(e)) / 38f;
            stand.Shadow.transform.localScale =
                new Vector3(offset, offset * 0.9f, 1f) * FlatLift;
            // Full shadow opacity needs a drawn entity and, for a fighter, IsVisible. The result
            // is scaled by the entity's VisualAlpha.
            float alpha = visible && (!(e is Fighter fighter) || fighter.IsVisible)
                ? ShadowAlpha
                : StealthShadowAlpha;
            stand.Shadow.color = new Color(1f, 1f, 1f, alpha * e.VisualAlpha);
        }

        /// <summary>
        /// The camera comes from the point on the field the simulation is
        /// pointed at, back along its own line of sight far enough that what
        /// the top-down view shows fills the height at this field of view.
        /// </summary>
        void PlaceCamera()
        {
            Vector3 anchor = Space3D.ToWorld(follow.Position + follow.ShakeOffset);
            float pitch = tilt.Pitch * Mathf.Deg2Rad;
            // Sin(pitch) shortens the distance as the camera tilts. At pitch 90 on a 1080-pixel
            // screen it is 10.8 / (2 × tan 20°), about 14.8.
            float distance = Screen.height * FlatLift * Mathf.Sin(pitch)
                             / (2f * Mathf.Tan((FieldOfView / 2f) * Mathf.Deg2Rad));
            cam.transform.rotation = Quaternion.Euler(tilt.Pitch, follow.Spin * Mathf.Rad2Deg, 0f);
            // Zoom divides the distance, so a zoom of 2 halves it. The 0.05 floor keeps a zero
            // zoom from dividing by zero.
            cam.transform.position = anchor - cam.transform.forward * (distance / Mathf.Max(0.05f, follow.SmoothZoom));
        }

        void ClearEntities()
        {
            // Destroying each root also removes its rigs, plate, label and status rigs, which are
            // all parented under it.
            foreach (Stand stand in stands.Values) Object.Destroy(stand.Root);
            stands.Clear();
        }

        /// <summary>
        /// How far a fighter is raised by what it wears, in world units: each
        /// status model's own lift, scaled by the status and the fighter's size.
        /// Zero for a fighter nothing lifting is put on.
        /// </summary>
        /// <returns>The lift of the tallest saddle.</returns>
        float Saddle(Fighter f)
        {
            float lift = 0f;
            foreach (StatusInstance status in f.Statuses)
            {
                // Expired statuses and those without a lifting model add nothing.
                if (status.Expired) continue;
                Model3D hat = statusModels.Get(status.Def.Id);
                if (hat != null && hat.Lift > 0f)
                    lift = Mathf.Max(lift, hat.Lift * status.Def.OverlayScale
                        * f.FinalSizeMultiplier * f.VisualScale * FlatLift);
            }
            return lift;
        }

        void DrawStatuses(Stand stand, Fighter f, float rotation, bool show, float ticks, int order)
        {
            // Each status definition gets one rig, made the first time it is shown and kept on the
            // stand. Rigs not shown this frame are hidden below, not destroyed.
            shownStatuses.Clear();
            if (show)
            {
                foreach (StatusInstance status in f.Statuses)
                {
                    // A second instance of the same definition is skipped, so stacked statuses
                    // show one overlay.
                    if (status.Expired || shownStatuses.Contains(status.Def)) continue;
                    Model3D over = statusModels.Get(status.Def.Id);
                    if (over == null) continue;
                    stand.StatusRigs ??= new Dictionary<StatusDef, ActorRig>();
                    if (!stand.StatusRigs.TryGetValue(status.Def, out ActorRig rig))
                    {
                        rig = new ActorRig(over, bodyMaterial, seeThroughMaterial,
                            stand.Rig.Root.transform, "Status " + status.Def.Id);
                        stand.StatusRigs[status.Def] = rig;
                    }
                    shownStatuses.Add(status.Def);

                    float head = stand.Rig.HeadRadiusWorld;
                    // Bobs by 12% of the head radius, with a period of 2π / 0.08, about 78.5 ticks
                    // of the stand's clock.
                    float bob = 0.12f * head * Mathf.Sin(stand.Clock * 0.08f);
                    float spin = rotation;
                    float scale = head;
                    Vector3 at;
                    switch (over.Anchor)
                    {
                        case "head": at = stand.Rig.HeadCentre + Vector3.up * bob; break;
                        case "top": at = stand.Rig.Top + Vector3.up * bob; break;
                        // Any other anchor places the overlay at the feet, turned with the
                        // movement heading when the status asks for it, and scaled by size and the
                        // model's pixels per unit with a floor of FlatLift.
                        default:
                            at = stand.Root.transform.position;
                            spin = status.Def.OverlayFollowsMovement ? stand.Motion.Heading : rotation;
                            scale = FlatLift * f.FinalSizeMultiplier * f.VisualScale
                                    * status.Def.OverlayScale
                                    * Mathf.Max(FlatLift, over.PixelsPerUnit);
                            break;
                    }
                    rig.Place(f.Team, at, spin, scale, ticks,
                        new Color(1f, 1f, 1f, status.Def.OverlayAlpha), order);
                    // A lifting model placed at the feet waddles along with the
                    // fighter's stride.
                    if (over.Lift > 0f && over.Anchor is not ("head" or "top"))
                        rig.Waddle(stand.Rig.Waddle, stand.Rig.Stride,
                            over.Lift * status.Def.OverlayScale * f.FinalSizeMultiplier
                            * f.VisualScale * FlatLift);
                }
            }
            // This also hides every status rig when overlays are off, because nothing was added to
            // shownStatuses.
            if (stand.StatusRigs == null) return;
            foreach (KeyValuePair<StatusDef, ActorRig> kv in stand.StatusRigs)
            {
                bool show2 = shownStatuses.Contains(kv.Key);
                if (kv.Value.Root.activeSelf != show2) kv.Value.Root.SetActive(show2);
            }
        }

        public void Handle(SimEvent e)
        {
            switch (e.Type)
            {
                case SimEventType.HitBlood:
                    // The blood rises from the height of a body whose size is the event's B.
                    blood.Spray(e.Position, e.Direction, e.A, e.B, e.Team,
                        BodyHeight(e.B));
                    break;
                case SimEventType.SmokeTrail:
                    smoke.Puff(e.Position, e.Direction, e.A);
                    break;
                case SimEventType.CombatNumber:
                    CombatNumber(e);
                    break;
                case SimEventType.Death:
                    // Every death is queued for a camera shake in Blows, with or without a burst.
                    deaths.Add(e);
                    // A death whose effect is of type "deathBurst" is deferred as a burst, with a
                    // scale of 1 when B is not positive. Any other death effect spawns at once.
                    if (content != null && !string.IsNullOrEmpty(e.Id) &&
                        content.Effects.TryGetValue(e.Id, out EffectJson burst) &&
                        burst.type == "deathBurst")
                    {
                        bursts.Add(new DeathBurst
                        {
                            Def = burst, Position = e.Position, Rotation = e.A,
                            Scale = e.B <= 0f ? 1f : e.B, Team = e.Team
                        });
                    }
                    else
                    {
                        SpawnEffect(e);
                    }
                    break;
                case SimEventType.Effect:
                    SpawnEffect(e);
                    break;
                case SimEventType.Hit:
                    // Queued until Present.
                    hits.Add(e);
                    break;
            }
        }

        void Blows(ViewFrame frame)
        {
            // Each queued hit needs a target that still exists in this frame's world and that the
            // frame lets be seen.
            foreach (SimEvent queued in hits)
            {
                SimEvent blow = queued;
                Entity target = frame.World.Find(blow.TargetId);
                if (target == null || !frame.SeesBlow(target)) continue;
                // A positive B marks the blow as a ground hit, which changes its strength and
                // sparks.
                bool ground = blow.B > 0f;
                float strength = HitFeel.Strength(blow.A, ground);
                // The squash kick goes only to a stand still holding the same entity object.
                if (stands.TryGetValue(blow.TargetId, out Stand stand) && stand.Entity == target)
                    stand.Squash.Kick(blow.Direction, strength);
                sparks.Sparks(blow.Position, blow.Direction, strength, ground,
                    BodyHeight(target.FinalSizeMultiplier) * 0.8f);
                follow.Shake(HitFeel.Shake(in blow, frame, strength));
            }
            hits.Clear();
            foreach (SimEvent death in deaths)
            {
                SimEvent kill = death;
                // Each death adds its own shake on top of those from the hits.
                follow.Shake(HitFeel.DeathShake(in kill, frame));
            }
            deaths.Clear();
        }

        /// <summary>
        /// A model keeps its own resting shape under the squash: compressed
        /// in height, spread across, and leaning away along the blow.
        /// </summary>
        static void Squash(Transform model, in HitSquash squash, Vector3 shape)
        {
            // An inactive squash restores the resting shape but leaves the rotation as it was.
            if (!squash.Active)
            {
                model.localScale = shape;
                return;
            }
            float a = squash.Amount;
            model.localScale = Vector3.Scale(shape,
                new Vector3(1f + 0.5f * a, 1f - a, 1f + 0.5f * a));
            // The lean is about the ground-plane axis the blow came in along.
            Vector3 onFloor = Space3D.ToWorld(SimMath.Direction(squash.Axis));
            onFloor.y = 0f;
            // An axis with no extent on the floor gives no lean.
            if (onFloor.sqrMagnitude < 1e-8f) return;
            float lean = SquashLean * a / 0.26f;
            // The lean is multiplied on the left, so it tilts about a world-space axis across the
            // blow, on top of the pose already set.
            model.rotation = Quaternion.AngleAxis(lean, Vector3.Cross(Vector3.up, onFloor.normalized))
                             * model.rotation;
        }

        void CombatNumber(SimEvent e)
        {
            // A number from the same source replaces the one already shown, and
            // adds onto it when the two are close enough to merge.
            int amount = (int)e.A;
            // A source id of 0 never merges, so each such number stands alone.
            if (e.EntityId != 0)
            {
                // Walking backwards lets RemoveAt run inside the loop. For example, an old 12 that
                // merges with a new 5 becomes one 17.
                for (int i = texts.Count - 1; i >= 0; i--)
                {
                    if (texts[i].IsNumber && texts[i].SourceId == e.EntityId)
                    {
                        if (CombatNumbers.Merges(texts[i].SpawnedAt, e.Position))
                            amount += texts[i].Amount;
                        Object.Destroy(texts[i].Text.Root);
                        texts.RemoveAt(i);
                    }
                }
            }
            Vector3 anchor;
            float headRadius = 0f;
            // A number goes on the head of a fighter with a model whose stand is active. Otherwise
            // it starts at body height over the event position.
            if (stands.TryGetValue(e.TargetId, out Stand stand) && stand.Rig != null &&
                stand.Root.activeInHierarchy)
            {
                // On top of the figure's head, shifted back by its radius.
                anchor = stand.Rig.Top;
                // Half the base width times size, used as a leftward offset of the text.
                headRadius = stand.Entity.BaseSize.x / 2f * stand.Entity.FinalSizeMultiplier;
            }
            else
            {
                anchor = Space3D.ToWorld(e.Position, BodyHeight(1f) * FlatLift);
            }
            // An integer from -40 to 39, which gives a rising direction tilted by at most about
            // half a unit sideways before normalising.
            float sideways = Random.Range(0, 80) - 40;
            // A bigger hit shows a bigger number.
            float size = NumberHeight * CombatNumbers.Scale(amount);
            WorldText text = new WorldText(root.transform, assets, "Combat number", size,
                TextAnchor.MiddleCenter, true);
            Color color = TeamColors.Label(e.Team);
            text.Set(amount.ToString(), color, Space3D.FlatOrder(0.1f));
            texts.Add(new FloatingText
            {
                Text = text, Anchor = anchor, Offset = new Vector2(-headRadius, size / 2f),
                Color = color, Amount = amount, SpawnedAt = e.Position,
                Lifetime = 50, Speed = 10f, SpeedDecay = 0.9375f,
                Direction = new Vector2(-sideways / 80f, 1f).normalized,
                SourceId = e.EntityId, IsNumber = true
            });
            // Stepping only the new text with zero ticks places it at once. A null frame counts as
            // shown.
            StepTexts(null, 0f, texts.Count - 1);
        }

        void SpawnText(SimEvent e, EffectJson def)
        {
            // Colour priority: the team colour, then the effect's colour with an optional fourth
            // entry as alpha, then white.
            Color color = def.teamColor
                ? TeamColors.Point(e.Team)
                : def.color != null && def.color.Length >= 3
                    ? new Color(def.color[0], def.color[1], def.color[2],
                        def.color.Length > 3 ? def.color[3] : 1f)
                    : Color.white;
            WorldText text = new WorldText(root.transform, assets, "Effect " + e.Id,
                def.fontSize, TextAnchor.UpperLeft, false);
            text.Set(def.text ?? "", color, Space3D.FlatOrder(0.1f));
            Vector2 angle = SimMath.Direction(e.A);
            texts.Add(new FloatingText
            {
                Text = text, Def = def, Anchor = Space3D.ToWorld(e.Position, BodyHeight(1f) * FlatLift),
                Color = color, Alpha = def.alpha, Lifetime = def.lifetime,
                Speed = def.rise, SpeedDecay = def.riseDecay, RiseUntil = def.riseUntil,
                Direction = def.moveAlongRotation ? new Vector2(angle.x, -angle.y) : Vector2.up
            });
            StepTexts(null, 0f, texts.Count - 1);
        }

        void StepTexts(ViewFrame frame, float ticks, int from = 0)
        {
            for (int i = texts.Count - 1; i >= from; i--)
            {
                FloatingText ft = texts[i];
                ft.Age += ticks;
                // A text rises when it has no rise limit, lives forever, or has more than
                // RiseUntil ticks left. With a lifetime of 50 and RiseUntil 10 it rises until age
                // 40.
                if ((ft.RiseUntil <= 0 || ft.Lifetime < 0 || ft.Lifetime - ft.Age > ft.RiseUntil) &&
                    ft.Speed != 0f)
                {
                    ft.Offset += ft.Direction * ft.Speed * ticks;
                    // Speed decays by SpeedDecay per tick, raised to the tick count: 0.9375 over
                    // two ticks leaves about 0.879.
                    ft.Speed *= Mathf.Pow(ft.SpeedDecay, ticks);
                }
                // A negative lifetime never expires, while a lifetime of zero expires on the first
                // step.
                if (ft.Lifetime >= 0 && ft.Age >= ft.Lifetime)
                {
                    Object.Destroy(ft.Text.Root);
                    texts.RemoveAt(i);
                    continue;
                }
                // Texts hidden by the frame still age and expire but are not placed.
                bool shownText = frame == null || frame.ShowsEffect(ft.Def);
                ft.Text.Show(shownText);
                if (!shownText) continue;
                bool ghost = frame != null && frame.ShowsAsSilhouette(ft.Def);
                Color color = ghost ? new Color(0f, 0f, 0f, 0.8f) : ft.Color;
                color.a *= ft.Alpha;
                // Fading runs linearly from full alpha at spawn to zero at the end of the
                // lifetime.
                if (ft.Def != null && ft.Def.fade && ft.Lifetime > 0)
                    color.a *= Mathf.Clamp01(1f - ft.Age / ft.Lifetime);
                ft.Text.SetColor(color);
                ft.Text.Place(ft.Anchor, ft.Offset, cam);
            }
        }

        void SpawnEffect(SimEvent e)
        {
            if (content == null || string.IsNullOrEmpty(e.Id) ||
                !content.Effects.TryGetValue(e.Id, out EffectJson def)) return;
            // Text effects become floating texts. Other effects need a model in the effect
            // library, or nothing is shown.
            if (def.type == "text")
            {
                SpawnText(e, def);
                return;
            }
            Model3D model = effectModels.Get(e.Id);
            if (model == null) return;
            ActorRig rig = new ActorRig(model, bodyMaterial, seeThroughMaterial,
                root.transform, "Effect " + e.Id);
            effects.Add(new EffectModel
            {
                Rig = rig, Def = def, Position = e.Position, Rotation = e.A,
                Scale = def.scale * (e.B <= 0f ? 1f : e.B), Speed = def.rise,
                SpeedDecay = def.riseDecay,
                Direction = def.moveAlongRotation ? SimMath.Direction(e.A) : Vector2.down, Team = e.Team
            });
        }

        void StepEffectModels(ViewFrame frame, float ticks)
        {
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                EffectModel em = effects[i];
                EffectJson def = em.Def;
                em.Age += ticks;
                // Only a positive lifetime expires, once age passes it. A zero or negative
                // lifetime keeps the model until it is cleared.
                if (def.lifetime > 0 && em.Age > def.lifetime)
                {
                    Object.Destroy(em.Rig.Root);
                    effects.RemoveAt(i);
                    continue;
                }
                if ((def.riseUntil <= 0 || def.lifetime < 0 || def.lifetime - em.Age > def.riseUntil) &&
                    em.Speed != 0f)
                {
                    em.Position += em.Direction * em.Speed * ticks;
                    em.Speed *= Mathf.Pow(em.SpeedDecay, ticks);
                }
                // Spin adds to the rotation each tick, whether or not the model is shown.
                em.Rotation += def.spin * ticks;
                bool showModel = frame.ShowsEffect(def);
                if (em.Rig.Root.activeSelf != showModel) em.Rig.Root.SetActive(showModel);
                if (!showModel) continue;
                bool ghost = frame.ShowsAsSilhouette(def);
                // A silhouette uses the effect's ghost scale when it sets one.
                float scale = ghost && def.ghostScale > 0f ? def.ghostScale : em.Scale;
                Color color = ghost ? new Color(0f, 0f, 0f, 0.8f) : Color.white;
                if (def.fade && def.lifetime > 0)
                    color.a *= Mathf.Clamp01(1f - em.Age / def.lifetime);
                em.Rig.Place(em.Team, Space3D.ToWorld(em.Position, 0f), em.Rotation,
                    scale * FlatLift, ticks, color,
                    Space3D.FlatOrder(def.layer));
            }
        }

        /// <summary>
        /// How tall the simulation stands a body of this size, in its own
        /// pixels.
        /// </summary>
        static float BodyHeight(float size) => 11f * Mathf.Max(0.1f, size) * 1.25f;

        /// <summary>
        /// Advances everything the view draws over time by this frame's ticks:
        /// due death bursts, blood, smoke, sparks, effect models and texts.
        /// </summary>
        void StepEffects(ViewFrame frame)
        {
            float ticks = frame.ClockTicks;
            for (int i = bursts.Count - 1; i >= 0; i--)
            {
                DeathBurst burst = bursts[i];
                burst.Age += ticks;
                // A burst waits until it has aged at least two ticks.
                if (burst.Age < 2f) continue;
                bursts.RemoveAt(i);
                // Three sprays go out at the burst's two sides and behind it, each with matching
                // sparks.
                Vector2 lateral = SimMath.Direction(burst.Rotation);
                Vector2 ahead = SimMath.Direction(burst.Rotation + Mathf.PI / 2f);
                float size = BodyHeight(burst.Scale);
                blood.Spray(burst.Position, lateral, 160f, burst.Scale, burst.Team,
                    size);
                blood.Spray(burst.Position, -lateral, 160f, burst.Scale, burst.Team,
                    size);
                blood.Spray(burst.Position, -ahead, 160f, burst.Scale, burst.Team,
                    size);
                sparks.Sparks(burst.Position, lateral, 1f, true,
                    size);
                sparks.Sparks(burst.Position, -lateral, 1f, true,
                    size);
                sparks.Sparks(burst.Position, -ahead, 1f, true,
                    size);
                // The burst's sounds play once, when it goes off.
                if (burst.Def.sounds != null)
                    foreach (string sound in burst.Def.sounds) sounds?.Play(sound, 0f, 1f);
            }

            // In a ghost world the blood turns dark and the smoke turns fully transparent.
            blood.Tint = frame.GhostWorld ? new Color(0f, 0f, 0f, 0.7f) : Color.white;
            smoke.Tint = frame.GhostWorld ? new Color(0f, 0f, 0f, 0f) : Color.white;
            blood.Step(ticks);
            smoke.Step(ticks);
            sparks.Step(ticks);
            StepEffectModels(frame, ticks);
            StepTexts(frame, ticks);
        }

        void ClearEffects()
        {
            blood.Clear();
            smoke.Clear();
            sparks.Clear();
            hits.Clear();
            bursts.Clear();
            ClearEffectModels();
            // The floating texts' objects are under root, and they are destroyed here one by one.
            foreach (FloatingText ft in texts) Object.Destroy(ft.Text.Root);
            texts.Clear();
            debug.Clear();
        }

        void ClearEffectModels()
        {
            foreach (EffectModel em in effects) Object.Destroy(em.Rig.Root);
            effects.Clear();
        }

        /// <summary>
        /// Drops the effect models and texts that have no lifetime of their
        /// own and so would otherwise stay on screen for good, leaving the
        /// ones that end by themselves.
        /// </summary>
        public void ClearPersistentEffects()
        {
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                // Effect models with a positive lifetime are kept; the others are dropped.
                if (effects[i].Def.lifetime > 0) continue;
                Object.Destroy(effects[i].Rig.Root);
                effects.RemoveAt(i);
            }
            for (int i = texts.Count - 1; i >= 0; i--)
            {
                // Only texts with a negative lifetime are dropped, since a zero lifetime already
                // expires on its own.
                if (texts[i].Lifetime >= 0) continue;
                Object.Destroy(texts[i].Text.Root);
                texts.RemoveAt(i);
            }
        }

        public void SnapCamera(Vector2 sim)
        {
            follow.SnapTo(sim);
            // The camera is placed at once, without waiting for the next Present.
            PlaceCamera();
        }

        public bool CenteredCamera
        {
            get => follow.FollowDirectly;
            set => follow.FollowDirectly = value;
        }

        /// <summary>
        /// Removing the shake offset gives the point the simulation aims at, since PlaceCamera adds
        /// that offset to its anchor.
        /// </summary>
        public Vector2 ScreenToSim(Vector2 screen) => GroundUnder(screen) - follow.ShakeOffset;

        /// <summary>
        /// Where this screen position meets the ground: the flat plane, or the
        /// relief where there is one.
        /// </summary>
        Vector2 GroundUnder(Vector2 screen)
        {
            Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
            // Level or rising, the ray never meets the ground.
            if (ray.direction.y >= -1e-4f) return Space3D.ToSim(ray.GetPoint(cam.farClipPlane));
            if (Space3D.Ground == null)
                return Space3D.ToSim(ray.GetPoint(-ray.origin.y / ray.direction.y));
            return Space3D.ToSim(OnRelief(ray, Space3D.Ground));
        }

        static Vector3 OnRelief(Ray ray, Terrain ground)
        {
            float top = ground.Highest * FlatLift;
            float bottom = ground.Lowest * FlatLift;
            // Entry and exit of the slab between the lowest and highest
            // points, a march across it at half a cell until the ray is below
            // the surface, then a bisection of the last step.
            float t0 = Mathf.Max(0f, (top - ray.origin.y) / ray.direction.y);
            float t1 = Mathf.Max(t0, (bottom - ray.origin.y) / ray.direction.y);
            // The horizontal length of the unit ray direction, kept above zero for a ray that
            // points almost straight down.
            float normal = Mathf.Sqrt(Mathf.Max(1e-6f, 1f - ray.direction.y * ray.direction.y));
            // Half a cell across the floor, turned into distance along the ray. At least 1/4000 of
            // the crossing keeps the march to about 4000 steps.
            float step = Mathf.Max(ground.Cell * 0.5f * FlatLift / normal, (t1 - t0) / 4000f);
            float lo = t0;
            float hi = t0;
            // If the ray never goes below the surface, hi stops at the slab's bottom.
            while (hi < t1 && Above(ray, hi) > 0f)
            {
                lo = hi;
                hi = Mathf.Min(hi + step, t1);
            }
            // Sixteen halvings shrink the last step by 65536.
            for (int i = 0; i < 16; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Above(ray, mid) > 0f) lo = mid;
                else hi = mid;
            }
            // hi is the end that is not above the surface.
            return ray.GetPoint(hi);
        }

        static float Above(Ray ray, float t)
        {
            Vector3 at = ray.GetPoint(t);
            // Positive while the ray point is above the terrain at that spot.
            return at.y - Space3D.GroundHeight(Space3D.ToSim(at));
        }

        public Vector2 SimToScreen(Vector2 sim)
        {
            Vector3 screen = cam.WorldToScreenPoint(Space3D.ToWorld(sim));
            // A non-negative z means the point is in front of the camera and its projection is
            // used as it is.
            if (screen.z >= 0f) return screen;
            // Behind the camera the projection is meaningless. Mirror across
            // the screen centre and shove it off the far edge, so a fighter
            // behind you reads as "over there" rather than on top of you.
            Vector2 center = new Vector2(Screen.width, Screen.height) / 2f;
            // On a 1920×1080 screen the point is mirrored about (960, 540) and pushed 3000 pixels
            // out.
            return center - ((Vector2)screen - center).normalized * (Screen.width + Screen.height);
        }

        public void Dispose()
        {
            // A second call returns here, because root is nulled below.
            if (root == null) return;
            // Object.Destroy takes effect only at the end of the frame, so the root is deactivated
            // now.
            root.SetActive(false);
            // The relief is cleared first, so Space3D.Ground is unset and the relief meshes are
            // destroyed.
            ClearRelief();
            Object.Destroy(root);
            Object.Destroy(reliefMaterial);
            Object.Destroy(bodyMaterial);
            Object.Destroy(seeThroughMaterial);
            Object.Destroy(fadedMaterial);
            deathRing?.Dispose();
            Object.Destroy(bodyMesh);
            Object.Destroy(noseMesh);
            Object.Destroy(starMesh);
            debug.Dispose();
            models.Dispose();
            actorModels.Dispose();
            statusModels.Dispose();
            effectModels.Dispose();
            // The ambient light is shared by every scene, so put back what
            // was there before.
            RenderSettings.ambientMode = savedAmbientMode;
            RenderSettings.ambientLight = savedAmbientLight;
            root = null;
            stands.Clear();
        }

        sealed class Stand
        {
            public Entity Entity;
            public LookHints Look;
            public GameObject Root;
            public SpriteRenderer Flat;
            public FighterRig Rig;
            public ActorRig Actor;
            public SpriteRenderer Shadow;
            /// <summary>
            /// Flash and Squash are stepped in Draw for fighters, and Squash is kicked by Blows.
            /// </summary>
            public DamageFlash Flash;
            public HitSquash Squash;
            public Nameplate Plate;
            public WorldText Label;
            public Transform Body;
            public MeshRenderer[] BodyRenderers;
            /// <summary>
            /// Status overlay rigs, created on first need and kept until the stand is destroyed.
            /// </summary>
            public Dictionary<StatusDef, ActorRig> StatusRigs;
            /// <summary>
            /// Tracks the fighter's movement heading for overlays that follow movement.
            /// </summary>
            public MotionHeading Motion;
            /// <summary>
            /// Ticks accumulated since the stand was made, pacing the status bob.
            /// </summary>
            public float Clock;
        }

        sealed class EffectModel
        {
            public ActorRig Rig;
            public EffectJson Def;
            public Vector2 Position;
            public Vector2 Direction;
            public float Rotation;
            public float Scale;
            public float Speed;
            public float SpeedDecay;
            public float Age;
            public Team Team;
        }

        sealed class FloatingText
        {
            public WorldText Text;
            public EffectJson Def;
            public Vector3 Anchor;
            public Vector2 Offset;
            public Vector2 Direction;
            public Color Color;
            /// <summary>
            /// Combat numbers keep these defaults: full alpha, and no decay unless one is set.
            /// </summary>
            public float Alpha = 1f;
            public float Speed;
            public float SpeedDecay = 1f;
            public float Age;
            /// <summary>
            /// A negative lifetime lasts until cleared. RiseUntil of zero or less never stops the
            /// rise.
            /// </summary>
            public int Lifetime;
            public int RiseUntil;
            /// <summary>
            /// SourceId, Amount and SpawnedAt let a newer combat number from the same source
            /// replace this one or add onto it.
            /// </summary>
            public int SourceId;
            public bool IsNumber;
            public int Amount;
            public Vector2 SpawnedAt;
        }

        sealed class DeathBurst
        {
            public EffectJson Def;
            public Vector2 Position;
            public float Rotation;
            public float Scale;
            public Team Team;
            public float Age;
        }
    }
}
