using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using SandToy;
using BelleTro;
using Stubs;
using Xunit;

namespace Tests
{
	[Collection("game")]
	public class MapTests
	{
		readonly GameFixture F;
		public MapTests(GameFixture Fixture) { F = Fixture; }

		GingerbreadHoliday H { get { return F.Game.SandV3.GingerbreadHoliday; } }
		bool Shown(string Name) { return F.Game.XULBase.GetWidget(Name).Visible; }

		/// <summary>Town N, empty, as avatar select finds it after the town list.</summary>
		void ToAvatarSelect(int N)
		{
			F.Game.InitializeStorage();
			F.Game.PrimaryPlayer = PlayerIndex.One;
			H.DeleteTown(N);
			H.CurrentTown = N;
			H.LoadTown(N);
			F.Game.ActiveScreen = new AvatarSelectScreen();
			F.Frames(2);
			Assert.True(F.Until(() => !F.Game.IsFading));
		}

		/// <summary>An existing town N (saved with the marker at the start point), through avatar select to the map.</summary>
		void ToMap(int N)
		{
			ToAvatarSelect(N);
			H.SetTownName("Maptown");
			H.AvatarMapPosition = new Vector2(400, 420);
			Assert.True(H.SaveTown());
			H.LoadTown(N);
			F.Press(Buttons.A);
			F.Press(Buttons.A);
			Assert.True(F.Until(() => F.Game.ActiveScreen is MapScreen && !F.Game.IsFading));
		}

		void Pad2(Buttons B)
		{
			VirtualPad.Set(1, B, Vector2.Zero, Vector2.Zero, 0, 0);
			F.Frames(3);
			VirtualPad.Set(1, 0, Vector2.Zero, Vector2.Zero, 0, 0);
			F.Frames(3);
		}

		/// <summary>Holds the left stick until the condition holds.</summary>
		bool Walk(Vector2 Stick, Func<bool> Until, int MaxFrames = 600)
		{
			VirtualPad.Set(0, 0, Stick, Vector2.Zero, 0, 0);
			bool Got = F.Until(Until, MaxFrames);
			VirtualPad.Set(0, 0, Vector2.Zero, Vector2.Zero, 0, 0);
			F.Frames(2);
			return Got;
		}

		[Fact]
		public void NewTownReadyPlayerReachesControlsAndStreet15()
		{
			ToAvatarSelect(4);
			GingerbreadAvatar Two = H.Street.Avatars[1];
			try
			{
				Pad2(Buttons.A);
				Assert.True(Two.Active && !Two.Ready);
				Pad2(Buttons.A);
				Assert.True(Two.Ready);
				Pad2(Buttons.B);
				Assert.True(Two.Active && !Two.Ready);
				Pad2(Buttons.B);
				Assert.False(Two.Active);

				Assert.False(Shown("begin"));
				F.Press(Buttons.A);
				Assert.True(H.Street.Avatars[0].Ready && Shown("begin"));
				F.Press(Buttons.A);
				Assert.True(F.Until(() => F.Game.ActiveScreen is ControlScreen && !F.Game.IsFading));
				Assert.Equal("Gingerville", H.TownName);

				F.Press(Buttons.A);
				Assert.True(F.Until(() => F.Game.ActiveScreen is GamePlayScreen && !F.Game.IsFading));
				Assert.Equal(15, H.CurrentStreet);
				Assert.Equal(GingerbreadHoliday.Screens.GamePlay, H.Screen);
			}
			finally { Two.Active = false; }
		}

		[Fact]
		public void MapLockedStreetStaysLockedOpenStreetStarts()
		{
			Guide.SimulateTrialMode = true;
			ToMap(1);
			Assert.Equal("MusicMap", F.Game.Audio.Music.Name);

			// Street 3 (locked in the trial) sits above the start point, street 2 (open) left of it.
			Assert.True(Walk(new Vector2(0, 1), () => H.AvatarMapPosition.Y < 326));
			Assert.True(Walk(new Vector2(1, 0), () => Shown("Locked")));
			Assert.False(Shown("StreetButton"));
			F.Press(Buttons.A);
			F.Frames(30);
			Assert.True(F.Game.ActiveScreen is MapScreen && Shown("Locked") && !H.Streets[3].WasCompleted);

			Assert.True(Walk(new Vector2(-1, 0), () => Shown("StreetButton")));
			F.Press(Buttons.A);
			Assert.True(F.Until(() => F.Game.ActiveScreen is GamePlayScreen && !F.Game.IsFading));
			Assert.Equal(2, H.CurrentStreet);
		}

		[Fact]
		public void RenameIsFilteredCutAndSavedInTownFile()
		{
			ToMap(2);
			Environment.SetEnvironmentVariable("SANDTOY_KEYBOARD", "Café Gingerbread Lane Town");
			try
			{
				F.Press(Buttons.Y);
				F.Frames(10);
			}
			finally { Environment.SetEnvironmentVariable("SANDTOY_KEYBOARD", null); }
			H.SetTownName("-");
			Assert.True(H.LoadTown(2));
			Assert.Equal("Caf Gingerbread Lane", H.TownName);
		}

		[Fact]
		public void MarkerStaysInBoundsAndBehindBarriers()
		{
			ToMap(3);
			H.AvatarMapPosition = new Vector2(585, 250);
			Walk(new Vector2(1, 1), () => false, 20);
			Assert.Equal(new Vector2(590, 246), H.AvatarMapPosition);

			// Walking left at y 353 meets the barrier's band (its right edge runs from (299, 353) to (258, 313)) and
			// slides along it towards that corner; it never gets through to the one-way wall at x 249.
			H.AvatarMapPosition = new Vector2(305, 353);
			Walk(new Vector2(-1, 0), () => false, 60);
			Assert.InRange(H.AvatarMapPosition.X, 257, 300);
		}
	}
}

