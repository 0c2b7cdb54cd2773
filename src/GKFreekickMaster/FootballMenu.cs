/*
 * Builds the mod's NativeUI menu for a GTA V script and forwards its choices to the Main script.
 * The constructor creates a main menu with a Start/Stop item and three submenus. Item and checkbox
 * events then call Main's start, cleanup, ball-spawn and visibility-toggle methods. The modStarted
 * flag is shared by the start button, the Spawn Ball handler and SetModStarted. The menu is drawn
 * and handles input only while OnTick is called each frame, and ShowMenu flips its visibility.
 */
using System;
using GTA;
using GTA.UI;
using GTA.Native;
using GTA.Math;
using System.Collections.Generic;
using NativeUI;

namespace GKFreekickMaster
{
    public class FootballMenu
    {
        private readonly MenuPool _menuPool;
        private readonly UIMenu _mainMenu;
        /// <summary>
        /// This flag decides whether the start button starts or stops the mod and whether Spawn
        /// Ball does anything. SetModStarted lets Main set it from outside the menu.
        /// </summary>
        private bool modStarted = false;
        private Main _mainScript;
        public void SetModStarted(bool started)
        {
            modStarted = started;
        }

        public FootballMenu(Main script)
        {
            _mainScript = script;
            _menuPool = new MenuPool();
            _mainMenu = new UIMenu("GK FreeKickMaster", "~b~MENU PRINCIPAL");
            
            _menuPool.Add(_mainMenu);
            CreateMenu();
        }

        private void CreateMenu()
        {
            // Sub-Menús
            var startButton = new UIMenuItem("Start Mod", "Starts the football mod with goalkeeper");
            _mainMenu.AddItem(startButton);
            // AddSubMenu returns the submenu and also adds a parent item to the main menu. The
            // code keeps that ParentItem so the submenu can be greyed out or re-enabled later.
            var goalkeeperSubmenu = _menuPool.AddSubMenu(_mainMenu, "Goalkeeper Settings", "Goalkeeper options");
            var ballSubmenu = _menuPool.AddSubMenu(_mainMenu, "Ball Settings", "Ball options");
            var controlsSubmenu = _menuPool.AddSubMenu(_mainMenu, "Controls", "View mod controls");

            // Botón ShowZones
            var showZonesCheckbox = new UIMenuCheckboxItem("Show Zones", false, "Enable/Disable goalkeeper zone visualization");
            goalkeeperSubmenu.AddItem(showZonesCheckbox);
            var showInformationCheckbox = new UIMenuCheckboxItem("Show Information", false, "Enable/Disable goalkeeper zone visualization");
            goalkeeperSubmenu.AddItem(showInformationCheckbox);

            // Botón Crear Nueva Pelota
            var spawnBallButton = new UIMenuItem("Spawn Ball", "Creates a new ball");
            ballSubmenu.AddItem(spawnBallButton);

            // Controles
            var controlItems = new List<UIMenuItem>
            {
                new UIMenuItem("~y~X: ~w~Charge Shot", "Hold to charge shot power"),
                new UIMenuItem("~y~E: ~w~Short Pass", "Performs a short pass"),
                new UIMenuItem("~y~Q: ~w~Long Pass", "Performs a long pass")
            };

            foreach (var control in controlItems)
            {
                controlsSubmenu.AddItem(control);
                // Since C# 5, a foreach variable is a fresh variable on each pass. So each lambda
                // shows its own item's description, for 2000 ms.
                control.Activated += (sender, selectedItem) => {
                    Screen.ShowSubtitle(control.Description, 2000);
                };
            }

            // Estado inicial
            goalkeeperSubmenu.ParentItem.Enabled = false;
            // The three submenus stay locked until Start Mod is pressed. The start handler unlocks
            // them and locks them again on stop.
            ballSubmenu.ParentItem.Enabled = false;
            controlsSubmenu.ParentItem.Enabled = false;

            // Eventos del checkbox
            showZonesCheckbox.CheckboxEvent += (sender, checkedState) => {
                // The new checked state is not passed on. Each click calls the toggle, so Main's
                // setting flips once per click.
                if (_mainScript != null)
                {
                    _mainScript.ToggleZonesVisibility();
                }
            };
            showInformationCheckbox.CheckboxEvent += (sender, checkedState) => {
                if (_mainScript != null)
                {
                    _mainScript.ToggleInfoVisibility();
                }
            };
            
            spawnBallButton.Activated += (sender, selectedItem) => {
                // Before the mod is started, selecting Spawn Ball is silently ignored.
                if (modStarted)
                {
                    _mainScript.CreateBall();
                }
            };
            
            startButton.Activated += (sender, selectedItem) => {
                if (!modStarted)
                {
                    // On the first press the mod starts, the item is renamed to Stop Mod, and the
                    // submenus unlock. The next press takes the else branch and undoes all of
                    // this.
                    _mainScript.StartMod();
                    modStarted = true;
                    startButton.Text = "Stop Mod";
                    goalkeeperSubmenu.ParentItem.Enabled = true;
                    ballSubmenu.ParentItem.Enabled = true;
                    controlsSubmenu.ParentItem.Enabled = true;
                }
                else
                {
                    _mainScript.CleanupMod();
                    modStarted = false;
                    startButton.Text = "Start Mod";
                    goalkeeperSubmenu.ParentItem.Enabled = false;
                    ballSubmenu.ParentItem.Enabled = false;
                    controlsSubmenu.ParentItem.Enabled = false;
                    // Only the Show Zones checkbox is unchecked here after cleanup.
                    showZonesCheckbox.Checked = false;
                }
            };
        }

        public void OnTick(object sender, EventArgs e)
        {
            // The menus are drawn and read input only during this call, so it must run every
            // frame.
            _menuPool.ProcessMenus();
        }

        public void ShowMenu()
        {
            // Each call flips visibility, so one key can both open and close the main menu.
            _mainMenu.Visible = !_mainMenu.Visible;
        }
    }
}
