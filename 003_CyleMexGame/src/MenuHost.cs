using UnityEngine;
using UnityEngine.EventSystems;

namespace CyleMex.Game
{
  /// <summary>Full-screen menu layer. Exactly one screen at a time; opening one rebuilds.</summary>
  public sealed class MenuHost
  {
    readonly Canvas canvas;
    MenuScreen current;

    public MenuHost(Canvas canvas) { this.canvas = canvas; }

    public MenuScreen Current => current;
    public string OpenId => current == null ? null : current.Id;
    /// <summary>True while a screen is open (in-game key shortcuts yield to it).</summary>
    public bool IsOpen => current != null;
    /// <summary>True when the open screen captures gameplay input (Esc/Exit menus) rather than
    /// rest as a pure client surface (scoreboard).</summary>
    public bool BlocksGameInput => current != null && current.BlocksGameInput;
    public event System.Action<MenuScreen> Closed;

    /// <summary>Close whatever is open, then build this screen. `dim` darkens the world behind it.</summary>
    public T Show<T>(T screen, bool dim = true) where T : MenuScreen
    {
      // Closing first destroys the previous screen and fires Closed before the new one is
      // parented, so only one screen ever sits under the canvas.
      Close();

      var rect = (RectTransform)screen.transform;
      rect.SetParent(canvas.transform, false);
      UIFactory.Stretch(rect);
      if (dim)
      {
        UIFactory.Stretch(UIFactory.Image("Dim", rect, UITheme.Dim).rectTransform);
      }

      screen.Attach(this, rect);
      screen.Build();
      // Current is assigned only after Build, so during Build the host still reports no open
      // screen.
      current = screen;
      return screen;
    }

    /// <summary>Create an inert screen object; the caller wires its content then passes it to Show.</summary>
    public static T Create<T>(string name) where T : MenuScreen
    {
      var go = new GameObject(name, typeof(RectTransform));
      return go.AddComponent<T>();
    }

    /// <summary>Ignored unless this screen is the one that opened the menu — protects against
    /// teardown paths that tear down another screen's presentation.</summary>
    public void Close(MenuScreen screen) { if (screen != null && screen == current) Close(); }

    public void Close()
    {
      if (current == null) return;
      var closed = current;
      // Cleared before Destroy and Closed, so a Closed handler that calls Show or Close finds
      // nothing open and cannot close this screen twice.
      current = null;
      // Stale selection would capture the next menu's navigation.
      if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
      // Unity destroys the object at the end of the frame, so it can still be found until then.
      Object.Destroy(closed.gameObject);
      Closed?.Invoke(closed);
    }

    /// <summary>Esc routes here. Returns false when there was nothing to close.</summary>
    public bool Cancel()
    {
      if (current == null) return false;
      current.Cancel();
      return true;
    }
  }
}
