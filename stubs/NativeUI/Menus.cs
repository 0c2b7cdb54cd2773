// Small working replacement of the NativeUI menu library, written from the calls in src/: menus,
// items, checkboxes and submenus, driven by the keyboard through the stand-in host, and printed to
// standard output whenever what the visible menu shows changes.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GTA;

namespace NativeUI
{
    public delegate void ItemActivatedEvent(UIMenu sender, UIMenuItem selectedItem);

    public delegate void ItemCheckboxEvent(UIMenuCheckboxItem sender, bool Checked);

    public class UIMenuItem
    {
        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
            Enabled = true;
        }

        public string Text { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }

        public event ItemActivatedEvent Activated;

        internal virtual void Select(UIMenu sender)
        {
            Activated?.Invoke(sender, this);
        }

        internal virtual string Box => "";
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description)
            : base(text, description)
        {
            Checked = check;
        }

        // Setting it from code raises nothing.
        public bool Checked { get; set; }

        public event ItemCheckboxEvent CheckboxEvent;

        internal override void Select(UIMenu sender)
        {
            Checked = !Checked;
            CheckboxEvent?.Invoke(this, Checked);
        }

        internal override string Box => Checked ? "[x] " : "[ ] ";
    }

    public class UIMenu
    {
        internal readonly string Title;
        internal readonly string Subtitle;
        internal readonly List<UIMenuItem> Items = new List<UIMenuItem>();
        internal UIMenu ParentMenu;
        internal int Index;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        public bool Visible { get; set; }

        // The item of the parent menu that opens this one.
        public UIMenuItem ParentItem { get; internal set; }

        public void AddItem(UIMenuItem item)
        {
            Items.Add(item);
        }

        internal string Render()
        {
            StringBuilder shown = new StringBuilder("[menu] " + Title + " - " + Subtitle);
            for (int i = 0; i < Items.Count; i++)
            {
                shown.Append("\n[menu] " + (i == Index ? "> " : "  ") + Items[i].Box + Items[i].Text
                    + (Items[i].Enabled ? "" : " (disabled)"));
            }
            return shown.ToString();
        }
    }

    public class MenuPool
    {
        private static readonly Keys[] menuKeys = { Keys.Up, Keys.Down, Keys.Return, Keys.Back };
        private readonly List<UIMenu> menus = new List<UIMenu>();
        private string shown = "";

        public void Add(UIMenu menu)
        {
            menus.Add(menu);
        }

        public UIMenu AddSubMenu(UIMenu parent, string text, string description)
        {
            UIMenuItem item = new UIMenuItem(text, description);
            parent.AddItem(item);
            UIMenu submenu = new UIMenu(parent.Title, text) { ParentItem = item, ParentMenu = parent };
            Add(submenu);
            return submenu;
        }

        /// <summary>
        /// Runs every frame: a key that went down since the last frame moves the cursor, selects or
        /// goes back on the visible menu.
        /// </summary>
        public void ProcessMenus()
        {
            // Only the keyboard is read, through the host; NativeUI's ProcessMenus also takes
            // controller and mouse input and draws each visible menu on screen.
            List<Keys> pressed = menuKeys.Where(Host.IsKeyJustPressed).ToList();
            UIMenu menu = menus.FirstOrDefault(candidate => candidate.Visible);
            if (menu != null && menu.Items.Count > 0)
            {
                int count = menu.Items.Count;
                if (pressed.Contains(Keys.Up))
                {
                    menu.Index = (menu.Index + count - 1) % count;
                }
                else if (pressed.Contains(Keys.Down))
                {
                    menu.Index = (menu.Index + 1) % count;
                }
                else if (pressed.Contains(Keys.Return))
                {
                    Select(menu, menu.Items[menu.Index]);
                }
            }
            if (menu != null && pressed.Contains(Keys.Back))
            {
                menu.Visible = false;
                if (menu.ParentMenu != null)
                {
                    menu.ParentMenu.Visible = true;
                }
            }
            // Instead of drawing, this stub prints the visible menu's text, only when it differs
            // from the last print and never before a menu has opened.
            Show();
        }

        private void Select(UIMenu menu, UIMenuItem item)
        {
            if (!item.Enabled)
            {
                return;
            }
            UIMenu submenu = menus.FirstOrDefault(candidate => candidate.ParentItem == item);
            if (submenu == null)
            {
                item.Select(menu);
                return;
            }
            menu.Visible = false;
            submenu.Visible = true;
        }

        private void Show()
        {
            UIMenu menu = menus.FirstOrDefault(candidate => candidate.Visible);
            string now = menu == null ? "[menu] closed" : menu.Render();
            if (now != shown && (shown != "" || menu != null))
            {
                System.Console.WriteLine(now);
            }
            shown = now;
        }
    }
}
