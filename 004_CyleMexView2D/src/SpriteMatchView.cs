/*
 * Builds a 2D match view as a tree of GameObjects under the given parent: a camera with its rig, a
 * world view, an effects view and a fog layer. Init must run before any other member, since each
 * of them uses the objects it creates. Events arrive through Handle between frames. Projectile
 * hits and deaths are queued there and consumed on the next Present, which applies hit reactions
 * and camera shake, then renders world, fog and effects, and moves the camera last. Pointer and
 * probe queries are forwarded to the camera rig and world view.
 */
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using System.Collections.Generic;
using UnityEngine;
  
  namespace CyleMex.View2D
  {
  /// The 2D renderer, registered next to the 3D ones as option '2D'.
  public sealed class SpriteMatchView : IMatchView, IWorldPointer, System.IDisposable, IViewProbe
  {
    public const string Id = "2d";

    private static readonly Color DefaultClear = new Color(126f/255f, 174f/255f, 180f/255f);

    private GameObject root;
    private CameraRig cameraRig;
    private WorldView worldView;
    private EffectsView effects;
    private FogLayer fog;

    private const float FogLightLayer = 0.815f;
    private const float FogDarkLayer = 0.81f;
  
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Register()
    {
      // Registration runs at SubsystemRegistration, before the first scene loads, so the factory
      // for id "2d" is in place whenever views are listed or created.
      MatchViews.Register(Id, "2D", () => new SpriteMatchView());
    }

    /// One context, mutated per call.
    private readonly ViewContext context = new ViewContext();
    /// <summary>
    /// Filled by Handle and drained, then cleared, at the start of Present, so each queued event is
    /// acted on exactly once against the next frame.
    /// </summary>
    private readonly List<SimEvent> hits = new List<SimEvent>();
    private readonly List<SimEvent> deaths = new List<SimEvent>();

    public void Init(ViewServices services, Transform parent)
    {
      root = new GameObject("View 2D");
      root.transform.SetParent(parent, false);
  
      var camObject = new GameObject("Camera");
      camObject.transform.SetParent(root.transform, false);
      var cam = camObject.AddComponent<Camera>();
      cameraRig = camObject.AddComponent<CameraRig>();
  
      var worldObject = new GameObject("World");
      worldView = worldObject.AddComponent<WorldView>();
      worldObject.transform.SetParent(root.transform, false);
      worldView.Init(services.Assets);
  
      var effectsObject = new GameObject("Effects");
      effects = effectsObject.AddComponent<EffectsView>();
      effectsObject.transform.SetParent(root.transform, false);
      effects.Init(services.Assets, null, services.Sounds);
      context.Assets = services.Assets;
      fog = new FogLayer(root.transform, false);
    }

    public ContentDatabase Content
    {
      set { effects.Content = value; }
    }

    public void ShowArena(ArenaJson arena)
    {
      effects.ClearAll();
      worldView.Clear();
      worldView.ShowArena(arena);
      // The first three clearColor entries are used as RGB; a null or shorter array falls back to
      // DefaultClear.
      cameraRig.SetBackground(arena.clearColor != null && arena.clearColor.Length >= 3
        ? new Color(arena.clearColor[0], arena.clearColor[1], arena.clearColor[2])
        : DefaultClear);
      cameraRig.Zoom = arena.zoom;
    }

    public void ShowIdle(Color backdrop)
    {
      effects.ClearAll();
      worldView.Clear();
      fog.Hide();
      cameraRig.SetBackground(backdrop);
    }

    public void Present(ViewFrame frame)
    {
      context.Frame = frame;
  
      // Hits are replayed against the new frame so Blow can look up the target body in this
      // frame's world before the world is rendered.
      foreach (var hit in hits) Blow(hit, frame);
      hits.Clear();
      foreach (var death in deaths)
      {
        var e = death;
        // Each queued death adds one camera shake, sized by HitFeel from the event and the frame.
        cameraRig.Shake(HitFeel.DeathShake(in e, frame));
      }
      deaths.Clear();

      worldView.Render(frame.World, context);
      fog.Draw(frame, p => SimSpace.ToWorld(p, 0f),
        SimSpace.SortingOrder(FogLightLayer, 0), SimSpace.SortingOrder(FogDarkLayer, 0));
      effects.Step(frame);
  
      // Camera follow runs after world, fog and effects have been updated for this frame.
      var follow = cameraRig; follow.Follow(frame.Camera, frame.FrameTicks, frame.ShakeScale);
    }
  
    public void Handle(SimEvent e)
    {
      if (e.Type == SimEventType.ProjectileHit)
      {
        // Projectile hits return here and never reach effects.Handle; their sparks come from Blow
        // on the next Present. Deaths are queued for shake and also forwarded to effects.
        hits.Add(e);
        return;
      }
      if (e.Type == SimEventType.Death) deaths.Add(e);
      effects.Handle(e);
    }

    private void Blow(in SimEvent e, ViewFrame frame)
    {
      var body = frame.World.Find(e.TargetId);
      // A hit whose target is gone from this frame's world, or that the frame does not show, is
      // dropped with no squash, sparks or shake.
      if (body == null || !frame.SeesBlow(body)) return;
      // A positive B marks a power hit; A and that flag give one strength that drives squash,
      // sparks and shake alike.
      bool power = e.B > 0f;
      float strength = HitFeel.Strength(e.A, power);
      worldView.Squash(e.TargetId, e.Direction, strength);
      effects.Sparks(e.Position, e.Direction, strength, power);
      cameraRig.Shake(HitFeel.Shake(in e, frame, strength));
    }
  
    public void ClearPersistentEffects() { effects.ClearPersistent(); }

    public void SnapCamera(Vector2 sim) { cameraRig.SnapTo(sim); }
    public bool CenteredCamera { get { return cameraRig.FollowDirectly; } set { cameraRig.FollowDirectly = value; } }
  
    public Vector2 ScreenToSim(Vector2 screen) { return cameraRig.ScreenToSim(screen); }
    public Vector2 SimToScreen(Vector2 sim) { return cameraRig.SimToScreen(sim); }
    public bool TryGetDrawn(Entity e, string part, out float alpha, out float heading)
    {
      var view = worldView.ViewOf(e);
      if (view != null) return view.TryGetDrawn(part, out alpha, out heading);
      // With no drawn view for the entity, both outputs are zero and the probe reports false.
      alpha = heading = 0f;
      return false;
    }
    public bool DrawsDeathRing { get { return worldView.DrawsDeathRing; } }
  
    public void Dispose()
    {
      // The guard makes a repeated Dispose, or a Dispose before Init, do nothing. Deactivating
      // first hides the tree at once, because Object.Destroy only takes effect at the end of the
      // frame.
      if (root == null) return;
      root.SetActive(false);
      Object.Destroy(root);
      root = null;
    }
  }
  }
