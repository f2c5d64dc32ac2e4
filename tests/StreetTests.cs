using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BelleTro;
using SandToy;
using Stubs;
using Xunit;

namespace Tests
{
	[Collection("game")]
	public class StreetTests
	{
		readonly GameFixture F;
		public StreetTests(GameFixture Fixture) { F = Fixture; }

		GingerbreadHoliday H { get { return F.Game.SandV3.GingerbreadHoliday; } }
		GingerbreadAvatar Me { get { return H.Street.Avatars[0]; } }
		string Saved(string File) { return Path.Combine(F.SaveRoot, F.Game.StorageContainerName, File); }
		void Unsave(int N) { if (File.Exists(Saved("T0_" + N + ".st"))) File.Delete(Saved("T0_" + N + ".st")); }

		/// <summary>
		/// Street N of town 0 as the map starts it from its built-in file (storage chosen, pad 1 primary, no street
		/// file saved by an earlier test), with the avatar at X and no elves about; then on until frame 30, when the
		/// loaded items may be touched (RetouchFrames).
		/// </summary>
		void Start(int N, float X)
		{
			F.Until(() => !F.Game.IsFading);
			F.Game.InitializeStorage();
			Unsave(N);
			F.Game.PrimaryPlayer = PlayerIndex.One;
			H.Clear();
			H.CurrentStreet = N;
			H.LoadStreet(N);
			H.OnStartStreet(N, true);
			H.Street.CandyMen.Clear();
			Me.Position = new Vector3(X, -1110, 0);
			F.Until(() => F.Game.SandV3.FrameNumber > 30);
		}

		/// <summary>The terrain cells (X * 64 + Y, row 0 at the bottom of the world) that have a body.</summary>
		int[] Terrain()
		{
			return Enumerable.Range(0, 64 * 64).Where(C => F.Game.SandV3.SolidParticleBodies[C / 64, C % 64] != null).ToArray();
		}

		void Hold(Vector2 Right, float RT, int Frames)
		{
			VirtualPad.Set(0, 0, Vector2.Zero, Right, 0, RT);
			F.Frames(Frames);
			VirtualPad.Set(0, 0, Vector2.Zero, Vector2.Zero, 0, 0);
			F.Frames(2);
		}

		/// <summary>
		/// Draws a line of icing at Y -800 from X -140 rightwards with the bag at X -450 (streets 2, 3 and 13), the
		/// right stick leading the cursor and the cursor then the avatar, and drops the bag.
		/// </summary>
		void DrawIcing()
		{
			Me.Position.X = -450;
			F.Press(Buttons.X);
			VirtualPad.Set(0, 0, Vector2.Zero, new Vector2(1, 0), 0, 1);
			F.Until(() => Me.Position.X > -350);
			Hold(Vector2.Zero, 0, 10);
			F.Press(Buttons.B);
		}

		/// <summary>
		/// Picks up the item at hand (X), turns left and places it (Y) 310 to the left, the cursor led by the stick
		/// to the icing drawn at Y -800 (where the cursor is green: the game looks up terrain one cell towards 0).
		/// </summary>
		void PickAndPlace()
		{
			F.Press(Buttons.X);
			F.Press(0, new Vector2(-1, 0), 1);
			F.Press(Buttons.Y);
			F.Until(() =>
			{
				float Y = Me.HasArtifact.Position.Y;
				VirtualPad.Set(0, 0, new Vector2(0, Y > -830 ? -0.35f : Y < -890 ? 0.35f : 0), Vector2.Zero, 0, 0);
				return Y < -830 && Y > -890;
			});
			F.Press(Buttons.Y);
		}

		/// <summary>Two candies stuck on icing in the goal at X 0 of streets 2 and 13 (candies at 400-560).</summary>
		void FillGoal()
		{
			DrawIcing();
			Me.Position.X = 480;
			PickAndPlace();
			Me.Position.X = 480;
			PickAndPlace();
		}

		[Fact]
		public void IcingDrawnSetsIntoTerrain()
		{
			Start(2, -450);
			F.Press(Buttons.X);
			Assert.Equal("WhiteIcingBag", Me.HasArtifact.ArtifactSpecification.Name);
			int Before = Terrain().Length;
			Hold(new Vector2(0, 0.5f), 1, 60);
			F.Frames(12);
			Assert.True(Terrain().Length > Before);
			Assert.True(Me.HasArtifact.Activated > 0);
		}

		[Fact]
		public void ItemThrownOntoIcingSticks()
		{
			Start(2, -450);
			// A wall of icing from the cursor (310 right, 310 up) down to the hand's height
			F.Press(Buttons.X);
			VirtualPad.Set(0, 0, Vector2.Zero, new Vector2(0, -0.5f), 0, 1);
			F.Until(() => Terrain().Any(C => C % 64 <= 17));
			Hold(Vector2.Zero, 0, 12);
			double Wall = Terrain().Average(C => C / 64 * 64 - 2048 + 32);
			F.Press(Buttons.B);
			VirtualPad.Set(0, 0, new Vector2(1, 0), Vector2.Zero, 0, 0);
			F.Until(() => Me.Position.X > Wall + 350);
			Hold(Vector2.Zero, 0, 1);
			ParticleProperties PP = F.Game.SandV3.GPUParticles.ParticleProperties;
			PP.NextPosition = Me.GetGrabPosition();
			ArtifactRock Candy = (ArtifactRock)PP.CreateArtifact("Gumdrop Red");
			F.Frames(1);
			F.Press(Buttons.X);
			Assert.Same(Candy, Me.HasArtifact);
			F.Press(Buttons.X, new Vector2(-1, 0), 1);
			Assert.True(F.Until(() => Candy.Body != null && Candy.Body.IsStatic(), 60));
			Assert.InRange(Candy.Position.X, Wall - 100, Wall + 100);
			Assert.True(Candy.Position.Y > -1000);
		}

