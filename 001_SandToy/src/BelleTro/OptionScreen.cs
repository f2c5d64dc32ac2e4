/*
 * Runs the options menu. The constructor binds XUL string variables for the volumes, toggles, back
 * text and tip. It then builds a list of MenuItem entries, each with optional left, right and
 * activate callbacks. Update moves MenuPosition with wraparound, calls the selected item's
 * callbacks, refreshes the shown strings and shows only the highlighted item's widget. Leaving
 * through item 0 or Back runs ExitOperation. It also saves settings if a left or right change
 * marked the screen Modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SandToy;
using Microsoft.Xna.Framework;
using XUL;

namespace BelleTro
{
    public class OptionScreen : MenuScreen
    {
        public delegate void Operation();
        /// <summary>
        /// Runs when item 0 is activated or Back is pressed. The constructor sets it to fade to
        /// town selection; being public, it can be replaced after construction.
        /// </summary>
        public Operation ExitOperation;
        public void UpdateTip()
        {
            // CurrentTip counts from 0 but is shown from 1, so tip 0 appears as "Tip #1: ...".
            Tip.String = string.Format("Tip #{0}: {1}", CurrentTip + 1, Game.Tips[CurrentTip]);
        }

        #region Widgets
        XULString MusicVolume = new XULString();
        XULString SFXVolume = new XULString();
        XULString Rumble = new XULString();
        XULString FallingIcing = new XULString();
        XULString BackText = new XULString();
        XULString Tip = new XULString();
        int CurrentTip = 0;
        #endregion

        #region Menu stuff
        /// <summary>
        /// Remembers which item widget UpdateCursor last showed, so it can be hidden when the
        /// selection moves.
        /// </summary>
        public string XULLastMenuItem = "";
        List<MenuItem> MenuItems = new List<MenuItem>();
        /// <summary>
        /// Set by any left or right change. It is checked on leaving to decide whether to save
        /// settings.
        /// </summary>
        public bool Modified;
        /// <summary>
        /// Index into MenuItems. The selected item's XULName picks the highlight widget.
        /// </summary>
        int MenuPosition = 0;
        #endregion

        public OptionScreen(string BackText)
        {
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\OptionScreen.xml");

            this.BackText.String = BackText;
            
            ExitOperation = () =>
            {
                Game.FadeOut(null, () =>
                {
                    Game.ActiveScreen = new TownSelectScreen();
                });
            };

            // UpdateStatus later only changes the String of these same objects and never binds
            // them again.
            Game.XULBase.SetVariable("MusicVolume", MusicVolume);        
            Game.XULBase.SetVariable("SFXVolume", SFXVolume);
            Game.XULBase.SetVariable("Rumble", Rumble);
            Game.XULBase.SetVariable("FallingIcing", FallingIcing);
            Game.XULBase.SetVariable("BackText", this.BackText);
            Game.XULBase.SetVariable("tips", Tip);
            UpdateStatus();
            UpdateTip();

            #region Create menu item
            // Item 0 is the exit entry. Update relies on index 0 both for Back and for saving
            // after activation.
            MenuItems.Add(new MenuItem
                ("0", "",
                    null,
                    null,
                    () => { ExitOperation(); }
                )
            );
            #endregion

            #region Abort
            // The abort item exists only when the screen is opened from gameplay, which moves the
            // volume items down by one. Outside gameplay, Update removes the "abortavailable"
            // widget.
            if (Game.SandV3.GingerbreadHoliday.Screen == GingerbreadHoliday.Screens.GamePlay)
            {
                MenuItems.Add(new MenuItem
                    ("abort", "",
                        null,
                        null,
                        () => { Game.SandV3.GingerbreadHoliday.Street.AbortStreet(); }
                    ));
            }
            #endregion

            #region Music volume
            // Left and right change the music volume by 0.2, reapply the volumes and play a click
            // cue.
            MenuItems.Add(new MenuItem
                ("1", "Music Volume",
                    () =>
                    {
                        Game.MusicVolume -= 0.2f;
                        Game.Audio.UpdateVolumes();
                        Game.Audio.PlayCue("CollectCandy");
                    },
                    () =>
                    {
                        Game.MusicVolume += 0.2f;
                        Game.Audio.UpdateVolumes();
                        Game.Audio.PlayCue("CollectCandy");
                    },
                    null)
                );
            #endregion

            #region SFX volume
            MenuItems.Add(new MenuItem
                ("2", "SFX Volume",
                    () =>
                    {
                        Game.SFXVolume -= 0.2f;
                        Game.Audio.UpdateVolumes();
                        Game.Audio.PlayCue("CollectCandy");
                    },
                    () =>
                    {
                        Game.SFXVolume += 0.2f;
                        Game.Audio.UpdateVolumes();
                        Game.Audio.PlayCue("CollectCandy");
                    },
                    null)
                );
            #endregion
        }

        /// <summary>
        /// Multiplies by 5 and rounds to a whole number, so 0.6 shows as "3" and 2.0 as "10".
        /// </summary>
        public string FloatToIntString(float Value)
        {
            return string.Format("{0:0}", Value * 10 / 2);
        }

        /// <summary>
        /// Halves the value and shows one decimal, so 1.4 gives "0.7".
        /// </summary>
        public string FloatToString(float Value)
        {
            return string.Format("{0:0.0}", Value / 2);
        }

        #region Update
        public void SaveChanges()
        {
            Game.SaveSettings(Game1.SettingFile);
        }

        public override void Update()
        {
            #region Remove abort?
            // Outside gameplay, the abort widget is detached from its parent and removed from
            // WidgetNames, and the remaining children are realigned.
            if (Game.SandV3.GingerbreadHoliday.Screen != GingerbreadHoliday.Screens.GamePlay)
            {
                XULWidget Abort = Game.XULBase.GetWidget("abortavailable");

                if (Abort != null)
                {
                    XULContainer Parent = Abort.Parent;
                    Parent.RemoveChild(Abort);
                    Game.XULBase.WidgetNames.Remove("abortavailable");
                    Parent.AlignChildren();
                }
            }
            #endregion
            // Runs before the control check so the highlight stays correct even while input is
            // blocked.
            UpdateCursor();

            if (!Game.HasControl())
            {
                return;
            }

            #region Make selection
            if (NewUp)
            {
                MenuPosition--;
                Game.Audio.PlayCue("CollectCandy");

                // Up from the first item wraps to the last; with three items, position 0 becomes
                // 2.
                if (MenuPosition < 0)
                {
                    MenuPosition = MenuItems.Count - 1;
                }
            }

            if (NewDown)
            {
                MenuPosition++;
                Game.Audio.PlayCue("CollectCandy");

                // Down past the last item wraps to 0.
                if (MenuPosition == MenuItems.Count)
                {
                    MenuPosition = 0;
                }
            }
            #endregion
            UpdateStatus();

            if ((MenuPosition < 0) || (MenuPosition >= MenuItems.Count()))
            {
                return;
            }

            MenuItem MenuItem = MenuItems[MenuPosition];

            if(MenuItem == null)
            {
                return;
            }

            // Activation wins over left and right in the same frame. After item 0's action runs, a
            // modified screen is saved.
            if ((NewNext) && (MenuItem.OnActivate != null))
            {
                Game.Audio.PlayCue("WantPresent");
                MenuItem.OnActivate();

                if ((MenuPosition == 0) && (Modified))
                {
                    SaveChanges();
                }
                return;
            }
            else
            {
                if ((NewLeft) && (MenuItem != null) && (MenuItem.OnLeft != null))
                {
                    MenuItem.OnLeft();
                    Modified = true;
                }

                if ((NewRight) && (MenuItem != null) && (MenuItem.OnRight != null))
                {
                    MenuItem.OnRight();
                    Modified = true;
                }
            }
           
            // Back runs the exit action directly, even when another item is selected.
            if(NewBack || NewB)
            {
                MenuItems[0].OnActivate();
                
                if (Modified)
                {
                    SaveChanges();
                }
            }

            // This second call picks up a MenuPosition changed earlier in this frame.
            UpdateCursor();
        }

        /// <summary>
        /// Shows the widget of the selected item. It hides the previous one only when the selection
        /// has changed, so the current widget is never hidden by mistake.
        /// </summary>
        void UpdateCursor()
        {
            MenuItem MenuItem = MenuItems[MenuPosition];
            XULWidget Widget = Game.XULBase.GetWidget(MenuItem.XULName);
            if (Widget != null)
            {
                Widget.Visible = true;
            }
            
            if (XULLastMenuItem != MenuItem.XULName)
            {
                Widget = Game.XULBase.GetWidget(XULLastMenuItem);
                if (Widget != null)
                {
                    Widget.Visible = false;
                }

                XULLastMenuItem = MenuItem.XULName;
            }
        }

        private void UpdateStatus()
        {
            // Volumes are shown scaled by FloatToIntString, so 1.2 becomes "6".
            MusicVolume.String = FloatToIntString(Game.MusicVolume);
            SFXVolume.String = FloatToIntString(Game.SFXVolume);
            Rumble.String = BoolString(Game.Rumble);
            FallingIcing.String = BoolString(Game.FallingIcing);
        }

        private string BoolString(bool Value)
        {
            if (Value)
            {
                return "On";
            }
            return "Off";
        }
        #endregion

        public override void Draw()
        {
            return;
        }
    }

    /// <summary>
    /// One menu row. A null callback means that direction or activation does nothing for the row.
    /// </summary>
    public class MenuItem
    {
        public Operation OnLeft;
        public Operation OnRight;
        public Operation OnActivate;
        public string Text;
        public string XULName;

        public MenuItem(string XULName, string Text, Operation OnLeft, Operation OnRight, Operation OnActivate)
        {
            this.XULName = XULName;
            this.Text = Text;
            this.OnLeft = OnLeft;
            this.OnRight = OnRight;
            this.OnActivate = OnActivate;
        }
    }
}
