/*
 * Keeps one EntityView per world entity, keyed by entity id, alongside the static arena, debug
 * drawing, cursor markers, two screen overlays and a death-ring mesh. Init creates these child
 * objects and must run before Render or Clear. Each Render pass reconciles views with the world's
 * entities: it replaces a view whose id now belongs to another entity, moves a view whose entity
 * changed id, and creates views for new entities. It then destroys views for ids not seen this
 * pass, and redraws ring, cursors and overlays from the frame. Ring geometry lists and cursor
 * renderers are pooled and reused across frames.
 */
using System.Collections.Generic;
using CyleMex.Model;
using CyleMex.Presentation;
using CyleMex.Scripting;
using UnityEngine;
  
  namespace CyleMex.View2D
  {
  /// Owns entity views and the static stage; syncs the per-frame body data to them.
  public sealed class WorldView : MonoBehaviour
  {
    private static readonly Color RingEdge = new Color(1f, 0.3f, 0.15f, 0.8f);
    private static readonly Color RingVeil = new Color(0.75f, 0.05f, 0.05f, 0.22f);
    private const int RingSegments = 96;
    private const float RingLayer = 0.7f;
    private const float RingEdgeWidth = 6f;
  
    /// <summary>
    /// Keyed by entity id, but each view is also checked by reference against its Entity, because
    /// an id may come to name a different entity object.
    /// </summary>
    private readonly Dictionary<int, EntityView> views = new Dictionary<int, EntityView>();
    private readonly HashSet<int> seen = new HashSet<int>();
    /// <summary>
    /// Stale ids are gathered into this list first, because removing dictionary entries while
    /// enumerating its keys would throw.
    /// </summary>
    private readonly List<int> stale = new List<int>();
    private readonly List<LineRenderer> cursorLines = new List<LineRenderer>();
    private readonly List<SpriteRenderer> cursors = new List<SpriteRenderer>();
    private readonly List<Vector3> ringVertices = new List<Vector3>();
    private readonly List<Color> ringColors = new List<Color>();
    private readonly List<int> ringTriangles = new List<int>();
    private GameObject ring;
    private Mesh ringMesh;
    private AssetService assets;
    private ArenaView arena;
    private Transform entityRoot;
    private SpriteRenderer blind, whiteout;
    private Material lineMaterial;
    private DebugView debug;

    /// Whether a death ring is on the stage.
    public bool DrawsDeathRing
    {
      get { return ring != null && ring.activeSelf; }
    }

    /// The live view for an entity this stage already drew, or null when
    /// no body is drawn under that identity.
    public EntityView ViewOf(Entity e)
    {
      EntityView view;
      // The view is returned only if the id's view still holds this same entity object; a null
      // entity, unknown id or mismatched object gives null.
      return e != null && views.TryGetValue(e.Id, out view) && view.Entity == e ? view : null;
    }
  
    /// Character reaction to an arriving hit. Called from SpriteMatchView for
    /// a ProjectileHit on a fighter.
    public void Squash(int id, Vector2 direction, float strength)
    {
      EntityView view;
      // Only fighters squash; unknown ids and other entity kinds are ignored.
      if (views.TryGetValue(id, out view) && view.Entity is Fighter) view.Squash(direction, strength);
    }
    public void Init(AssetService assets)
    {
      this.assets = assets;
      var arenaObject = new GameObject("Arena");
      arena = arenaObject.AddComponent<ArenaView>();
      arenaObject.transform.SetParent(transform, false);
  
      entityRoot = new GameObject("Entities").transform;
      entityRoot.SetParent(transform, false);
      // One Sprites/Default material is shared by the death ring mesh and every cursor line.
      lineMaterial = new Material(Shader.Find("Sprites/Default"));
  
      var debugObject = new GameObject("Debug");
      debug = debugObject.AddComponent<DebugView>();
      debugObject.transform.SetParent(transform, false);
      debug.Init(assets);
  
      // Both overlays are created hidden; DrawScreenEffects shows, moves and tints them each
      // frame.
      blind = Overlay("Blind", "Player Effects/blindCircle", new Vector2(960f, 540f));
      whiteout = Overlay("Whiteout", "Player Effects/whiteBlind", new Vector2(960f, 540f));

      // The death ring: one mesh of quads, rebuilt each frame while active.
      ring = new GameObject("Death ring");
      ring.transform.SetParent(transform, false);
      ringMesh = new Mesh { name = "Death ring" };
      // Marked dynamic because its vertices are rewritten on every frame the ring is active.
      ringMesh.MarkDynamic();
      ring.AddComponent<MeshFilter>().sharedMesh = ringMesh;
      var ringRenderer = ring.AddComponent<MeshRenderer>();
      ringRenderer.sharedMaterial = lineMaterial;
      ringRenderer.sortingOrder = SimSpace.SortingOrder(RingLayer);
      ring.SetActive(false);
    }

    private SpriteRenderer Overlay(string label, string texture, Vector2 pivot)
    {
      var overlay = new GameObject(label);
      overlay.transform.SetParent(transform, false);
      var renderer = overlay.AddComponent<SpriteRenderer>();
      renderer.sprite = assets.Whole(texture, pivot);
      renderer.sortingOrder = SimSpace.SortingOrder(0.01f);
      overlay.transform.localScale = new Vector3(6, 6, 1);
      overlay.SetActive(false);
      return renderer;
    }

    public void ShowArena(ArenaJson def)
    {
      arena.Show(def, assets);
    }
  
    public void Clear()
    {
      // Clear destroys entity views and hides the ring, but keeps the overlays, cursor pools and
      // ring mesh for reuse.
      foreach (var view in views.Values) Object.Destroy(view.gameObject);
      views.Clear();
      arena.Clear();
      debug.Clear();
      ring.SetActive(false);
    }

    private bool TakeViewOf(Entity e, out EntityView view)
    {
      // A linear scan finds a view bound to this entity under some other key and removes it from
      // the dictionary, so the caller can store it under the entity's current id. Returns false
      // when no view holds the entity.
      int key = 0;
      view = null;
      foreach (var pair in views)
      {
        if (pair.Value.Entity != e) continue;
        key = pair.Key;
        view = pair.Value;
        break;
      }
      if (view == null) return false;
      views.Remove(key);
      return true;
    }
  
    public void Render(World world, ViewContext ctx)
    {
      seen.Clear();
      foreach (var e in world.AllEntities())
      {
        seen.Add(e.Id);
        EntityView view;
        // Example: id 5 mapped to entity X, but entity Y now has id 5, so X's view is destroyed
        // and removed before Y is handled.
        if (views.TryGetValue(e.Id, out view) && view.Entity != e)
        {
          Object.Destroy(view.gameObject);
          views.Remove(e.Id);
        }
        // With no view under the current id, a view this entity had under an old id is moved over;
        // only if none exists is a new one created below.
        if (!views.TryGetValue(e.Id, out view) && TakeViewOf(e, out view)) views[e.Id] = view;
        if (view == null)
        {
          var go = new GameObject();
          go.transform.SetParent(entityRoot, false);
          view = go.AddComponent<EntityView>();
          // Bind runs once, when the view is created; Sync runs on every pass for every entity.
          view.Bind(e, ctx);
          views[e.Id] = view;
        }
        view.Sync(ctx);
      }
  
      stale.Clear();
      foreach (var id in views.Keys) if (!seen.Contains(id)) stale.Add(id);
      foreach (var id in stale) { Object.Destroy(views[id].gameObject); views.Remove(id); }
  
      arena.Tint(ctx.LocalIsGhost);
      DrawDeathRing(world);
      DrawCursors(ctx);
      DrawScreenEffects(ctx.Frame);
      debug.Render(world, ctx);
    }

    private void DrawDeathRing(World world)
    {
      var current = world.Ring;
      ring.SetActive(current.Active);
      if (!current.Active) return;
      // A negative radius is clamped to zero so the bands never cross the center.
      float inner = Mathf.Max(current.Radius, 0f);
      ringVertices.Clear();
      ringColors.Clear();
      ringTriangles.Clear();
      AddAnnulus(current.Center, inner, inner + RingEdgeWidth, RingEdge);
      // The veil reaches from the edge band out past the arena. Example: radius 300 and a bounds
      // diagonal of 1000 give an edge band from 300 to 306 and a veil from 306 to 11300.
      AddAnnulus(current.Center, inner + RingEdgeWidth, inner + world.Config.Bounds.size.magnitude + 10000f, RingVeil);
      // The old triangles are cleared before new vertices are assigned, so no stale index refers
      // to a missing vertex.
      ringMesh.Clear();
      ringMesh.SetVertices(ringVertices);
      ringMesh.SetColors(ringColors);
      ringMesh.SetTriangles(ringTriangles, 0);
    }

    private void AddAnnulus(Vector2 center, float inner, float outer, Color color)
    {
      // Indices are offset by the current count, so the second band's triangles point at its own
      // vertices.
      int start = ringVertices.Count;
      for (int i = 0; i < RingSegments; i++)
      {
        // 96 segments give a step of 3.75 degrees. Vertices alternate inner and outer, so segment
        // i's inner vertex is start+2i and its outer vertex is start+2i+1.
        float angle = i * Mathf.PI * 2f / RingSegments;
        var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        ringVertices.Add(SimSpace.ToWorld(center + direction * inner, 0f));
        ringVertices.Add(SimSpace.ToWorld(center + direction * outer, 0f));
        ringColors.Add(color);
        ringColors.Add(color);
      }
      for (int i = 0; i < RingSegments; i++)
      {
        int a = start + i * 2, aOut = a + 1;
        // The modulo joins the last segment to the first: for i = 95, next wraps to start, which
        // closes the ring.
        int next = start + ((i + 1) % RingSegments) * 2, nextOut = next + 1;
        ringTriangles.Add(a); ringTriangles.Add(next); ringTriangles.Add(aOut);
        ringTriangles.Add(aOut); ringTriangles.Add(next); ringTriangles.Add(nextOut);
      }
    }

    private void DrawCursors(ViewContext ctx)
    {
      // marked counts the pool entries used this frame. The pools grow on demand in the loop below
      // and never shrink; leftover entries are hidden after the loop.
      int marked = 0;
      foreach (var mark in ctx.Frame.Cursors)
      {
        var owner = mark.Fighter;
        bool line = mark.Line, show = mark.Mark, watched = mark.Watched;
        Color color = TeamColors.Label(owner.Team);
        while (cursorLines.Count <= marked)
        {
          var lineObject = new GameObject("CursorLine");
          lineObject.transform.SetParent(transform, false);
          var renderer = lineObject.AddComponent<LineRenderer>();
          renderer.material = lineMaterial;
          renderer.widthMultiplier = 7f;
          renderer.positionCount = 2;
          renderer.sortingOrder = SimSpace.SortingOrder(0.45f);
          cursorLines.Add(renderer);

          var cursorObject = new GameObject("Cursor");
          cursorObject.transform.SetParent(transform, false);
          var sprite = cursorObject.AddComponent<SpriteRenderer>();
          sprite.sprite = assets.Frame("UI/cursor", 18, 18, 0, 0);
          sprite.sortingOrder = SimSpace.SortingOrder(0.15f);
          cursors.Add(sprite);
        }

        var lineRenderer = cursorLines[marked];
        lineRenderer.gameObject.SetActive(line);
        if (line)
        {
          // The team color is scaled to 35 percent and then averaged with translucent black, which
          // gives a dim, half-transparent line.
          var lineColor = Color.Lerp(color * 0.35f, new Color(0, 0, 0, 0.35f), 0.5f);
          lineRenderer.startColor = lineRenderer.endColor = lineColor;
          // The line runs from the owner's interpolated position to the cursor point.
          lineRenderer.SetPosition(0, SimSpace.ToWorld(ctx.Interpolation.Position(owner), 0f));
          lineRenderer.SetPosition(1, SimSpace.ToWorld(mark.At, 0f));
        }

        var cursor = cursors[marked];
        cursor.gameObject.SetActive(show);
        if (show)
        {
          // A watched cursor is drawn at 2.25 times scale, others at 1.75.
          float scale = watched ? 2.25f : 1.75f;
          cursor.color = color;
          cursor.transform.localScale = new Vector3(scale, scale, 1f);
          cursor.transform.position = SimSpace.ToWorld(mark.At, 0);
        }
        marked++;
      }
      for (int i = marked; i < cursorLines.Count; i++)
      {
        cursorLines[i].gameObject.SetActive(false);
        cursors[i].gameObject.SetActive(false);
      }
    }

    private void DrawScreenEffects(ViewFrame frame)
    {
      // The blind overlay shows only when BlindAt has a value. The whiteout shows only for a
      // positive Whiteout, which is also used directly as its alpha.
      blind.gameObject.SetActive(frame.BlindAt.HasValue);
      if (frame.BlindAt.HasValue) blind.transform.position = SimSpace.ToWorld(frame.BlindAt.Value, 0);
      whiteout.gameObject.SetActive(frame.Whiteout > 0);
      if (frame.Whiteout > 0)
      {
        whiteout.transform.position = SimSpace.ToWorld(frame.WhiteoutAt, 0);
        whiteout.color = new Color(1, 1, 1, frame.Whiteout);
      }
    }
  }
  }