		[Fact]
		public void PresentOpensIntoItsContents()
		{
			Start(14, -300);
			XULArtifactWidget Present = F.Game.SandV3.GetArtifacts().Widgets.Cast<XULArtifactWidget>().First(A => A.ImageName == "Holiday/Present1");
			int Before = F.Game.SandV3.GetArtifacts().Widgets.Count;
			F.Press(Buttons.X);
			Assert.Same(Present, Me.HasArtifact);
			Hold(Vector2.Zero, 1, 3);
			Assert.Null(Me.HasArtifact);
			Assert.DoesNotContain(Present, F.Game.SandV3.GetArtifacts().Widgets);
			Assert.True(F.Game.SandV3.GetArtifacts().Widgets.Count >= Before);
			Assert.NotEmpty(H.Street.CandyMen);

			// The trial opens no present above type 4: it offers the full game, and B takes two coals instead
			H.Street.CandyMen.Clear();
			ParticleProperties PP = F.Game.SandV3.GPUParticles.ParticleProperties;
			PP.NextPosition = Me.GetGrabPosition();
			XULArtifactWidget Big = PP.CreateArtifact("Present5");
			F.Frames(1);
			F.Press(Buttons.X);
			Hold(Vector2.Zero, 1, 3);
			Assert.Same(Big, Me.HasArtifact);
			int Coal = Coals();
			F.Press(Buttons.B);
			Assert.True(F.Until(() => Coals() == Coal + 2, 10));
			Assert.Null(Me.HasArtifact);
		}

		[Fact]
		public void SnowballScoresOnceOnTwoAvatarsItHits()
		{
			Start(2, -450);
			GingerbreadAvatar[] Avatars = H.Street.Avatars;
			try
			{
				Avatars[1].Active = Avatars[2].Active = true;
				Avatars[1].Position = Avatars[2].Position = new Vector3(300, -1110, 0);
				int Points = Me.Points, Hit = Avatars[1].Points + Avatars[2].Points;
				ParticleProperties PP = F.Game.SandV3.GPUParticles.ParticleProperties;
				PP.NextPosition = new Vector2(300, -1110 + 370);
				ArtifactRock Snowball = (ArtifactRock)PP.CreateArtifact("Snowball");
				Snowball.Lastplayer = 0;
				Snowball.Activated = 1;
				F.Frames(3);
				Assert.Equal(Points + 1, Me.Points);
				Assert.Equal(Hit - 1, Avatars[1].Points + Avatars[2].Points);
				Assert.DoesNotContain(Snowball, F.Game.SandV3.GetArtifacts().Widgets);
			}
			finally
			{
				Avatars[1].Active = Avatars[2].Active = false;
			}
		}

		int Coals()
		{
			return F.Game.SandV3.GetArtifacts().Widgets.Cast<XULArtifactWidget>().Count(A => A.ArtifactSpecification.Name == "Coal");
		}

		[Fact]
		public void GoalCompletesThenStreetIsSavedAndReloads()
		{
			int Completing = PlayingStreet.TotalCompleting;
			PlayingStreet.TotalCompleting = 30;
			try
			{
				Start(2, 480);
				H.Streets[2].IsCompleted = H.Streets[2].WasCompleted = false;
				FillGoal();
				Assert.True(F.Until(() => H.Street.Goals[0].IsCompleted, 60));
				Assert.True(F.Until(() => F.Game.ActiveScreen is MapScreen, 200));
				Assert.True(H.Streets[2].IsCompleted);
				Assert.True(File.Exists(Saved("T0_2.st")) && File.Exists(Saved("T0_2.png")) && File.Exists(Saved("T0.twn")));

				H.LoadStreet(2);
				Assert.Equal(2, F.Game.SandV3.GetArtifacts().Widgets.Cast<XULArtifactWidget>().Count(A => A.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Candy && ((ArtifactRock)A).IsStatic && A.Position.X < 300));
			}
			finally
			{
				PlayingStreet.TotalCompleting = Completing;
			}
		}

		[Fact]
		public void AbortReturnsWithoutSaving()
		{
			Start(3, 0);
			DrawIcing();
			F.Press(Buttons.Start);
			Assert.True(F.Until(() => F.Game.ActiveScreen is OptionScreen && F.Game.HasControl()));
			F.Press(Buttons.DPadDown);
			F.Press(Buttons.A);
			Assert.True(F.Until(() => F.Game.ActiveScreen is MapScreen));
			Assert.False(File.Exists(Saved("T0_3.st")));
		}

		[Fact]
		public void Street13CompletionReachesTheEndScreen()
		{
			int Completing = PlayingStreet.TotalCompleting;
			PlayingStreet.TotalCompleting = 30;
			try
			{
				Start(13, 480);
				FillGoal();
				Assert.True(F.Until(() => F.Game.ActiveScreen is EndGameScreen, 300));
				F.Frames(30);
				F.Press(Buttons.Start);
				Assert.True(F.Until(() => F.Game.ActiveScreen is TitleScreen));
			}
			finally
			{
				PlayingStreet.TotalCompleting = Completing;
			}
		}
	}
}
