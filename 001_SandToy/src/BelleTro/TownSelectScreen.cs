/*
 * Runs town selection. It lists five town slots, each loaded into its own TownInfo, and draws them
 * through a "townselect" view handler with a spinning cursor by the current one. Update moves
 * Holiday.CurrentTown within 0 to 4 and reloads the selected town and its completion count. Y
 * opens options and Back or B returns to the title. Next goes to avatar selection, and the right
 * shoulder deletes the town after a confirm box. A delete confirmed in the box's callback only
 * sets NeedReload, and the next Update rebuilds the list. The constructor makes only the primary
 * player's avatar active.
 */
using System;
using System.Collections.Generic;
using SandToy;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using XUL;

namespace BelleTro
{
	public class TownSelectScreen : MenuScreen
    {
        private GingerbreadLand GingerbreadLand = new GingerbreadLand();
        public bool NeedReload;
        public List<TownInfo> Towns = new List<TownInfo>();
        public Texture2D GingerBar;
        public Texture2D Cursor;
        public Texture2D Star;
        public float Rotation;
        #region Widgets
        XULString XULCompletionPercent = new XULString();
        #endregion

        public TownSelectScreen()
		{
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\SelectTown.xml");

            Game.XULBase.SetVariable("CompletionPercent", XULCompletionPercent);
            Holiday.XULTownName.String = "Ginger";
            // LoadTown below overwrites this straight away with the loaded count over 15.
            XULCompletionPercent.String = "0/12";
            
            // This TownInfo tracks the current town for the completion text. It is kept apart from
            // the per-row entries in Towns.
            TownInfo = new TownInfo(Holiday, this);
            LoadTown();
            
            GingerBar = Game.Content.Load<Texture2D>("Holiday\\GingerLevelBar");

            Cursor = Game.Content.Load<Texture2D>("Holiday\\Peppermint");
            Star = Game.Content.Load<Texture2D>("Holiday\\Star");     

            // Removing first lets a new instance replace the handler that an earlier one
            // registered under the same name.
            Game.XULBase.ViewHandlers.Remove("townselect");
            Game.XULBase.ViewHandlers.Add("townselect", Draw);

            #region Set avatar states
            // All four avatars are turned off and then only the primary player's is turned on, so
            // the others start out not joined on the avatar screen.
            PlayingStreet Street = Game.SandV3.GingerbreadHoliday.Street;
            Street.Avatars[0].Active = false;
            Street.Avatars[1].Active = false;
            Street.Avatars[2].Active = false;
            Street.Avatars[3].Active = false;

            Street.Avatars[(int)Game.PrimaryPlayer].Active = true;
            #endregion

            LoadAllTowns();
        }

        void LoadAllTowns()
        {
            // The list is rebuilt from scratch, so a deleted town is shown with freshly loaded
            // data.
            Towns.Clear();

            for(int i = 0; i < 5; i++)
            {
                TownInfo NewTownInfo = new TownInfo(Holiday, this);
                NewTownInfo.LoadTown(i);
                Towns.Add(NewTownInfo);
            }
            // Each row loads its town into Holiday, so the cursor's town is loaded last for the line under the list.
            LoadTown();
        }

        /// <summary>
        /// Resets the town name under TownNameLock, loads the current town, and shows its completed
        /// streets over 15. Returns whether the load succeeded.
        /// </summary>
        private bool LoadTown()
        {
            lock (Holiday.TownNameLock)
            {
                Holiday.TownName = "New Town";
            }

            bool Loaded = TownInfo.LoadTown(Holiday.CurrentTown);

            XULCompletionPercent.String =  TownInfo.StreetsCompleted  +  "/15";
            
            return Loaded;
        }

        public Viewport Viewport;

        /// <summary>
        /// Turns percentages of the viewport into pixels. With a 1280x720 viewport, (23, 7) becomes
        /// (294.4, 50.4).
        /// </summary>
        public Vector2 Pos(float X, float Y)
        {
            return Pos(new Vector2(X, Y));
        }

