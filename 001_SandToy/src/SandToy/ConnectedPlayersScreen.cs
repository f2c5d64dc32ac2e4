/*
 * Shows the player profiles (local, connected and friends) as a grid of gingerbread squares and
 * lets the user move a spinning peppermint cursor over them to invite friends or open a player's
 * maps. The constructor binds the XUL text variables, loads the screen layout and textures, and
 * registers DrawViewport as the "mapselect" view. It then fills the profile list and copies it
 * into the Info squares. Each frame, Update rebuilds the list on a timer or when its size changes,
 * fills in gamer pictures lazily, sets the A/X button labels and handles input. DrawViewport only
 * reads Info, which Refresh fills, and finds each cell's slot through GetSelection.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XUL;
using Microsoft.Xna.Framework.GamerServices;

namespace SandToy
{
    /// <summary>
    /// Display data for one grid square: a picture, text lines, the object it stands for (a
    /// PlayerProfile on this screen) and the frame at which its shake ends.
    /// </summary>
    public class SquareInfo
    {
        public Texture2D Texture;
        /// <summary>
        /// DrawViewport shakes the square while JitterFrame minus FrameNumber is positive, so
        /// setting it to FrameNumber + 20 gives 20 frames of shrinking shake.
        /// </summary>
        public int JitterFrame;

        /// <summary>
        /// Resets the texts and texture but keeps Object and JitterFrame; ClearSquares replaces the
        /// instances instead of calling this.
        /// </summary>
        public void Clear()
        {
            Text1 = "";
            Text2 = "";
            Text3 = "";
            Texture = null;
        }

        public string Text1 = "";
        public string Text2 = "";
        public string Text3 = "";
        /// <summary>
        /// Update reads this back with an "as PlayerProfile" cast, so null or any other type counts
        /// as an empty square.
        /// </summary>
        public object Object;
    }


    public class ConnectedPlayersScreen : MapSelectBase6x4
    {
        /// <summary>
        /// Counts Update calls; once it passes 240 the profile list is rebuilt and the counter goes
        /// back to 0, so a rebuild happens every 241 frames.
        /// </summary>
        public int RefreshTimeout;
        /// <summary>
        /// Length of the profile list at the last Refresh; Update compares it with the current
        /// length to refresh early.
        /// </summary>
        public int ProfileCount;
        public XULString XULDownloadMessage = new XULString();
        public XULString XULAText = new XULString();
        public XULString XULXText = new XULString();
        public XULString XULBottomMessage = new XULString();

        public Texture2D Cursor;
        /// <summary>
        /// Refresh fills these 24 slots from index 0 in profile order and stops when they are full,
        /// so later profiles get no square.
        /// </summary>
        public SquareInfo[] Info = new SquareInfo[24];
        int CurrentSquare;
        /// <summary>
        /// Angle in radians, advanced by 0.01 per Update and wrapped at about 2π; drives both the
        /// peppermint spin and the pulse of the selected square.
        /// </summary>
        public float Rotation;
        public int FrameNumber;
        public Texture2D Peppermint;
        public Texture2D GingerbreadSquare;
        

        /// <summary>
        /// The four XUL variables are set before HandleNavigationEvent loads the layout.
        /// GingerbreadSquare and Peppermint are used only by DrawViewport, so their load order
        /// relative to the profile refresh does not matter.
        /// </summary>
        public ConnectedPlayersScreen(string Message)
        {
            ((XULScreen)Game).XULBase.SetVariable("DownloadMessage", XULDownloadMessage);
            ((XULScreen)Game).XULBase.SetVariable("AText", XULAText);
            ((XULScreen)Game).XULBase.SetVariable("XText", XULXText);
            ((XULScreen)Game).XULBase.SetVariable("BottomMessage", XULBottomMessage);

            XULDownloadMessage.String = Message;

            ((XULScreen)Game).XULBase.CursorsEnabled = false;

            ((XULGame)Game).HandleNavigationEvent(XULNavigationEvent.Restart, "Screens\\ConnectedPlayers.xml");
            Cursor = ((Microsoft.Xna.Framework.Game)Game).Content.Load<Texture2D>("Title\\CursorMove");
          
            SandGameClass SandGame = Game1.GetGame();

            GingerbreadHolidayGame MyGame = SandGame.SandV3.GingerbreadHoliday;

            ((XULScreen)Game).XULBase.AddView("mapselect", DrawViewport);


            ClearSquares();
            GingerbreadSquare = ((Microsoft.Xna.Framework.Game)Game).Content.Load<Texture2D>("Holiday\\GingerSquare");
            UpdateProfiles();
            Refresh();

            Peppermint = ((Microsoft.Xna.Framework.Game)Game).Content.Load<Texture2D>("Holiday\\Peppermint");

        }

        /// <summary>
        /// Gives every slot a fresh SquareInfo, which also drops Object and JitterFrame. It resets
        /// CurrentSquare, the next slot Refresh writes to, to 0.
        /// </summary>
        public void ClearSquares()
        {
            for (int i = 0; i < Info.Count(); i++)
            {
                Info[i] = new SquareInfo();
            }

            CurrentSquare = 0;

        }

        /// <summary>
        /// Rebuilds the profile list: adds local, connected and friend profiles, drops offline ones
        /// after all the adds, then reorders. The squares are not touched, so callers follow this
        /// with Refresh.
        /// </summary>
        public void UpdateProfiles()
        {
            GingerbreadHolidayGame MyGame = GingerbreadHolidayGame.GetGame();

            MyGame.PlayerProfiles.AddLocalPlayers();
            MyGame.PlayerProfiles.AddConnectedPlayers();
            MyGame.PlayerProfiles.AddFriends(true);
            MyGame.PlayerProfiles.RemoveOfflineProfiles();
            MyGame.PlayerProfiles.Reorder();
        }

        /// <summary>
        /// Copies profiles into squares in list order. Text3 is set by a chain of checks where each
        /// later match overwrites the earlier one, so the priority is Local, Connected, Rejected,
        /// Invited, Selected. A file count is then appended: 3 of 5 files gives "Connected (3/5)",
        /// 5 of 5 gives "Connected (5)", and a profile with no status gets " (3/5)".
        /// </summary>
        public void Refresh()
        {
            ClearSquares();

            GingerbreadHolidayGame MyGame = GingerbreadHolidayGame.GetGame();
            MyGame.PlayerProfiles.Reorder();

            

            foreach (PlayerProfile PP in MyGame.PlayerProfiles.Profiles)
            {
                // This runs before the capacity check, so once all 24 slots are full, the next
                // profile is still updated before the loop stops.
                PP.UpdateConnected();

                if (CurrentSquare >= Info.Count())
                {
                    break;
                }

                Info[CurrentSquare].Texture = PP.GetGamerPic();
                Info[CurrentSquare].Text1 = PP.GamerTag;
                Info[CurrentSquare].Text2 = "";
                Info[CurrentSquare].Text3 = "";

                if (PP.IsSelectedForInvite)
                {
                    Info[CurrentSquare].Text3 = "Selected";
                }

                if (PP.FriendGamer != null && PP.FriendGamer.InviteSentTo)
                {
                    Info[CurrentSquare].Text3 = "Invited";
                }

                if (PP.FriendGamer != null && PP.FriendGamer.InviteRejected)
                {
                    Info[CurrentSquare].Text3 = "Rejected";
                }

                if (PP.IsConnected)
                {
                    Info[CurrentSquare].Text3 = "Connected";
                }

                if (PP.IsLocal)
                {
                    Info[CurrentSquare].Text3 = "Local";
                }

                if (PP.TotalFiles > 0)
                {
                    int Downloaded = PP.DownloadedFiles;
                    int Total = PP.TotalFiles;

                    if (Downloaded == Total)
                    {
                        Info[CurrentSquare].Text3 += " (" + Downloaded + ")";
                    }
                    else
                    {
                        Info[CurrentSquare].Text3 += " (" + Downloaded + "/" + Total + ")";
                    }

                    
                }

                Info[CurrentSquare].Object = PP;

                CurrentSquare++;
            }

            // Stores the full list length, not the number of squares filled, so a list longer than
            // 24 matches on the next frame instead of refreshing every frame.
            ProfileCount = MyGame.PlayerProfiles.Profiles.Count;
        }

        public void TestJoin()
        {

        }

        

        /// <summary>
        /// True if any profile is marked IsSelectedForInvite; checked when leaving the screen so
        /// that marked friends still get their invitations.
        /// </summary>
        private bool HasInvites()
        {
            foreach (PlayerProfile PP in GingerbreadHolidayGame.GetGame().PlayerProfiles.Profiles)
            {
                if (PP.IsSelectedForInvite)
                {
                    return true;
                }
            }

            return false;
        }

        public override void Update()
        {
            RefreshTimeout++;
            if (RefreshTimeout > 240)
            {
                UpdateProfiles();
                ClearSquares();
                Refresh();
                RefreshTimeout = 0;
            }

            FrameNumber++;
            Rotation += .01f;
            // About 2π; subtracting it keeps Rotation between 0 and one turn without changing the
            // drawn angle.
            float Bound = 6.28318f;

            if (Rotation > Bound)
            {
                Rotation -= Bound;
            }

            // Gamer pictures are polled only while asynchronous storage has no pending tasks.
            // Squares holding the UnloadedTexture placeholder ask their profile again. Squares
            // with no texture trigger a query, and the loop stops at the first one whose query
            // returns a texture, so this branch assigns at most one new picture per frame.
            if (((XULGame)Game).AsynchronousStorage.TaskCount() == 0)
            {
                foreach (SquareInfo Square in Info)
                {
                    if (Square.Texture != null)
                    {
                        if (Square.Texture == AsynchronousContent.UnloadedTexture)
                        {
                            PlayerProfile Profile = Square.Object as PlayerProfile;

                            if (Profile != null)
                            {
                                Square.Texture = Profile.GetGamerPic();
                            }
                        }
                    }
                    else
                    {
                        PlayerProfile Profile = Square.Object as PlayerProfile;

                        if (Profile != null)
                        {
                            Profile.QueryGamerPic();
                            Square.Texture = Profile.GetGamerPic();

                            if (Square.Texture != null)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            GingerbreadHolidayGame MyGame = GingerbreadHolidayGame.GetGame();

            // A change in list length, made by code outside this screen, causes an immediate
            // Refresh instead of waiting for the timer.
            int Profiles = MyGame.PlayerProfiles.Profiles.Count;

            if (Profiles != ProfileCount)
            {
                Refresh();
            }

            // PP is taken before this frame's movement, so the button labels and the A/X actions
            // below apply to the square selected when the frame began.
            int Selection = GetSelection();
            PlayerProfile PP = Info[Selection].Object as PlayerProfile;
            XULBase XUL = ((XULScreen)Game).XULBase;
            XULWidget ButtonX = XUL.GetWidget("XButton");
            XULWidget ButtonA = XUL.GetWidget("AButton");

            // A defaults to "View Gallery". A profile that is not connected, has no shared levels
            // and is not local shows only X "Invite". An online, unconnected friend with shared
            // levels shows both buttons. A profile already marked for invite relabels X as "Send
            // all invitations".
            if (ButtonX != null && ButtonA != null)
            {
                if (PP == null)
                {
                    ButtonX.Visible = false;
                    ButtonA.Visible = false;
                }
                else
                {
                    ButtonX.Visible = false;
                    ButtonA.Visible = true;
                    XULAText.String = "View Gallery";

                    if (!PP.IsConnected && PP.SharedLevels.Count == 0 && !PP.IsLocal)
                    {
                        XULXText.String = "Invite";
                        ButtonA.Visible = false;
                        ButtonX.Visible = true;
                    }

                    if (PP.SharedLevels.Count > 0 && !PP.IsConnected && PP.FriendGamer != null && PP.FriendGamer.IsOnline)
                    {
                        ButtonX.Visible = true;
                        XULXText.String = "Invite";
                    }

                    if (PP.IsSelectedForInvite)
                    {
                        XULXText.String = "Send all invitations";

                        if (XULAText.String == "Invite")
                        {
                            XULAText.String = XULXText.String;
                        }
                    }
                }
            }

            // Button visibility above is updated every frame; input below is handled only while
            // the game has control.
            if (!((XULGame)Game).HasControl())
            {
                return;
            }

            // Back or B fades out toward PreviousScreen, which leads to the town select screen.
            // Any friends still marked for invite are sent their invitations at this point.
            if (NewBack || NewB)
            {
                ((XULScreen)(Game)).FadeOut(() => PreviousScreen());

                //Send any outstanding invites...
                if (HasInvites())
                {
                    GingerbreadHolidayGame.GetGame().GingerbreadSharing.SendAllInvites();
                }
            }

            // Each move is clamped to the grid by CurMapX/CurMapY bounds, so the cursor does not
            // wrap, and only a move that happens plays the cue.
            if (NewUp && CurMapY > 0)
            {
                CurMapY--;

                ((XULGame)Game).Audio.PlayCue("CollectCandy");
            }

            if (NewDown && CurMapY < Rows - 1)
            {
                CurMapY++;

                ((XULGame)Game).Audio.PlayCue("CollectCandy");
            }

            if (NewLeft && CurMapX > 0)
            {
                CurMapX--;
                ((XULGame)Game).Audio.PlayCue("CollectCandy");
            }

            if (NewRight && CurMapX < Columns - 1)
            {
                CurMapX++;
                ((XULGame)Game).Audio.PlayCue("CollectCandy");
            }

            int NewSelection = GetSelection();

            // The newly selected square gets 20 frames of shake.
            if (Selection != NewSelection)
            {
                Info[NewSelection].JitterFrame = FrameNumber + 20;
            }


            // For a profile that shows only the X button, pressing A is turned into an X press.
            // Clearing NewA also stops the gallery branch at the end of Update.
            if (NewA && PP != null && !PP.IsConnected && PP.SharedLevels.Count == 0 && !PP.IsLocal)
            {
                NewA = false;

                NewX = true;
            }

            //Invite...
            if (NewX)
            {
                // In trial mode X opens the marketplace instead, ignoring any exception it throws.
                // The return ends this Update, so no further input is handled this frame.
                if (Guide.IsTrialMode)
                {
                    try
                    {
                        Guide.ShowMarketplace(((XULGame)Game).PrimaryPlayer);
                    }
                    catch
                    {
                    }

                    return;
                }

                // Inviting needs a Gold account; otherwise a message box is shown and the frame
                // ends.
                if (!GingerbreadHolidayGame.GetGame().PlayerProfiles.AmIGold())
                {
                    Util.MsgBoxOK("Map Share", "Please sign in with an xbox live gold account to invite friends.");
                    return;
                }

                // Inviting takes two presses. X on an unmarked friend marks it, plays a cue, shows
                // the instruction and shakes the square for 30 frames. X on a marked friend sends
                // every pending invitation and clears the message. Friends already sent an
                // invitation are skipped.
                if (PP != null)
                {
                    if (PP.FriendGamer != null)
                    {
                        if (!PP.FriendGamer.InviteSentTo)
                        {
                            if (PP.IsSelectedForInvite)
                            {
                                GingerbreadHolidayGame.GetGame().GingerbreadSharing.SendAllInvites();
                                XULBottomMessage.String = "";
                                Refresh();
                            }
                            else
                            {
                                if (PP.Gamer is Microsoft.Xna.Framework.GamerServices.FriendGamer)
                                {
                                    if (!(((Microsoft.Xna.Framework.GamerServices.FriendGamer)PP.Gamer).InviteSentTo))
                                    {
                                        ((XULGame)(Game1.GetGame())).Audio.PlayCue("EndGameStar");
                                        PP.IsSelectedForInvite = true;
                                        XULBottomMessage.String = "Select additional friends you would like to invite. Invitations will be sent once you are done.";
                                        Refresh();
                                        // Set after Refresh because Refresh replaces every
                                        // SquareInfo, which would discard a JitterFrame set
                                        // earlier.
                                        Info[Selection].JitterFrame = FrameNumber + 30;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (NewY)
            {
                GingerbreadHolidayGame.GetGame().GingerbreadSharing.CreateSession();
            }

            // A on any profile fades to AvailableMapsScreen for that profile and also sends any
            // pending invitations.
            if (NewA && PP != null)
            {
                ((XULGame)Game).Audio.PlayCue("CollectOrnament");

                ((XULScreen)(Game)).FadeOut(() => ((XULGame)Game).ActiveScreen = new AvailableMapsScreen(PP, "", "Back", false));

                //Send any outstanding invites...
                if (HasInvites())
                {
                    GingerbreadHolidayGame.GetGame().GingerbreadSharing.SendAllInvites();
                }
            }
        }

        public override void NextScreen()
        {
            ((XULGame)Game).Audio.PlayMusic("MusicTitle");
            ((XULGame)Game).ActiveScreen = new TownSelectScreen();
        }

        /// <summary>
        /// Back goes the same way as forward: title music and the town select screen.
        /// </summary>
        public override void PreviousScreen()
        {
            NextScreen();
        }

        /// <summary>
        /// Square at the cell's map position whose width and height are both Pos(Size, Size).X
        /// pixels, so the square follows the horizontal scale only.
        /// </summary>
        Rectangle ImageRect(int X, int Y, float Size)
        {
            float PixelSize = Pos(Size, Size).X;

            Vector2 V = GetMapPosition(X, Y);

            return new Rectangle((int)V.X, (int)V.Y, (int)PixelSize, (int)PixelSize);
        }

        /// <summary>
        /// For each cell, draws a tile 15 units wide, the picture 12.5 units wide on top of it, and
        /// the gamer tag with the status line two TextOffset steps below. Each text is drawn first
        /// in black offset by (-1, 1) as a shadow, then in white. An exception in one cell is
        /// stored in LastException and drawing moves on to the next cell.
        /// </summary>
        public void DrawViewport(BoxRenderer Renderer)
        {
            // The viewport is taken from the device before any position in this pass is computed.
            Viewport = Renderer.GraphicsDevice.Viewport;

            Renderer.SpriteBatch.Begin();

            Vector2 TextOffset = Pos(new Vector2(0, 6));
            int Selection = GetSelection();
            for (int X = 0; X < Columns; X++)
            {
                for (int Y = 0; Y < Rows; Y++)
                {
                    try
                    {
                        int S = GetSelection(X, Y);

                        SquareInfo SI = Info[S];

                        Color SelectedColor = Color.White;

                        if (S == Selection)
                        {
                            // Pulse brightness 0.85 + 0.1·cos(10·Rotation), ranging 0.75 to 0.95.
                            // With Rotation rising 0.01 per frame, one cycle lasts about 63
                            // frames.
                            float Comp = .85f + (float)Math.Cos(Rotation * 10) * .1f;

                            SelectedColor = new Color(Comp, Comp, Comp, 1);
                        }

                        int Frames = SI.JitterFrame - FrameNumber;
                        Vector2 Jitter = Vector2.Zero;

                        if (Frames > 0)
                        {
                            // Horizontal shake whose amplitude Frames·0.4 shrinks to zero. For
                            // example, Frames = 20 gives sin(6.67)·8 ≈ 0.375·8 ≈ 3 pixels.
                            Jitter = new Vector2((float)Math.Sin(Frames / 3f) * (Frames * .4f), 0);
                        }

                        Texture2D Texture = SI.Texture;

                        Rectangle R = ImageRect(X, Y, 15);
                        R.X += (int)Jitter.X;
                        Vector2 PosOffset = Pos(-2.25f, -1.5f);
                        R.X += (int)PosOffset.X;
                        R.Y += (int)PosOffset.Y;

                        Texture2D SquareTexture = GingerbreadSquare;

                        Renderer.SpriteBatch.Draw(SquareTexture, R, null, SelectedColor);

                        //If the texture isn't null, draw a little image.
                        if (Texture != null)
                        {
                            R = ImageRect(X, Y, 12.5f);
                            R.X += (int)Jitter.X;
                            PosOffset = Pos(-.9f, .5f);
                            R.X += (int)PosOffset.X;
                            R.Y += (int)PosOffset.Y;

                            Renderer.SpriteBatch.Draw(Texture, R, null, Color.White);
                        }

                        Vector2 V = GetMapPosition(X, Y);

                        float TextSize = PosX(.057f);
                        Vector2 TextPosition = V + Pos(5.3f, .5f);
                        Vector2 TextMeasurement = Vector2.Zero;

                        if (SI.Text1 != null)
                        {
                            TextMeasurement = Renderer.Font.MeasureString(SI.Text1) * TextSize;
                        }

                        // A gamer tag wider than 155 pixels is scaled to fit exactly; for example,
                        // 200 pixels gives a ratio of 0.775, and that scale carries into the
                        // status line.
                        if (TextMeasurement.X > 155)
                        {
                            float TextRatio = 155 / TextMeasurement.X;

                            TextSize *= TextRatio;
                            TextMeasurement *= TextRatio;
                        }

                        if (SI.Text1 != null) Renderer.SpriteBatch.DrawString(Renderer.Font, SI.Text1, TextPosition + Jitter - TextMeasurement / 2 + new Vector2(-1, 1), Color.Black, 0, Vector2.Zero, TextSize, SpriteEffects.None, 0);
                        if (SI.Text1 != null) Renderer.SpriteBatch.DrawString(Renderer.Font, SI.Text1, TextPosition + Jitter - TextMeasurement / 2, Color.White, 0, Vector2.Zero, TextSize, SpriteEffects.None, 0);
                        if (SI.Text3 != null)
                        {
                            TextMeasurement = Renderer.Font.MeasureString(SI.Text3) * TextSize;
                        }

                        // Text3 starts from the possibly reduced TextSize and is shrunk once more
                        // by 0.86 if wider than 120 pixels. When Text3 is null, this check reuses
                        // the gamer tag's measurement.
                        if (TextMeasurement.X > 120)
                        {
                            TextSize *= .86f;
                            TextMeasurement *= .86f;
                        }

                        if (SI.Text3 != null) Renderer.SpriteBatch.DrawString(Renderer.Font, SI.Text3, TextPosition + Jitter - TextMeasurement / 2 + TextOffset * 2 + new Vector2(-1, 1), Color.Black, 0, Vector2.Zero, TextSize, SpriteEffects.None, 0);
                        if (SI.Text3 != null) Renderer.SpriteBatch.DrawString(Renderer.Font, SI.Text3, TextPosition + Jitter - TextMeasurement / 2 + TextOffset * 2, Color.White, 0, Vector2.Zero, TextSize, SpriteEffects.None, 0);
                    }
                    catch (Exception Ex)
                    {
                        ((XULGame)(Game1.GetGame())).LastException = Ex.ToString();
                    }
                }
            }

            // The peppermint marks the live cursor cell (CurMapX, CurMapY) as a 5-unit square
            // shifted by Pos(6, 13), rotating about its texture centre by Rotation.
            Vector2 S2 = Pos(5, 5);
            Rectangle R2 = ImageRect(CurMapX, CurMapY, 5);
            R2.Width = (int)S2.X;
            R2.Height = (int)S2.Y;

            Vector2 Offset = Pos(6, 13);
            R2.Y += (int)Offset.Y;
            R2.X += (int)Offset.X;
            Renderer.SpriteBatch.Draw(Peppermint, R2, null, Color.White, Rotation, new Vector2(Peppermint.Width / 2, Peppermint.Height / 2), SpriteEffects.None, 0);

            Renderer.SpriteBatch.End();
        }

      
    }
}
