/*
 * Sets up and runs the avatar selection stage. The constructor resets the shared holiday street
 * and places each avatar at a fixed slot. It also creates three hints per avatar, stored by player
 * index so Update can switch them on and off. Each frame, Update keeps each avatar near its slot,
 * gathers button presses and decides whether every active avatar is ready. Once the game has
 * control, a back press from the primary player fades to town selection and a Y press from an
 * unready avatar opens the sign-in guide. A join press when all are ready fades to the control
 * screen for a new town, or to the map otherwise.
 */
using System;
using SandToy;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using XUL;

namespace BelleTro
{
	public class AvatarSelectScreen : MenuScreen
    {
        /// <summary>
        /// Indexed by (int)PlayerIndex. The constructor fills them, and afterwards only their
        /// HintType changes.
        /// </summary>
        Hint[] JoinHint = new Hint[4];
        Hint[] ReadyHint = new Hint[4];
        Hint[] RandomHint = new Hint[4];

        /// <summary>
        /// Spaces the four slots 1024 units apart around zero, all at Y = -1110. Index 0 gives X =
        /// -1536, 1 gives -512, 2 gives 512 and 3 gives 1536.
        /// </summary>
        public static Vector2 AvatarSelectPosition(int PlayerIndex)
        {
            float InterArena = 1024.0f;
            return new Vector2(PlayerIndex * InterArena - InterArena * 2 + InterArena * 0.5f, -1110.0f);
        }

		public AvatarSelectScreen()
		{
            Game.SandV3.ClearAll();
            Game.SandV3.GingerbreadHoliday.Street.Reset();

            Game.SandV3.GingerbreadHoliday.CurrentStreet = 0;
            Game.SandV3.GingerbreadHoliday.Screen = GingerbreadHoliday.Screens.AvatarSelect;
        
			// Update later looks up a "begin" widget by name and copes with it being missing.
			Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\AvatarSelect.xml");
            
            Game.SandV3.GingerbreadHoliday.Clear();
            Game.SandV3.Paused = false;

            Game.SandV3.GingerbreadHoliday.Street.CandyMen.Clear();
            Holiday.Street.Hints.Clear();

            Hint NewHint;
            // Each avatar gets a join hint, a ready hint and a new-avatar hint. All start
            // AlwaysOff until Update chooses which ones to show.
            foreach (GingerbreadAvatar Avatar in Game.SandV3.GingerbreadHoliday.Street.Avatars)
            {
                Avatar.Reset();
                Avatar.SetPosition(AvatarSelectPosition((int)Avatar.PlayerIndex));

                NewHint = new Hint();
                NewHint.Street = Holiday.Street;
                NewHint.S = "Press    to Join";
                // Hint positions are offsets from the avatar X set just above, so SetPosition must
                // run before them.
                NewHint.Position = new Vector2(Avatar.Position.X - 220, -700);
                NewHint.ImagePosition = new Vector2(200 - 42, -10);
                NewHint.ButtonImage = Holiday.SandV3.Content.Load<Texture2D>("Controller\\A");
                NewHint.GPUParticles = GPUParticles;
                NewHint.FadeTime = 1.0f;
                NewHint.HintType = Hint.HintTypes.AlwaysOff;
                Holiday.Street.Hints.Add(NewHint);

                JoinHint[(int)Avatar.PlayerIndex] = NewHint;

                NewHint = new Hint();
                NewHint.Street = Holiday.Street;
                NewHint.S = "Ready    ";
                NewHint.Position = new Vector2(Avatar.Position.X - 170, -1000);
                NewHint.ImagePosition = new Vector2(200, -10);
                NewHint.ButtonImage = Holiday.SandV3.Content.Load<Texture2D>("Controller\\A");
                NewHint.GPUParticles = GPUParticles;
                NewHint.FadeTime = 1.0f;
                NewHint.HintType = Hint.HintTypes.AlwaysOff;
                Holiday.Street.Hints.Add(NewHint);

                ReadyHint[(int)Avatar.PlayerIndex] = NewHint;

                NewHint = new Hint();
                NewHint.Street = Holiday.Street;
                NewHint.S = "New Avatar ";
                NewHint.Position = new Vector2(Avatar.Position.X - 220, -400);
                NewHint.ImagePosition = new Vector2(360, -10);
                NewHint.ButtonImage = Holiday.SandV3.Content.Load<Texture2D>("Controller\\X");
                NewHint.GPUParticles = GPUParticles;
                NewHint.FadeTime = 1.0f;
                NewHint.HintType = Hint.HintTypes.AlwaysOff;
                Holiday.Street.Hints.Add(NewHint);

                RandomHint[(int)Avatar.PlayerIndex] = NewHint;
            }

            Holiday.SandV3.Clear();
            Holiday.SandV3.Paused = false;
        }