        public Vector2 Pos(Vector2 Position)
        {
            return new Vector2(Position.X * 0.01f * Viewport.Width, Position.Y * 0.01f * Viewport.Height);
        }

        
        private TownInfo TownInfo;
        /// <summary>
        /// Rows start at 12% of the viewport height and are spaced 15% apart. The cursor is shifted
        /// by that spacing times CurrentTown, so it lines up with the selected row.
        /// </summary>
        public void Draw(BoxRenderer Renderer)
        {
            float BarWidth = Pos(0, 15).Y;
            float CenterY = Pos(0, 12).Y;
            float BaseY = CenterY;

            int index = 0;
            foreach (TownInfo t in Towns)
            {
                t.Draw(BaseY, Renderer, Holiday.CurrentTown == index);
                BaseY += BarWidth;  
                index++;
            }

            {
                Vector2 Offset = Pos(8, 8);
                Vector2 Position = Pos(23, 7);

                Viewport = Renderer.GraphicsDevice.Viewport;
                Rectangle Rectangle = new Rectangle((int)Position.X, (int)(BarWidth * Holiday.CurrentTown) + (int)CenterY + (int)Position.Y, (int)Offset.X, (int)Offset.Y);

                // Rotation grows by 0.01 per draw and wraps after about 2π, so one full turn takes
                // about 628 draws.
                Rotation += 0.01f;

                float TwoPI = 6.28318f;
                if (Rotation > TwoPI)
                {
                    Rotation -= TwoPI;
                }

                Renderer.SpriteBatch.Begin();
                // The origin is the texture centre, so the cursor spins about its middle, which
                // sits on the rectangle's top-left corner.
                Renderer.SpriteBatch.Draw(Cursor, Rectangle, null, Color.White, Rotation, new Vector2(Cursor.Width, Cursor.Height) * 0.5f, SpriteEffects.None, 0);
                Renderer.SpriteBatch.End();
            }
            return;
        }

        #region Update
        public override void Update()
        {
            // Applies a delete confirmed in the message box callback on the next frame, before any
            // input is handled.
            if (NeedReload)
            {
                LoadAllTowns();
                NeedReload = false;
            }
            
            if (!Game.HasControl())
            {
                return;
            }

            #region Delete town
            // "Yes" is button index 1, so only that result deletes. Closing the box returns null
            // and does nothing.
            if (NewRShoulder)
            {
                if (!Guide.IsVisible)
                {
                    List<string> Buttons = new List<string>();
                    Buttons.Add("No");
                    Buttons.Add("Yes");

                    // Any exception from showing the box, or from ending it in its callback, is
                    // swallowed.
                    try
                    {
                        Guide.BeginShowMessageBox("Delete town", "This will delete your gingerbread town. Are you sure?", Buttons, 0, MessageBoxIcon.Alert, (e) =>
                        {
                            try
                            {
                                int? Result = Guide.EndShowMessageBox(e);

                                if (Result != null)
                                {
                                    if (Result == 1)
                                    {
                                        Holiday.DeleteTown(Holiday.CurrentTown);
                                        NeedReload = true;

                                        Game.Audio.PlayCue("WantPresent");
                                    }
                                }
                            }
                            catch { }
                        }, null);
                    }
                    catch { }
                }
            }
            #endregion

            #region Options
            if (NewY)
            {
                Game.Audio.PlayCue("WantPresent");
                Game.FadeOut(null, () => {
                    Game.ActiveScreen = new OptionScreen("Back to town selection");
                });
            }
            #endregion

            #region Update town
            int NumberOfTowns = 5;

            // CurrentTown stays within 0 to 4, so Up at 0 or Down at 4 does nothing.
            if ((NewUp) && (Holiday.CurrentTown > 0))
            {
                Holiday.CurrentTown--;
                Game.Audio.PlayCue("CollectCandy");
                LoadTown();
            }

            if ((NewDown) && (Holiday.CurrentTown < (NumberOfTowns - 1)))
            {
                Holiday.CurrentTown++;
                Game.Audio.PlayCue("CollectCandy");
                LoadTown();
            }
            #endregion

            #region Back to title
            if(NewBack || NewB)
            {
                Game.FadeOut(() => { }, () => {
                    Game.ActiveScreen = new TitleScreen("");
                });
            }
            #endregion

            // Control is checked again after the actions above, so Next acts only if control is
            // still held.
            if (!Game.HasControl())
            {
                return;
            }

            if (NewNext)
            {
                Game1.GetGame().Audio.PlayCue("CompleteStar");
                // The current town is loaded once more right before moving on to avatar selection.
                LoadTown();
                Game.FadeOut(null, () =>
                {
                    Game.ActiveScreen = new AvatarSelectScreen();
                });
            }
        }
        #endregion

        public override void Draw()
        {
            return;
        }
    }
}
