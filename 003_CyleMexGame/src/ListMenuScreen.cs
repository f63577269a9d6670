using System.Collections.Generic;
using MoonSharp.Interpreter;
using CyleMex.Scripting;
using UnityEngine;
using UnityEngine.UI;

namespace CyleMex.Game
{
    /// <summary>The Lua hooks of a scripted menu, and the button styles its items can ask for.</summary>
    public static class MenuScript
    {
        /// <summary>Run the menu's onClick hook with the id of the pressed item.</summary>
        public static void Click(MenuDef menu, string id)
        {
            // The hook gets the module table as its first argument, so a Lua method written with a
            // colon sees its own module as self.
            DynValue hook = LuaHost.Hook(menu.Module, "onClick");
            menu.Lua.Call(
                hook,
                $"{menu.Id}.onClick",
                DynValue.NewTable(menu.Module),
                DynValue.NewString(id));
        }

        /// <summary>
        /// A menu may have a visible hook that decides per item whether it is shown.
        /// No hook, or no answer, and the item is shown.
        /// </summary>
        public static bool Visible(MenuDef menu, string id)
        {
            DynValue hook = LuaHost.Hook(menu.Module, "visible");
            if (hook == null || hook.IsNil())
            {
                return true;
            }

            DynValue shown = menu.Lua.Call(hook, $"{menu.Id}.visible",
                DynValue.NewTable(menu.Module), DynValue.NewString(id));
            // Only an answer that is present and false hides the item; nil or no value at all
            // keeps it shown.
            return shown == null || shown.IsNil() || shown.CastToBool();
        }

        public static ButtonStyle Style(string style)
        {
            switch (style)
            {
                case "primary":
                    return ButtonStyle.Primary;
                case "danger":
                    return ButtonStyle.Danger;
                default:
                    // An unknown style, or none, gives a normal button.
                    return ButtonStyle.Normal;
            }
        }

        /// <summary>The items that are shown: those the visible hook lets through.</summary>
        public static List<MenuItemJson> Items(MenuDef menu)
        {
            List<MenuItemJson> items = new List<MenuItemJson>();
            // A menu with no items gives an empty list, and the card then holds only the title and
            // the foot line.
            if (menu.Json.items == null)
            {
                return items;
            }

            foreach (MenuItemJson item in menu.Json.items)
            {
                if (Visible(menu, item.id))
                {
                    items.Add(item);
                }
            }

            return items;
        }
    }

    /// <summary>
    /// A menu described by script data: a title, an optional subtitle, a button per
    /// item, and optionally a foot line. Pressing a button runs the menu's onClick
    /// hook with that button's id.
    /// </summary>
    public sealed class ListMenuScreen : MenuScreen
    {
        const float Width = 560f;
        const float ButtonHeight = 66f;
        const float Gap = 14f;

        MenuDef menu;

        public static ListMenuScreen For(MenuDef menu)
        {
            ListMenuScreen screen = MenuHost.Create<ListMenuScreen>(menu.Id);
            screen.menu = menu;
            screen.Id = menu.Id;
            return screen;
        }

        public override void Build()
        {
            List<MenuItemJson> items = MenuScript.Items(menu);

            bool hasSubtitle = !string.IsNullOrEmpty(menu.Json.subtitle);
            // A subtitle pushes the first button down by 32 so that the subtitle has room under
            // the underline.
            float titleTop = hasSubtitle ? 150f : 118f;
            // With a subtitle and 3 items: 150 + 3 × 80 + 30 = 420.
            float height = titleTop + items.Count * (ButtonHeight + Gap) + 30f;

            Box card = Card(new Vector2(Width, height));
            Transform fill = card.Fill.transform;

            UIFactory.Place(UITheme.Label("Title", fill, (menu.Json.title ?? menu.Id).ToUpperInvariant(),
                    44, UITheme.Bright, TextAnchor.UpperCenter, true).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -26f), new Vector2(520f, 56f));

            Image underline = UIFactory.Image("Underline", fill, UITheme.Accent);
            underline.raycastTarget = false;
            RectTransform underlineRect = underline.rectTransform;
            UIFactory.Place(underlineRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -86f), new Vector2(72f, 5f));

            if (hasSubtitle)
            {
                UIFactory.Place(UITheme.Label("Subtitle", fill, menu.Json.subtitle,
                        18, UITheme.Muted, TextAnchor.UpperCenter, false).rectTransform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -100f), new Vector2(520f, 30f));
            }

            for (int i = 0; i < items.Count; i++)
            {
                MenuItemJson item = items[i];
                MenuButton button = MenuButton.Create(item.id, fill, item.label ?? item.id,
                    () => MenuScript.Click(menu, item.id), MenuScript.Style(item.style), 24,
                    KeyLabels.Expand(item.hint));

                RectTransform buttonRect = button.Rect;
                UIFactory.Place(buttonRect,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -titleTop - i * (ButtonHeight + Gap)),
                    new Vector2(480f, ButtonHeight));

                // Focus starts on the first item that is shown, which is not always the first one
                // in the data.
                if (i == 0)
                {
                    DefaultSelection = button;
                }
            }

            if (!string.IsNullOrEmpty(menu.Json.footer))
            {
                Footer(menu.Json.footer);
            }
        }
    }
}