		#region Update
		public override void Update()
        {
            // Ready starts true and is ANDed with each active avatar's Ready, so with no active
            // avatars it stays true.
            bool Ready = true;
            bool NewSignin = false;
            bool NewJoin = false;

            foreach (GingerbreadAvatar Avatar in Game.SandV3.GingerbreadHoliday.Street.Avatars)
            {
                #region Slide loop on the x-axis
                // An avatar can move at most 300 units either side of its slot X. For example,
                // slot 1 at -512 keeps X between -812 and -212.
                float HalfLoop = 300;

                Vector2 Pos = AvatarSelectPosition((int)Avatar.PlayerIndex);
                Avatar.Position.X = MathHelper.Clamp(Avatar.Position.X, Pos.X - HalfLoop, Pos.X + HalfLoop);
                #endregion
                #region Read input
                // These flags are ORed over all avatars, so one avatar's press sets them for the
                // whole frame. Y counts only while that avatar is not ready, and A or Start only
                // while it is ready.
                NewSignin |= (Avatar.NewY && !Avatar.Ready);
                NewJoin |= (Avatar.NewA && Avatar.Ready);
                NewJoin |= (Avatar.NewStart && Avatar.Ready);
                #endregion
                #region Check ready
                if (Avatar.Active)
                {
                    Ready &= Avatar.Ready;
                }
                #endregion

                #region Select button hints
                int Index = (int)Avatar.PlayerIndex;
                // The random hint is cleared each frame. It is turned back on only for an active,
                // unready avatar whose player index has no signed-in gamer.
                RandomHint[Index].HintType = Hint.HintTypes.AlwaysOff;

                if (!Avatar.Active)
                {
                    JoinHint[Index].HintType = Hint.HintTypes.AlwaysOn;
                    ReadyHint[Index].HintType = Hint.HintTypes.AlwaysOff;
                }
                else
                {
                    JoinHint[Index].HintType = Hint.HintTypes.AlwaysOff;

                    if (!Avatar.Ready)
                    {
                        // Only the primary player's B press sets NewBack. Clearing NewB consumes
                        // the press.
                        if (Avatar.NewB && (Game.PrimaryPlayer == Avatar.PlayerIndex))
                        {
                            Avatar.NewB = false;
                            NewBack = true;
                        }

                        ReadyHint[Index].HintType = Hint.HintTypes.AlwaysOn;

                        if (Gamer.SignedInGamers[(PlayerIndex)Index] == null)
                        {
                            RandomHint[Index].HintType = Hint.HintTypes.AlwaysOn;
                        }
                    }
                    else
                    {
                        ReadyHint[Index].HintType = Hint.HintTypes.AlwaysOff;
                    }
                }
                #endregion
            }

            // The clamping and hint work above runs even without control; the actions below need
            // it.
            if (!Game.HasControl())
            {
                return;
            }

            if (NewBack)
            {
                Game.FadeOut(null, () =>
                {
                    Game.SandV3.GingerbreadHoliday.Screen = GingerbreadHoliday.Screens.Menu;
                    Game.ActiveScreen = new TownSelectScreen();
                });
            }

            #region New signin
            // Any exception from ShowSignIn is swallowed so the frame carries on.
            if(NewSignin && !Guide.IsVisible)
            {
                try
                {
                    Guide.ShowSignIn(1, false);
                }
                catch
                {

                }
            }
            #endregion

            foreach (GingerbreadAvatar Avatar in Game.SandV3.GingerbreadHoliday.Street.Avatars)
            {
                // While every active avatar is ready, jumping is turned off for all avatars.
                Avatar.PreventJump = Ready;
            }

            #region Display begin hint
            XULWidget Begin = Game.XULBase.GetWidget("begin");

            if (Begin != null)
            {
                Begin.Visible = Ready;
            }
            #endregion

            #region Join
            // Joining needs both every active avatar ready and a new A or Start press from a ready
            // avatar.
            if (Ready)
            {
                if (NewJoin)
                {
                    Game.Audio.PlayCue("WantPresent");

                    // A new town is named and sent to the control screen first. An existing town
                    // starts the map music and then fades straight to the map.
                    if (Holiday.IsNewTown)
                    {
                        Game.FadeOut(null, () =>
                        {
                            Holiday.SetTownName("Gingerville");
                            Game.ActiveScreen = new ControlScreen();
                        });
                    }
                    else
                    {
                        Game.Audio.PlayMusic("MusicMap");

                        Game.FadeOut
                        (
                            () =>
                            {
                            },
                            () =>
                            {
                                Game.SandV3.GingerbreadHoliday.OnScreenChange(GingerbreadHoliday.Screens.Map);
                                Game.ActiveScreen = new MapScreen();
                            }
                        );
                    }
                }
            }
            #endregion
        }
        #endregion
    }
}
