/*
 * Shows one player profile's shared gingerbread levels on a 5 by 3 grid and lets the user move a
 * cursor, request downloads, view a downloaded level (optionally as a snowball fight), invite
 * friends or throw a level out. The constructor loads the layout and textures, binds the XUL views
 * and strings, fills the grid once, asks the profile to update, and decides whether the tutorial
 * shows. Update runs each frame: it rebuilds the grid every 181 calls, relabels the A action from
 * the selected level's state, and handles input only while the game has control. The two draw
 * methods render from the same Info array, Rotation and FrameNumber that Update maintains. The
 * overlay subclass differs only in navigating back to MapScreen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace BelleTro
{
    /// <summary>
    /// Grid screen over MapSelectBase5x3; the cursor position comes from CurMapX and CurMapY, and
    /// GetSelection turns it into an index into Info.
    /// </summary>
    public class AvailableMapsScreen : MapSelectBase5x3
    {
        /// <summary>
        /// PlayerProfile may be null, which leaves the grid empty and the GamerTag null.
        /// </summary>
        public AvailableMapsScreen(PlayerProfile PlayerProfile,string Message,string BackMessage,bool ForceTutorial)
        {
            // The field is set before Refresh below, because Refresh reads this.PlayerProfile to
            // fill the grid.
            this.PlayerProfile = PlayerProfile;
            GamerTag = PlayerProfile != null ? PlayerProfile.GamerTag : null;

            // Load available gingerbreads
            Game.XULBase.CursorsEnabled = false;
            Game.HandleNavigationEvent(XULGame.NavigateTo,"Screens\\DownloadMap.xml");
            Cursor = Game.Content.Load<Texture2D>("Title\\CursorMove");
            GingerOverlay = Game.Content.Load<Texture2D>("Holiday\\GingerOverlay");
            GingerbreadSquare = Game.Content.Load<Texture2D>("Holiday\\GingerSquare");
            Peppermint = Game.Content.Load<Texture2D>("Holiday\\Peppermint");
            var T = GetGame().SandV3;
            
            Game.XULBase.AddView("mapselect",new XUL.XULView(DrawViewport));
            Game.XULBase.AddView("cursorview",new XUL.XULView(DrawCursorViewport));
            XULBAction.String = BackMessage;
            Refresh();
            Game.XULBase.SetVariable("ConnectedPlayer",XULConnectedPlayer);
            // With a null profile GamerTag is null, and C# string concatenation treats null as
            // empty, so the title reads "'s Gingerbread Gallery".
            XULConnectedPlayer.String = GamerTag + "'s Gingerbread Gallery";
            Game.XULBase.SetVariable("AAction",XULAAction);
            Game.XULBase.SetVariable("BAction",XULBAction);
            Game.XULBase.SetVariable("DownloadMessage",XULDownloadMessage);
            Game.XULBase.SetVariable("BottomMessage",XULBottomMessage);
            XULBottomMessage.String = "";
            XULDownloadMessage.String = Message;

            if (PlayerProfile != null)
            {
                // Request that we get the gingerbreads after we go to this screen
                PlayerProfile.UpdateLocal();
                PlayerProfile.UpdateConnected();
                // Profiles of other players also ask the remote client for their profile.
                if (!PlayerProfile.IsLocal)
                    PlayerProfile.ClientRequestProfile();
            }

            // Am I viewing my own gallery? Show the tutorial if there's none there
            var GingerGame = GingerbreadHolidayGame.GetGame();
            var Me = GingerGame.PlayerProfiles.MyProfile();
            // When someone else's gallery is shown, its owner gets a message and the tutorial
            // stays hidden.
            if (Me != PlayerProfile)
            {
                GingerGame.GingerbreadSharing.SendNetworkMessage(Me.GamerTag + " is viewing your gallery",PlayerProfile);
                TutorialVisible = false;
            }
            else
                TutorialVisible = (Me.SharedLevels.Count() == 0) || ForceTutorial;
        }
        /// <summary>
        /// Counts Update calls since the last Refresh; Update rebuilds the grid once it passes 180.
        /// </summary>
        public int RefreshTimeout = 0;
        /// <summary>
        /// Angle in radians, advanced by 0.01 each Update and wrapped near 2π; it drives the
        /// peppermint spin and the pulse of the highlighted cell.
        /// </summary>
        public float Rotation;
        /// <summary>
        /// Counts Update calls and is reset to 0 by Refresh; it is the clock that
        /// SquareInfo.JitterFrame is compared against.
        /// </summary>
        public int FrameNumber = 0;
        public string GamerTag;
        public Texture2D Cursor;
        /// <summary>
        /// One cell per grid position, indexed as X + Y * 5, so 15 in all; Refresh replaces each
        /// entry.
        /// </summary>
        public SquareInfo[] Info = new SquareInfo[3 * 5];

        /// <summary>
        /// These strings are bound to XUL variables by name in the constructor, so setting .String
        /// changes the text the layout shows.
        /// </summary>
        public XUL.XULString XULConnectedPlayer = new XUL.XULString();
        public XUL.XULString XULAAction = new XUL.XULString();
        public XUL.XULString XULBAction = new XUL.XULString();
        public XUL.XULString XULDownloadMessage = new XUL.XULString();
        public XUL.XULString XULBottomMessage = new XUL.XULString();
        public Texture2D GingerOverlay;
        public Texture2D GingerbreadSquare;
        public Texture2D Peppermint;

        /// <summary>
        /// Linear scan that returns the first cell whose Object is this level, or null. The entries
        /// are never null once the constructor's Refresh has run.
        /// </summary>
        public SquareInfo FindSquare(LevelInfo LI)
        {
            foreach (var I in Info)
            {
                if (I.Object == LI)
                    return I;
            }
            return null;
        }
        public void UpdateSquare(SquareInfo SI)
        {
            // Precondition: the cell must hold a LevelInfo, because the other overload reads LI's
            // properties.
            UpdateSquare(SI,SI.Object as LevelInfo);
        }
        public void UpdateSquare(SquareInfo SI,LevelInfo LI)
        {
            // Later checks overwrite earlier ones, so the priority is downloaded, then error, then
            // downloading, then waiting, then "Preview". For example, a level that is both
            // WantDownload and IsDownloading shows the percent.
            SI.Text3 = "Preview";
            if (LI.WantDownload)
                SI.Text3 = "Waiting...";
            if (LI.IsDownloading)
                SI.Text3 = GetGame().Interface.LevelReceiver.GetPercent()+"%";
            if (LI.ErrorDownloading)
                SI.Text3 = "Error";
            if (LI.IsDownloaded)
                SI.Text3 = "";
            SI.Text1 = "";
            SI.Texture = LI.GetPreview();
            // Storing the level lets FindSquare, GetSelectedLevel and Update map a cell back to
            // it.
            SI.Object = LI; // So we know which one we reference
        }
        public void Refresh()
        {
            // Update all
            FrameNumber = 0;
            // Each cell becomes a fresh SquareInfo, so preview, texts and jitter from the previous
            // fill are dropped.
            for (int I = 0; I < 3 * 5; I++)
            {
                Info[I] = new SquareInfo();
            }

            int Index = 0;
            var P = PlayerProfile;
            if (P != null)
            {
                // Cells are filled in SharedLevels order. Only the first 15 levels fit, and cells
                // after the last level stay empty.
                foreach (var LI in P.SharedLevels)
                {
                    if (Index >= Info.Count())
                        break;
                    UpdateSquare(Info[Index],LI);
                    Index++;
                }
            }
        }

        // Returns the selected level under the cursor
        LevelInfo GetSelectedLevel()
        {
            // Returns null when the cell under the cursor is empty.
            int CursorPos = GetSelection();
            return Info[CursorPos].Object as LevelInfo;
        }

        private bool TutorialVisible;
        private PlayerProfile PlayerProfile;
        /// <summary>
        /// Returns the first gamer in the current network session who is not local, or null when
        /// every gamer is local.
        /// </summary>
        public static NetworkGamer FindTarget()
        {
            NetworkGamer T = null;
            foreach (var C in Game1.GetGame().NetworkSync.NetworkSession.AllGamers)
            {
                if (!C.IsLocal)
                {
                    T = C;
                    break;
                }
            }

            return T;
        }
        public override void Update()
        {
            RefreshTimeout++;
            // Starting from 0, the 181st call passes 180, so the grid is rebuilt from SharedLevels
            // about every 181 frames.
            if (RefreshTimeout > 180)
            {
                Refresh();
                RefreshTimeout = 0;
            }
            bool Send = false;

            var Game = GingerbreadHolidayGame.GetGame();
            // The widget may be missing from the layout, so the lookup is null-checked; its
            // visibility is reapplied every frame.
            var TutorialWidget = Game.XULBase.GetWidget("Tutorial");
            if (TutorialWidget != null)
                TutorialWidget.Visible = TutorialVisible;
            
            Rotation += 0.01f;
            float TwoPI = 6.28318f;
            // 6.28318 approximates 2π. For example, 6.285 wraps to 0.00182, so the spin keeps
            // going without a jump.
            if (Rotation > TwoPI)
                Rotation = Rotation - TwoPI;

            FrameNumber++;

            // Disable actions
            bool HasDownload = false;
            // These flags collect the requested actions from state and input; they are acted on
            // only after the HasControl check below.
            bool SnowballFight = false;

            // Check download status
            int CursorPos = GetSelection();
            var LI = Info[CursorPos].Object as LevelInfo;
            // Only the owner of the selected level has its connection status refreshed; the
            // Download branch below depends on it.
            if (LI!=null)
                LI.Owner.UpdateConnected();
            // Squares that are still downloading are re-rendered every frame, so the percent text
            // moves between full Refreshes.
            foreach (var I in Info)
            {
                var LL = I.Object as LevelInfo;
                if (LL != null)
                {
                    if (LL.IsDownloading)
                    {
                        UpdateSquare(I,LL);
                    }
                }
            }
            bool DeleteEnabled = false;
            // Order matters here. An empty cell gives "-". A downloaded level enables View (A) and
            // snowball fight (Y). A downloading level shows Waiting. A level whose owner is
            // connected offers Download, or shows Waiting once requested. Anything else, such as
            // an offline owner with no local copy, is "Unavailable".
            if ((LI == null) || (Info[CursorPos].Object==null))
                XULAAction.String = "-";
            else if (LI.IsDownloaded)
            {
                // This flag only sets the visibility of the StreetButton2 widget.
                DeleteEnabled = true;
                XULAAction.String = "View Gingerbread";
                if (NewA)
                    Send = true;
                if (NewY)
                    SnowballFight = true;
            }
            else if (LI.IsDownloading)
                XULAAction.String = "Waiting";
            else if (LI.Owner.IsConnected && !LI.IsDownloaded)
            {
                if (!LI.WantDownload)
                {
                    if (NewA)
                        HasDownload = true;

                    XULAAction.String = "Download";
                }
                else
                    XULAAction.String = "Waiting";
            }
            else
                XULAAction.String = "Unavailable";

            var WidgetButton = Game.XULBase.GetWidget("StreetButton2");
            if (WidgetButton!=null)
                WidgetButton.Visible = DeleteEnabled;

            // Everything above runs each frame. Input handling below is skipped while the game
            // lacks control.
            if (!Game.HasControl())
                return;

            // Go back
            if (NewBack || NewB)
            {
                // Going back is handed to FadeOut as its second callback; the first callback is
                // empty.
                Game.FadeOut(() =>
                {
                },()=>{
                    PreviousScreen();
                });
            }


            // Move the cursor
            if (NewUp)
            {
                // Each move is clamped to the 5 by 3 grid (Y 0 to 2, X 0 to 4), and the cue plays
                // only when the cursor actually moves.
                if (CurMapY > 0)
                {
                    CurMapY--;
                    Game.Audio.PlayCue("CollectCandy");
                }
            }
            if (NewDown)
            {
                if (CurMapY < 2)
                {
                    CurMapY++;
                    Game.Audio.PlayCue("CollectCandy");
                }
            }
            if (NewLeft)
            {
                if (CurMapX > 0)
                {
                    CurMapX--;
                    Game.Audio.PlayCue("CollectCandy");
                }
            }
            if (NewRight)
            {
                if (CurMapX < 4)
                {
                    CurMapX++;
                    Game.Audio.PlayCue("CollectCandy");
                }
            }

            // Update jitter
            int NewCursorPos = GetSelection();
            // The newly selected cell gets 20 frames of jitter, counted down in DrawViewport as
            // JitterFrame minus FrameNumber.
            if (CursorPos != NewCursorPos)
            {
                Info[NewCursorPos].JitterFrame = FrameNumber + 20;
            }

            // Invite friends
            if (NewX)
            {
                Game.FadeOut(()=> 
                {
                    Game.ActiveScreen = new ConnectedPlayersScreen("Select friends to invite to your gallery. Your online friends are displayed.");
                });
            }

            // View the gingerbread, optionally as a snowball fight
            if (Send || SnowballFight)
            {
                if (LI == null)
                    return;

                var GingerGame = GingerbreadHolidayGame.GetGame();
                var CSP = GingerGame.PlayerProfiles.MyProfile();
                // When the level belongs to someone else, its owner is told who is viewing it.
                if (CSP!=PlayerProfile)
                    GingerGame.GingerbreadSharing.SendNetworkMessage(CSP.GamerTag + " viewing your gingerbread",PlayerProfile);
                Game.Audio.PlayCue("CompleteStar");
                var Profiles = GingerbreadHolidayGame.GetGame().PlayerProfiles;
                var PP = Profiles.FindProfile(GamerTag);
                // The path is built from the profile found again by GamerTag, plus the level's
                // file name.
                String FileName = PP.GetPath() + LI.FileName;
                // Start!
                #region
                Game.Screen = XULGame.Screens.Game;
                // The game state is prepared before the fade: the first avatar is marked ready,
                // the street is set to the level's stage, the physics layer and street are reset,
                // and then the file is loaded.
                var S = GetGame().SandV3;
                S.Avatars.Avatars[0].Ready = true;
                S.GingerbreadHoliday.Town.CurrentStreet = LI.Stage;
                S.PhysicsLayer.Clear();
                S.GingerbreadHoliday.Street.Reset();
                S.Load(FileName,null);
                S.LastSaveFile = FileName;
                S.GingerbreadHoliday.PlayStreetMusic(S.GingerbreadHoliday.Town.CurrentStreet);
                S.GingerbreadHoliday.OnStartStreet(S.GingerbreadHoliday.Town.CurrentStreet,false,true);
                // A new StreetInfo marked completed and as a shared level replaces the current
                // street reference for this viewing session.
                S.GingerbreadHoliday.Town.CurrentStreetRef = new StreetInfo();
                S.GingerbreadHoliday.Town.CurrentStreetRef.WasCompleted = true;
                S.GingerbreadHoliday.Town.CurrentStreetRef.IsPlayingSharedLevel = true;
                // Y cannot exit the street. The snowball flag comes from pressing Y on this
                // screen, and the timer and status text are set for viewing.
                S.GingerbreadHoliday.Street.CanExitWithY = false;
                S.GingerbreadHoliday.Street.SnowballFight = SnowballFight;
                S.GingerbreadHoliday.Street.TimerRemaining = 7200;
                S.XULGameplayInfo.String = "Viewing gingerbread. Press Start to exit";
                S.HintLayer.ClearHints();
                Game.FadeOut(()=> 
                {
                    var Next = new GingerbreadGameplayScreen();
                    Next.ExitTo = new Operation(()=>
                    {
                        // Leaving the level builds a new gallery screen for the same profile, so
                        // the constructor runs again: a fresh grid, update requests and no forced
                        // tutorial.
                        Game.ActiveScreen = new AvailableMapsScreen(PP,"","Back",false);
                    });
                    Game.ActiveScreen = Next;
                });
                #endregion
            }

            // Want download?
            if (HasDownload)
            {
                if (LI != null)
                {
                    // The square is redrawn at once, so it shows "Waiting..." by UpdateSquare's
                    // priority order.
                    LI.WantDownload = true;
                    UpdateSquare(Info[CursorPos]);
                }
            }

            // Remove
            if (NewRShoulder)
            {
                if (Info[CursorPos].Object != null)
                {
                    var LL = GetSelectedLevel();
                    var GingerGame = GingerbreadHolidayGame.GetGame();
                    if (LL != null)
                    {
                        // The deletion runs in the confirmation callback under Game.Lock. The
                        // finally block unlocks even if Delete or saving throws.
                        Util.AreYouSure("Trash gingerbread", "Throw out your gingerbread? Are you sure?", new Operation(() =>
                        {
                            try
                            {
                                Game.Lock();
                                LL.Delete();
                                var CP = GingerbreadHolidayGame.GetGame().PlayerProfiles.FindProfile(GamerTag);
                                // The level is removed from the list only for a local profile, an
                                // offline owner or a failed download. Otherwise its entry stays
                                // and only the file and thumbnail are dropped.
                                if (CP.IsLocal || !CP.IsConnected || LL.ErrorDownloading)
                                    CP.SharedLevels.Remove(LL);
                                LL.Thumbnail = null;
                                CP.OnChangeProfile();
                                Game.Audio.PlayCue("WantPresent");
                                CP.UpdateCounts();
                                GingerGame.PlayerProfiles.SaveAllProfiles();
                                Refresh();
                                UpdateControls();
                            }
                            finally
                            {
                                Game.Unlock();
                            }
                        }));
                    }
                    // These lines run as soon as AreYouSure returns, whatever the callback does.
                    // Refresh rebuilds the grid from SharedLevels, so the cleared cell is filled
                    // again while the level is still listed.
                    Info[CursorPos].Clear();
                    GingerbreadHolidayGame.GetGame().PlayerProfiles.SaveAllProfiles();
                    Refresh();
                }
            }
        }

        public override void NextScreen()
        {
            // Both directions lead to ConnectedPlayersScreen with an empty message; the overlay
            // subclass overrides them.
            GetGame().ActiveScreen = new ConnectedPlayersScreen("");
        }

        public override void PreviousScreen()
        {
            GetGame().ActiveScreen = new ConnectedPlayersScreen("");
        }

        Rectangle ImageRect(int X,int Y,float Size)
        {
            // Only the X of Pos is used for both sides, so the rectangle is square; its top-left
            // is the cell's map position, truncated to int.
            float PixelSize = Pos(Size,Size).X;
            var Point = GetMapPosition(X,Y);
            return new Rectangle((int)Point.X,(int)Point.Y,(int)PixelSize,(int)PixelSize);
        }

        public void DrawViewport(XUL.BoxRenderer Renderer)
        {
            // The renderer's viewport is stored before the Pos and GetMapPosition calls that
            // follow.
            Viewport = Renderer.GraphicsDevice.Viewport;
            Renderer.SpriteBatch.Begin();
            float SubSize = Pos(20,20).X;
            int CurCursor = GetSelection();
            Vector2 CaptionOffset = Pos(new Vector2(0,6));
            Vector2 TextOffset = Pos(new Vector2(2,1));
            // X runs 0 to 4 and Y runs 0 to 2, which matches the X + Y * 5 index used for Small.
            // The empty catch skips a cell that fails to draw, so the rest of the grid is still
            // drawn.
            for (int X = 0; X < 5; X++)
            {
                for (int Y = 0; Y < 3; Y++)
                {
                    try
                    {
                        int I = GetSelection(X,Y);
                        var SI = Info[I];

                        Color Color = Color.White;
                        if (I == CurCursor)
                        {
                            // Brightness ranges from 0.75 to 0.95. Rotation*10 moves 0.1 rad per
                            // frame, so one pulse takes about 63 frames.
                            float Brightness = 0.85f + (float)Math.Cos(Rotation * 10) * 0.1f;
                            Color = new Color(Brightness,Brightness,Brightness);
                        }
                        int Jitter = SI.JitterFrame - FrameNumber;
                        Vector2 JitterOffset = Vector2.Zero;
                        if (Jitter > 0)
                        {
                            // Amplitude shrinks with the countdown. At Jitter 20, sin(6.67) × 8 ≈
                            // 3, so the cell shifts about 3 pixels once truncated to int.
                            JitterOffset = new Vector2((float)Math.Sin(Jitter / 3f) * (Jitter * 0.4f),0);
                        }
                        Texture2D Small = Info[X + Y * 5].Texture;
                        if (Small != null)
                        {
                            Vector2 PosOffset;
                            // The preview is drawn at 15.5 units, always white, nudged by a small
                            // offset and the jitter.
                            Rectangle RX = ImageRect(X,Y,15.5f);
                            RX.X = RX.X + (int)JitterOffset.X;
                            PosOffset = Pos(-0.3f,0.4f);
                            RX.X = RX.X + (int)PosOffset.X;
                            RX.Y = RX.Y + (int)PosOffset.Y;
                            Renderer.SpriteBatch.Draw(Small,RX,null,Color.White,0,Vector2.Zero,SpriteEffects.None,0);
                        }
                        {
                            Vector2 PosOffset;
                            // The 19-unit frame is drawn after the preview, so it sits on top: the
                            // overlay when there is a preview, otherwise the plain gingerbread
                            // square. Only the frame gets the pulse tint.
                            Rectangle R = ImageRect(X,Y,19);
                            R.X = R.X + (int)JitterOffset.X;
                            PosOffset = Pos(-2.25f,-1.5f);
                            R.X = R.X + (int)PosOffset.X;
                            R.Y = R.Y + (int)PosOffset.Y;
                            Texture2D SquareTexture = GingerOverlay;
                            if (Small==null)
                                SquareTexture = GingerbreadSquare;
                            Renderer.SpriteBatch.Draw(SquareTexture,R,null,Color,0,Vector2.Zero,SpriteEffects.None,0);
                        }
                        // The three text lines stack downward in CaptionOffset steps from the
                        // cell's corner.
                        Vector2 Position = GetMapPosition(X,Y) + TextOffset;
                        float Scale = PosX(0.07f);
                        if (SI.Text1 != null)
                            Renderer.SpriteBatch.DrawString(Renderer.Font,SI.Text1,Position+JitterOffset,Color.White,0,Vector2.Zero,Scale,SpriteEffects.None,0);
                        if (SI.Text2 != null)
                            Renderer.SpriteBatch.DrawString(Renderer.Font,SI.Text2,Position+JitterOffset + CaptionOffset,Color.White,0,Vector2.Zero,Scale,SpriteEffects.None,0);
                        // Text3 is drawn in black shifted by (-1,1), then in white on top, which
                        // gives it a drop shadow.
                        if (SI.Text3 != null)
                            Renderer.SpriteBatch.DrawString(Renderer.Font,SI.Text3,Position+JitterOffset + CaptionOffset*2 + new Vector2(-1,1),Color.Black,0,Vector2.Zero,Scale,SpriteEffects.None,0);
                        if (SI.Text3 != null)
                            Renderer.SpriteBatch.DrawString(Renderer.Font,SI.Text3,Position+JitterOffset + CaptionOffset*2,Color.White,0,Vector2.Zero,Scale,SpriteEffects.None,0);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            Renderer.SpriteBatch.End();
        }

        public void DrawCursorViewport(XUL.BoxRenderer Renderer)
        {
            Renderer.SpriteBatch.Begin();
            var R = ImageRect(CurMapX,CurMapY,20);

            Vector2 Size = Pos(5,5);
            R = ImageRect(CurMapX,CurMapY,5);
            R.Width = (int)Size.X;
            R.Height = (int)Size.Y;
            Vector2 Offset = Pos(7,16);
            R.Y = R.Y + (int)Offset.Y;
            R.X = R.X + (int)Offset.X;
            // The origin is the texture's center, so the peppermint spins about its center, which
            // lands at the cell position plus Pos(7,16).
            Renderer.SpriteBatch.Draw(Peppermint,R,null,Color.White,Rotation,new Vector2(Peppermint.Width / 2,Peppermint.Height / 2),SpriteEffects.None,0);

            Renderer.SpriteBatch.End();
        }

    }

    /// <summary>
    /// Same gallery screen, but both the next and previous navigation go to MapScreen.
    /// </summary>
    public class AvailableMapsOverlayScreen : AvailableMapsScreen
    {
        public AvailableMapsOverlayScreen(PlayerProfile PlayerProfile,string Message,string BackMessage,bool ForceTutorial) : base(PlayerProfile, Message, BackMessage, ForceTutorial) {}
        public override void NextScreen()
        {
            GetGame().ActiveScreen = new MapScreen();
        }

        public override void PreviousScreen()
        {
            GetGame().ActiveScreen = new MapScreen();
        }
    }
}
