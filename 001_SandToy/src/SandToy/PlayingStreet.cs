/*
 * Runs one street of play: it owns the four avatar slots, the candy men, the goals and the
 * on-screen hints, and drives them each frame from Update. The call order matters. LoadContent
 * caches the sand simulation and particle renderer that everything else uses. Clear creates the
 * avatars and calls Reset. Start picks the present ids and adds the street's candy men and goal
 * hints. Update then counts artifacts, moves the actors, steers the camera and watches for
 * completion, and UpdateCompleted runs the countdown that leads to a screen change.
 * GingerbreadView draws everything, and the goals can be written to and read back from a binary
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XUL;
using BelleTro;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace SandToy
{
  public class PlayingStreet
  {
    /// <summary>
    /// Length in frames of the completion countdown. It is static, so every instance shares it;
    /// UpdateCompleted starts Completing at this value and GingerbreadView uses it to time the
    /// banner fade.
    /// </summary>
    public static int TotalCompleting = 300;
    GingerbreadHoliday Holiday;
    /// <summary>
    /// Update moves the candy men only while this value for the current street is zero or more.
    /// </summary>
    public int WantPresents()
    {
      return Holiday.Streets[Holiday.CurrentStreet].WantsPresents;
    }
    public bool SnowballFightMode;
    public List<CandyMan> CandyMen = new List<CandyMan>();
    public List<GingerbreadGoal> Goals = new List<GingerbreadGoal>();
    /// <summary>
    /// One slot per PlayerIndex. Update, ExitStreet and the draw code go through every slot without
    /// a null check, so Clear must fill them first.
    /// </summary>
    public GingerbreadAvatar[] Avatars = new GingerbreadAvatar[4];
    public List<Hint> Hints = new List<Hint>();
    /// <summary>
    /// Largest vertical spread of active avatars, in world units, before the camera zooms out;
    /// CalculateScroll gets the horizontal limit by scaling this by the viewport aspect ratio.
    /// </summary>
    public float MaxAvatarDistanceY = 900f;
    /// <summary>
    /// Zoom applied on the previous frame; CalculateScroll smooths from it toward the goal zoom.
    /// </summary>
    public float LastZoom = 2.5f;
    public int IcingNotFound = 0;
    public bool PreviouslyCompleted = false;
    /// <summary>
    /// Frames left in the completion sequence; zero means no sequence is running.
    /// </summary>
    public int Completing = 0;
    public bool CameFromLeft = false;
    Game1 Game = Game1.GetGame();
    public PlayingStreet(GingerbreadHoliday Holiday)
    {
      this.Holiday = Holiday;
    }
    /// <summary>
    /// Must run before Reset, Start, Update or CalculateScroll, since they dereference the two
    /// cached fields.
    /// </summary>
    public void LoadContent()
    {
      GPUParticles = Game1.GetGame().SandV3.GPUParticles;
      SandV3 = Game1.GetGame().SandV3;
    }
    /// <summary>
    /// Bounds of the active avatars' centres, refreshed by CalculateScroll; TopmostAvatar holds the
    /// largest Y and BottommostAvatar the smallest.
    /// </summary>
    public float LeftmostAvatar = 0;
    public float RightmostAvatar = 0;
    public float TopmostAvatar = 0;
    public float BottommostAvatar = 0;
    /// <summary>
    /// Present ids. Reset sets them to 1 to 4 and Start replaces them per street through
    /// SetPresents.
    /// </summary>
    public int CommonPresentName;
    public int UncommonPresentName;
    public int RarePresentName;
    public int SpecialPresentName;
    /// <summary>
    /// Rebuilds the candy men for the current street. Street 15 gets none. Street 9 gets two, both
    /// with an X velocity of -22. Every other street gets five with no velocity set. Every X
    /// position is shifted by Adjust, which is 10000 on street 14 and 4048 otherwise; for example,
    /// the third man on a normal street sits at 600 + 4048 = 4648.
    /// </summary>
    public void CreateCandyMen()
    {
      CandyMen.Clear();
      CandyMan NewMan;
      float Adjust = 4048f;
      if (Holiday.CurrentStreet == 15)
      {
        return;
      }
      if (Holiday.CurrentStreet == 14)
      {
        Adjust = 10000f;
        WasCompleted();
      }
      if (Holiday.CurrentStreet == 9)
      {
        NewMan = new CandyMan(Holiday, false, 0);
        NewMan.Position.X = -1000f + Adjust;
        NewMan.Velocity.X = -22f;
        NewMan.ElfFrame = 0;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);

        NewMan = new CandyMan(Holiday, true, 1);
        NewMan.Position.X = 1000f + Adjust;
        NewMan.Velocity.X = -22f;
        NewMan.ElfFrame = 1;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);
      }
      else
      {
        NewMan = new CandyMan(Holiday, false, 0);
        NewMan.Position.X = -1000f + Adjust;
        NewMan.ElfFrame = 0;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);

        NewMan = new CandyMan(Holiday, false, 0);
        NewMan.Position.X = 0f + Adjust;
        NewMan.ElfFrame = 1;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);

        NewMan = new CandyMan(Holiday, true, 1);
        NewMan.Position.X = 600f + Adjust;
        NewMan.ElfFrame = 2;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);

        NewMan = new CandyMan(Holiday, true, 1);
        NewMan.Position.X = 1250f + Adjust;
        NewMan.ElfFrame = 3;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);

        NewMan = new CandyMan(Holiday, true, 2);
        NewMan.Position.X = 1900f+Adjust;
        NewMan.ElfFrame = 4;
        // Only the fifth man gets this wider collision radius.
        NewMan.CollisionRadius = 200f;
        NewMan.UpdateArtifact();
        CandyMen.Add(NewMan);
      }
    }
    /// <summary>
    /// Frames left during which zooming toward a larger goal is frozen; CalculateScroll resets it
    /// to 30 whenever the zoom is at or above its goal.
    /// </summary>
    int ZoomLock=0;
    public int YScrollLock;
    /// <summary>
    /// Empties the per-street lists and counters. The two exit hints at the left and right of the
    /// street are added unless this is a tutorial street that was never completed.
    /// </summary>
    public void Reset()
    {
      YScrollLock = 0;
      Completing = 0;
      Goals.Clear();
      CandyMen.Clear();
      CandyMen.Clear();
      Hints.Clear();

      int CurrentStreet = Holiday.CurrentStreet;

      if (!Holiday.IsTutorial() || Holiday.Street.WasCompleted())
      {
        Hint NewHint = new Hint();
        NewHint.Street = this;
        NewHint.S = "Exit   ";
        NewHint.Position = new Vector2(-1780f - 40, -500f);
        NewHint.ImagePosition = new Vector2(130, -10);
        NewHint.ButtonImage = Holiday.SandV3.Content.Load<Texture2D>(@"Controller\Y");
        NewHint.GPUParticles = GPUParticles;
        NewHint.HintType = Hint.HintTypes.LeftExit;
        Hints.Add(NewHint);

        NewHint = new Hint();
        NewHint.Street = this;
        NewHint.S = "Exit   ";
        NewHint.Position = new Vector2(1620, -500f);
        NewHint.ImagePosition = new Vector2(130, -10);
        NewHint.ButtonImage = Holiday.SandV3.Content.Load<Texture2D>(@"Controller\Y");
        NewHint.GPUParticles = GPUParticles;
        NewHint.HintType = Hint.HintTypes.RightExit;
        Hints.Add(NewHint);
      }
      CommonPresentName = 1;
      UncommonPresentName = 2;
      RarePresentName = 3;
      SpecialPresentName = 4;
      IcingNotFound = 0;
      ZoomLock = 0;
    }
    /// <summary>
    /// Creates each avatar the first time only, loading the signed-in gamer for that slot, and then
    /// clears all four. Only the primary player is left active; the other slots keep whatever
    /// Active value they already had. Reset runs last.
    /// </summary>
    public void Clear()
    {
      for (int a = 0; a < 4; a++)
      {
        if (Avatars[a] == null)
        {
          Avatars[a] = new GingerbreadAvatar((PlayerIndex)a, Holiday, Game.AvatarComponent);
          Avatars[a].LoadAvatar(Gamer.SignedInGamers[(PlayerIndex)a]);
          Avatars[a].Active = false;
        }
        Avatars[a].Clear();
      }
      Avatars[(int)Game.PrimaryPlayer].Active = true;
      Reset();
    }
    /// <summary>
    /// Leaves the street without keeping progress: it puts back the completion flag held in
    /// PreviouslyCompleted and drops any carried artifacts. It then fades to the town select screen
    /// for a tutorial never completed, or to the map otherwise. The screen change happens in the
    /// fade's completion callback.
    /// </summary>
    public void AbortStreet()
    {
      Holiday.StopRecordingPlayback();
      Holiday.Streets[Holiday.CurrentStreet].IsCompleted = PreviouslyCompleted;
			foreach (GingerbreadAvatar Avatar in Avatars)
			{
				Avatar.HasArtifact = null;
			}
      if (Holiday.IsTutorial() && !WasCompleted())
      {
        Game.Audio.PlayMusic("MusicTitle");
        Game.FadeOut(null, delegate()
        {
          Holiday.OnScreenChange(GingerbreadHoliday.Screens.Menu);
          Game.ActiveScreen = new TownSelectScreen();
        });
      }
      else
      {
				Game1.GetGame().Audio.PlayMusic("MusicMap");
        Game.FadeOut(null, delegate()
        {
          SandV3.ClearAll();
          Holiday.OnScreenChange(GingerbreadHoliday.Screens.Map);
          Game.ActiveScreen = new MapScreen();
        });
      }
    }
    /// <summary>
    /// Normal exit. Audio is stopped before the fade starts. Once the fade ends, the callback
    /// switches to the map, saves the sand state and the town, and only then clears the simulation.
    /// </summary>
    public void ExitStreet()
    {
      Holiday.StopRecordingPlayback();

      for (int a=0; a<4; a++)
      {
        Avatars[a].ResetAudio();
      }
			Game1.GetGame().Audio.PlayMusic("MusicMap");
			Game1.GetGame().Audio.StopAllSounds();
			Game.Audio.Update();
                Game.FadeOut(delegate() { }, delegate()
        {
					foreach (GingerbreadAvatar Avatar in Avatars)
					{
						Avatar.ResetAudio();
					}
          Holiday.OnScreenChange(GingerbreadHoliday.Screens.Map);
          Game.ActiveScreen = new MapScreen();
          Game.Audio.Update();
          
            Game.SandV3.Save(Game.SandV3.LastSaveFile);
            Holiday.SaveTown();

          Game.SandV3.ClearAll();

        });

    }
    SandV3 SandV3;
    GPUParticles GPUParticles;
    /// <summary>
    /// Per-frame driver. The counters are zeroed first, so they describe only this frame's
    /// artifacts plus what the avatars are carrying. PreferredScroll starts at the current scroll,
    /// so the camera stays put unless CalculateScroll moves it.
    /// </summary>
    public void Update()
    {
      GingerbreadHoliday HolidayGame = SandV3.GingerbreadHoliday;
      PreferredScroll = GPUParticles.Scroll;
      IcingBagCount = 0;
      StuckArtifacts = 0;
      FreeCandyCount = 0;
      PresentCount = 0;
      FreeNutCount = 0;
      UnstuckArtifacts = 0;
      SnowballCount = 0;
      StarCount = 0;
      XULWidget All = SandV3.GetArtifacts();
      foreach (XULArtifactWidget xw in All.Widgets)
      {
        if (xw.ArtifactSpecification != null)
        {
          if (xw.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Icing)
          {
            // Icing bags skip the rest of the loop, so they never count toward UnstuckArtifacts or
            // the type tallies.
            IcingBagCount++;
            continue;
          }
          if (xw.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Star)
          {
            StarCount++;
          }
          // A snowball is an Unstickable artifact with this image; other unstickables count only
          // as unstuck.
          if (xw.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Unstickable &&
          xw.ImageName == "Holiday/Snowball")
          {
            SnowballCount++;
          }
          UnstuckArtifacts++;
          switch(xw.ArtifactSpecification.CandyType)
          {
            case ArtifactSpecification.CandyTypes.NutShell:
            case ArtifactSpecification.CandyTypes.Nut:
                FreeNutCount++;
              break;
            case ArtifactSpecification.CandyTypes.Candy:
            case ArtifactSpecification.CandyTypes.BigCandy:
                FreeCandyCount++;
              break;
            case ArtifactSpecification.CandyTypes.Present:
                PresentCount++;
              break;
          }
        }
      }
      //Limit Snowball Fight
      {
        // Caps snowballs at 24. With 30 present, NumberToRemove is 6, and the first 6 in widget
        // order are queued in ArtifactsToRemove. SnowballCount still reads 30 for this frame
        // because nothing is removed here.
        int SnowBallMax = 24;
        if (SnowballCount > SnowBallMax)
        {
          int NumberToRemove = SnowballCount - SnowBallMax;
          foreach (XULArtifactWidget xw in All.Widgets)
          {
            if (xw.ArtifactSpecification != null)
            {
              if (xw.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Unstickable &&
                  xw.ImageName == "Holiday/Snowball"
                  )
              {
                HolidayGame.SandV3.ArtifactsToRemove.Add(xw);
                NumberToRemove--;
                if (NumberToRemove <= 0)
                {
                  break;
                }
              }
            }
          }
        }
      }
      // Held icing bags and stars are added, so these counts cover artifacts in the world and in
      // avatars' hands.
      HolidayGame.ActivePlayers = 0;
      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        if (Avatar.Active)
        {
          HolidayGame.ActivePlayers++;
        }

        if (Avatar.HasArtifact != null)
        {
          if (Avatar.HasArtifact.ArtifactSpecification != null)
          {
            if (Avatar.HasArtifact.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Icing)
            {
              IcingBagCount++;
            }
            if (Avatar.HasArtifact.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Star)
            {
              StarCount++;
            }
          }
        }
      }
      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        Avatar.ResetAudio();
      }
      // While paused, the counts are still refreshed, but no actor moves and completion is not
      // checked.
      if (SandV3.Paused)
      {
        return;
      }

      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        Avatar.Update();
      }

      // Without control, the avatars still update but the candy men, goals, camera and completion
      // check do not.
      if (!Game.HasControl())
      {
        return;
      }
      if (WantPresents() >= 0)
      {
        foreach (CandyMan Candy in CandyMen)
        {
          Candy.Update();
        }
      }
      if (Goals.Count > 0)
      {
        // One goal is updated per frame, in turn. With 3 goals, FrameNumber 7 updates Goals[1],
        // and each goal updates every third frame.
        Goals[SandV3.FrameNumber % Goals.Count].Update();
      }

      CalculateScroll();
      // Completion is checked only on the GamePlay screen, so the EndGame screen set during the
      // countdown stops further checks.
      if (HolidayGame.Screen == GingerbreadHoliday.Screens.GamePlay)
      {
        UpdateCompleted();
      }
    }
    /// <summary>
    /// Aims the camera so all active avatars fit. It does nothing while the particle properties
    /// lock scrolling.
    /// </summary>
    public void CalculateScroll()
    {
      if (Holiday.SandV3.GPUParticles.ParticleProperties.LockScroll)
      {
        return;
      }
      // The bounds start inverted, so the first active avatar replaces them. With no active
      // avatar, both spreads come out at -4096, the scroll stays unchanged and the goal zoom is
      // CloseZoom.
      LeftmostAvatar = 2048;
      RightmostAvatar = -2048;
      TopmostAvatar = -2048;
      BottommostAvatar = 2048;
      Vector2 Center;
      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        if (Avatar.Active)
        {
          Center = Avatar.GetCenterPosition();
          LeftmostAvatar = Math.Min(LeftmostAvatar, Center.X);
          RightmostAvatar = Math.Max(RightmostAvatar, Center.X);
          BottommostAvatar = Math.Min(BottommostAvatar, Center.Y);
          TopmostAvatar = Math.Max(TopmostAvatar, Center.Y);
        }
      }

      // For example, 900 × 16/9 = 1600 on a widescreen viewport.
      float MaxAvatarDistanceX = MaxAvatarDistanceY * GPUParticles.GraphicsDevice.Viewport.AspectRatio;

      float MaxAvatarDistance;
      float AllowedAvatarDistance;

      float AvatarDistanceX = RightmostAvatar - LeftmostAvatar;
      float AvatarDistanceY = TopmostAvatar - BottommostAvatar;

      // The axis with the larger spread decides both the measured distance and the limit it is
      // compared with.
      if (AvatarDistanceX > AvatarDistanceY)
      {
        MaxAvatarDistance = AvatarDistanceX;
        AllowedAvatarDistance = MaxAvatarDistanceX;
      }
      else
      {
        MaxAvatarDistance = AvatarDistanceY;
        AllowedAvatarDistance = MaxAvatarDistanceY;
      }
      // The scroll recentres on the midpoint only on an axis whose spread exceeds that axis's
      // limit.
      if (RightmostAvatar - LeftmostAvatar > MaxAvatarDistanceX)
      {
        PreferredScroll.X = (RightmostAvatar + LeftmostAvatar) / 2;
      }
      if (TopmostAvatar - BottommostAvatar > MaxAvatarDistanceY)
      {
        PreferredScroll.Y = (TopmostAvatar + BottommostAvatar) / 2;
      }

      float GoalZoomAmount;
      if (MaxAvatarDistance > AllowedAvatarDistance)
      {
        // The goal zoom scales CloseZoom by spread over limit. A horizontal spread of 2400 against
        // a limit of 1600 gives CloseZoom × 1.5.
        GoalZoomAmount = GPUParticles.ParticleProperties.CloseZoom / (AllowedAvatarDistance / MaxAvatarDistance);
      }
      else
      {
        GoalZoomAmount = GPUParticles.ParticleProperties.CloseZoom;
      }
      float Delay;


      // The zoom grows toward a larger goal by 1% of the gap per frame, and not at all while
      // ZoomLock is counting. Otherwise it moves 5% of the gap per frame and re-arms a 30-frame
      // lock. From 2.0 toward 3.0 at 0.99, the next zoom is 2.01.
      if (LastZoom < GoalZoomAmount)
      {
        Delay = 0.99f;
        if (ZoomLock > 0)
        {
          Delay = 1;
          ZoomLock--;
        }
      }
      else
      {
        Delay = 0.95f;
        ZoomLock = 30;
      }

      GPUParticles.Zoom = LastZoom* Delay + GoalZoomAmount * (1 - Delay);

      // On the first frames the scroll snaps to the target; after that it closes 10% of the gap
      // each frame.
      if (SandV3.FrameNumber < 3)
      {
        GPUParticles.Scroll = PreferredScroll;
      }
      GPUParticles.Scroll.X = MathHelper.Lerp(GPUParticles.Scroll.X, PreferredScroll.X, 0.1f);
      GPUParticles.Scroll.Y = MathHelper.Lerp(GPUParticles.Scroll.Y, PreferredScroll.Y, 0.1f);

      // Zoom is capped at 1.4 divided by the aspect ratio, about 0.79 at 16:9. LastZoom is stored
      // after ConstrainZoom, so smoothing continues from the value actually applied.
      if (GPUParticles.Zoom > 1.4f / GPUParticles.GraphicsDevice.Viewport.AspectRatio)
      {
        GPUParticles.Zoom = 1.4f / GPUParticles.GraphicsDevice.Viewport.AspectRatio;
      }
      GPUParticles.ConstrainZoom();
      LastZoom = GPUParticles.Zoom;
    }
    public int TotalPlayers = 0;
    public Vector2 PreferredScroll;
    public int StarCount = 0;
    public int IcingBagCount = 0;
    public int SnowballCount = 0;
    public int StuckArtifacts = 0;
    public int UnstuckArtifacts = 0;
    public int PresentCount = 0;
    public int FreeCandyCount = 0;
    public int FreeNutCount = 0;
    public void SetPresents(int Common,int Uncommon,int Rare,int Special)
    {
      CommonPresentName = Common;
      UncommonPresentName = Uncommon;
      RarePresentName = Rare;
      SpecialPresentName = Special;
    }
    /// <summary>
    /// Call after Clear and after the goals are loaded. It counts the active players and sets this
    /// street's present ids; streets 0 and 15 keep the ones from Reset. Candy men are created
    /// except on street 14 before it has ever been completed.
    /// </summary>
    public void Start()
    {
      TotalPlayers = 0;
      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        if (Avatar.Active)
        {
          TotalPlayers++;
        }
      }
      switch (Holiday.CurrentStreet)
      {
        case 1:
          SetPresents(1, 2, 3, 4);
          break;
        case 2:
          SetPresents(1, 2, 3, 4);
          break;
        case 3:
          SetPresents(1, 5, 3, 4);
          break;
        case 4:
          SetPresents(5, 3, 7, 4);
          break;
        case 5:
          SetPresents(1, 5, 3, 4);
          break;
        case 6:
          SetPresents(3, 5, 2, 4);
          break;
        case 7:
          SetPresents(2, 3, 5, 4);
          break;
        case 8:
          SetPresents(2, 5, 8, 4);
          break;
        case 9:
          SetPresents(2, 6, 3, 4);
          break;
        case 10:
          SetPresents(7, 5, 3, 4);
          break;
        case 11:
          SetPresents(6, 5, 3, 4);
          break;
        case 12:
          SetPresents(6, 8, 2, 4);
          break;
        case 13:
          SetPresents(1, 6, 7, 7);
          break;
        case 14:
          SetPresents(1, 1, 2, 2);
          break;
        case 0:
          break;

      }
      if (!(Holiday.CurrentStreet == 14 && !WasCompleted()))
      {
        CreateCandyMen();
      }
      LastZoom = GPUParticles.Zoom;
      {
      // On streets 15 and 14, always-on hints are bound to goals. If there are fewer goals than
      // indexed, the exception is caught and that street's remaining hints are skipped.
      try
      {
        if (Holiday.CurrentStreet == 15)
        {
          Hint NewHint = new Hint();
          NewHint.Goal = Goals.First();
          NewHint.GoalType = 0;
          NewHint.Street = this;
          NewHint.S = " Candy Needed";
          NewHint.FontSize = 0.35f;
          NewHint.Position = new Vector2(405, -48f);
          NewHint.ImagePosition = new Vector2(130, -10);
          NewHint.ButtonImage = null;
          NewHint.GPUParticles = GPUParticles;
          NewHint.HintType = Hint.HintTypes.AlwaysOn;
          Hints.Add(NewHint);
          NewHint = new Hint();
          NewHint.Goal = Goals[1];
          NewHint.GoalType = 0;
          NewHint.Street = this;
          NewHint.S = " Candy Needed";
          NewHint.FontSize = 0.35f;
          NewHint.Position = new Vector2(1205, -190f);
          NewHint.ImagePosition = new Vector2(130, -10);
          NewHint.ButtonImage = null;
          NewHint.GPUParticles = GPUParticles;
          NewHint.HintType = Hint.HintTypes.AlwaysOn;
          Hints.Add(NewHint);
        }

        if (Holiday.CurrentStreet == 14)
        {
          Hint NewHint = new Hint();
          NewHint.Goal = Goals.First();
          NewHint.GoalType = 0;
          NewHint.Street = this;
          NewHint.S = " Candy Needed";
          NewHint.FontSize = 0.35f;
          NewHint.Position = new Vector2(335, 10);
          NewHint.ImagePosition = new Vector2(130, -10);
          NewHint.ButtonImage = null;
          NewHint.GPUParticles = GPUParticles;
          NewHint.HintType = Hint.HintTypes.AlwaysOn;
          Hints.Add(NewHint);

          NewHint = new Hint();
          NewHint.Goal = Goals.First();
          // Both street-14 hints point at the first goal; GoalType 0 is paired with the candy text
          // and 1 with the nuts text.
          NewHint.GoalType = 1;
          NewHint.Street = this;
          NewHint.S = " Nuts Needed";
          NewHint.FontSize = 0.35f;
          NewHint.Position = new Vector2(335, -50);
          NewHint.ImagePosition = new Vector2(130, -10);
          NewHint.ButtonImage = null;
          NewHint.GPUParticles = GPUParticles;
          NewHint.HintType = Hint.HintTypes.AlwaysOn;
          Hints.Add(NewHint);
        }
      }
      catch
      {
      }
      }
    }
    /// <summary>
    /// Completion as of the last UpdateCompleted check.
    /// </summary>
    public bool IsCompleted()
    {
      return Holiday.Streets[Holiday.CurrentStreet].IsCompleted;
    }
    /// <summary>
    /// Stays true once set by UpdateCompleted; AbortStreet restores only IsCompleted.
    /// </summary>
    public bool WasCompleted()
    {
      return Holiday.Streets[Holiday.CurrentStreet].WasCompleted;
    }
    /// <summary>
    /// Sets IsCompleted when every goal is done; with no goals it is true. The completion sequence
    /// starts the first time the street completes. On street 13 it can also restart after an
    /// earlier completion if no countdown is running, more than 30 frames have passed and the
    /// street was not complete on the previous frame. Starting sets the countdown to
    /// TotalCompleting, jitters the goals and returns true. On the frame when the countdown reads
    /// 1, the screen change fires, so with 300 it fires on the 300th call after the trigger.
    /// </summary>
    public bool UpdateCompleted()
    {
      StreetInfo Info = Holiday.Streets[Holiday.CurrentStreet];
      Info.WasCompletedLastFrame = Info.IsCompleted;
      Info.IsCompleted = true;
      foreach (GingerbreadGoal Goal in Goals)
      {
        if (!Goal.IsCompleted)
        {
          Info.IsCompleted = false;
          break;
        }
      }
      // The unbraced inner if is the whole body of this condition.
      if ((Holiday.CurrentStreet == 13 && Completing == 0 && SandV3.FrameNumber > 30 && !Info.WasCompletedLastFrame) || !Info.WasCompleted)
          if (Info.IsCompleted)
          {
            Info.WasCompleted = true;
            Completing = TotalCompleting;
            foreach (GingerbreadGoal Goal in Goals)
            {
              Goal.Jitter();
            }
            return true;
          }
      if (Completing > 0)
      {
        if (Completing == 1)
        {
          Holiday.Screen = GingerbreadHoliday.Screens.EndGame;
          XULFadeWidget xfw = Game.XULBase.GetWidget("fade") as XULFadeWidget;
          if (xfw != null)
          {
            xfw.TotalFadeTime = 2;
          }
          // After street 9, the avatar's map position is set 45 left and 30 along Y from the last
          // map position.
          if (Holiday.CurrentStreet == 9)
          {
            Holiday.AvatarMapPosition.X = Holiday.LastMapPosition.X - 45;
            Holiday.AvatarMapPosition.Y = Holiday.LastMapPosition.Y + 30;
          }
          switch (Holiday.CurrentStreet)
          {
            case 13:
              Game.FadeOut(delegate() { }, delegate () 
              { 
                Game.SandV3.Save(Game.SandV3.LastSaveFile);
                Holiday.SaveTown();
                Game.ActiveScreen = new EndGameScreen (); });
              break;
            // Street 15 saves and then loads street 14 directly instead of going back to the map.
            case 15:

              Game.FadeOut(delegate() { }, delegate()
              {
                  Game.SandV3.Save(Game.SandV3.LastSaveFile);
                  Holiday.SaveTown();

                  Holiday.CurrentStreet = 14;
                  Holiday.LoadStreet(Holiday.CurrentStreet);
                  Holiday.OnStartStreet(Holiday.CurrentStreet, true);
              });

              break;
            default:
              ExitStreet();
              break;
          }
        }
        Completing--;
        return false;
      }
      return false;
    }
    /// <summary>
    /// Best returns a squared distance, measured from each man's Position minus half his Size. With
    /// no candy men, the result is null and Best is positive infinity.
    /// </summary>
    public CandyMan GetClosestElf(Vector2 Position,ref float Best)
    {
      CandyMan ClosestElf = null;
      Best = float.PositiveInfinity;
      float Distance;
      foreach (CandyMan Candy in CandyMen)
      {
        Distance = Vector2.DistanceSquared(Candy.Position - Candy.Size * 0.5f, Position);
        if (Distance < Best)
        {
          Best = Distance;
          ClosestElf = Candy;
        }
      }
      return ClosestElf;
    }
    public void SnowballSplatter(Vector2 Position)
    {
      for (int a = 0; a < 8; a++)
      {
        // Eight emission calls at one position, each with the same arguments.
        Game.SandV3.WorldCursor.CreateParticles(GPUParticles, Position, Game1.Snow, 70f, 5, true, Color.White, 10000,Vector2.Zero);
      }

    }
    /// <summary>
    /// Shadows are drawn first. The avatars are drawn with depth testing and counter-clockwise
    /// culling, and depth is switched off before the candy men, goals and hints. Then the sky
    /// panels and, during completion, the banner are drawn.
    /// </summary>
    public void GingerbreadView(BoxRenderer Renderer)
    {
      GPUParticles.BeginArtifactSequence();
      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        Avatar.DrawShadow();

      }
      foreach (CandyMan Candy in CandyMen)
      {
          Candy.DrawShadow();
      }
      Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
      Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;
      Game.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
      foreach (GingerbreadAvatar Avatar in Avatars)
      {
        Avatar.Draw(Game.LastUpdateGameTime);
      }
      Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;

      foreach (CandyMan Candy in CandyMen)
      {
        Candy.Draw();
      }

      foreach (GingerbreadGoal Goal in Goals)
      {
        Goal.Draw();
      }
      foreach (Hint Hint in Hints)
      {
        Hint.Draw(Renderer);
      }
      // Two tall black sky panels go at X = ±2560. Swapping the coordinates then puts a wide 5120
      // by 1024 panel at (0, -2560).
      Vector2 SkySize = new Vector2(1024, 1024*5);
      {
        Vector2 SkyPosition = Vector2.Zero;
        SkyPosition.X = 2048 * 1.25f;
        SandV3.GPUParticles.RenderArtifact(SkyPosition, 0, false, SkySize, SandV3.SkyImage, Color.Black);
        SkyPosition.X = -SkyPosition.X;
        SandV3.GPUParticles.RenderArtifact(SkyPosition, 0, false, SkySize, SandV3.SkyImage, Color.Black);
        float Temp = SkyPosition.X;
        SkyPosition.X = SkyPosition.Y;
        SkyPosition.Y = Temp;
        Temp = SkySize.X;
        SkySize.X = SkySize.Y;
        SkySize.Y = Temp;
        SandV3.GPUParticles.RenderArtifact(SkyPosition, 0, false, SkySize, SandV3.SkyImage, Color.Black);

        // Skipped on the trigger frame, where elapsed frames are zero. The alpha rises by 5 per
        // frame and is full after 51 frames.
        if (Completing > 0 && TotalCompleting -Completing> 0)
        {
            Rectangle Dest = new Rectangle();
            Viewport Viewport = Renderer.GraphicsDevice.Viewport;
            int Alpha = (TotalCompleting-Completing)*5;
            if (Alpha > 255)
            {
              Alpha = 255;
            }
          Color B = new Color(Alpha, Alpha, Alpha, Alpha);
          // The banner is as wide as the viewport is tall and a quarter as high, centred. On 1920
          // by 1080 it is 1080 by 270 at (420, 405).
          Dest.Width = Viewport.Height;
          Dest.X = (Viewport.Width - Dest.Width) / 2;
          Dest.Height = Viewport.Height / 4;
          Dest.Y = (Viewport.Height - Dest.Height) / 2;
          Renderer.Begin();
          Renderer.SpriteBatch.Draw(Holiday.Complete, Dest, B);
          
          Renderer.End();
        }

      }
    }
    /// <summary>
    /// Writes the goal count as an Int32 and then each goal. DeserializeGoals reads the same
    /// layout, so both must stay in step; both return 0.
    /// </summary>
    public uint SerializeGoals(BinaryWriter PacketWriter)
    {
      PacketWriter.Write(Goals.Count());
      foreach (GingerbreadGoal Goal in Goals)
      {
        Goal.Serialize(PacketWriter);
      }
      return 0;
    }
    public uint DeserializeGoals(BinaryReader PacketReader)
    {
      // Replaces the current goals rather than merging, building each one against the simulation's
      // holiday.
      Goals.Clear();
      int GoalCount = PacketReader.ReadInt32();
      for (int a = 0; a < GoalCount; a++)
      {
        GingerbreadGoal NewGoal = new GingerbreadGoal(SandV3.GingerbreadHoliday);
        NewGoal.Deserialize(PacketReader);
        Goals.Add(NewGoal);
      }
      return 0;
    }

  }
}
