/*
 * Tests of the menu screens, driven through the game fixture. Each test sets game state such as
 * the primary player, volumes or save files, then makes a screen active. It feeds pad input with
 * F.Press or the virtual pad and polls with F.Until until the expected screen or value appears.
 * Values a test changes on the shared game, such as the held pad or the primary player, are put
 * back in finally where later tests depend on them.
 */
using System;
using System.IO;
using BelleTro;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SandToy;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The "game" collection keeps these tests from running in parallel with the other classes that
	/// drive the game through the fixture.
	/// </summary>
	[Collection("game")]
	public class MenuTests
	{
		readonly GameFixture F;
		public MenuTests(GameFixture Fixture) { F = Fixture; }

		/// <summary>
		/// Save files sit under SaveRoot, then the game's storage container folder, then the file
		/// name.
		/// </summary>
		string SaveFile(string Name) { return Path.Combine(F.SaveRoot, F.Game.StorageContainerName, Name); }

		/// <summary>Makes the screen active and waits until its page has faded in and takes input.</summary>
		void Show(MenuScreen Screen)
		{
			F.Game.ActiveScreen = Screen;
			F.Frames(1);
			Assert.True(F.Until(F.Game.HasControl));
		}

		[Fact]
		public void TitleHandsThePadToThePrimaryPlayerAndOpensTownSelect()
		{
			// The primary player is set to Three first, so the later check for One shows that the
			// title takes the primary player from the pad that pressed.
			F.Game.PrimaryPlayer = PlayerIndex.Three;
			Show(new TitleScreen(""));
			F.Press(Buttons.A);
			Assert.True(F.Until(() => F.Game.ActiveScreen is TownSelectScreen));
			Assert.Equal(PlayerIndex.One, F.Game.PrimaryPlayer);
			Assert.True(F.Game.SandV3.GingerbreadHoliday.Street.Avatars[0].Active);

			// X advances as A and Start do, read from the pad that presses it
			F.Game.PrimaryPlayer = PlayerIndex.Three;
			Show(new TitleScreen(""));
			F.Press(Buttons.X);
			Assert.True(F.Until(() => F.Game.ActiveScreen is TownSelectScreen));
			Assert.Equal(PlayerIndex.One, F.Game.PrimaryPlayer);
		}

		/// <summary>
		/// Exposes MenuScreen's NewA flag so the test can read whether A counts as a new press.
		/// </summary>
		class Probe : MenuScreen { public bool A { get { return NewA; } } }

		[Fact]
		public void AButtonHeldOnThePrimaryPadAsAScreenStartsIsNoNewPress()
		{
			F.Game.PrimaryPlayer = PlayerIndex.Two;
			try
			{
				// Pad index 1 is PlayerIndex.Two, the primary pad here, and A is held for two
				// frames before the screen exists, so the screen must not count it as new.
				Stubs.VirtualPad.Set(1, Buttons.A, Vector2.Zero, Vector2.Zero, 0, 0);
				F.Frames(2);
				Probe Screen = new Probe();
				Screen.UpdateControls();
				Assert.False(Screen.A);
			}
			finally
			{
				// Releases the pad and restores pad one as primary, which the other tests assume.
				Stubs.VirtualPad.Set(1, 0, Vector2.Zero, Vector2.Zero, 0, 0);
				F.Game.PrimaryPlayer = PlayerIndex.One;
			}
		}

		[Fact]
		public void DeleteTownRemovesItsFiles()
		{
			F.Game.PrimaryPlayer = PlayerIndex.One;
			F.Game.InitializeStorage();
			GingerbreadHoliday Holiday = F.Game.SandV3.GingerbreadHoliday;
			// Town 3 is saved with a name and one completed street. A street file and a preview
			// file are then added, so the delete must remove all three files.
			Holiday.CurrentTown = 3;
			Holiday.LoadTown(3);
			Holiday.SetTownName("Elfburg");
			Holiday.Streets[0].IsCompleted = true;
			Assert.True(Holiday.SaveTown());
			File.WriteAllText(SaveFile("T3_0.st"), "street");
			File.WriteAllText(SaveFile("T3_0.png"), "preview");
			TownSelectScreen Screen = new TownSelectScreen();
			Show(Screen);
			Assert.Equal("Elfburg", Screen.Towns[3].Name);
			Assert.Equal(1, Screen.Towns[3].StreetsCompleted);
			Assert.Equal("Elfburg 1/15", F.Game.XULBase.Variable["TownName"] + " " + F.Game.XULBase.Variable["CompletionPercent"]);

			// The variable is cleared in finally so that it cannot affect later tests, even if the
			// press throws.
			Environment.SetEnvironmentVariable("SANDTOY_MESSAGEBOX", "1");
			try { F.Press(Buttons.RightShoulder); }
			finally { Environment.SetEnvironmentVariable("SANDTOY_MESSAGEBOX", null); }
			Assert.False(File.Exists(SaveFile("T3.twn")) || File.Exists(SaveFile("T3_0.st")) || File.Exists(SaveFile("T3_0.png")));
			Assert.Equal("New Town", Screen.Towns[3].Name);
			Assert.Equal(0, Screen.Towns[3].StreetsCompleted);
			Assert.Equal("New Town 0/15", F.Game.XULBase.Variable["TownName"] + " " + F.Game.XULBase.Variable["CompletionPercent"]);
		}

		[Fact]
		public void UnreadableTownFileGivesANewTown()
		{
			F.Game.InitializeStorage();
			// Two arbitrary bytes that do not form a readable town file.
			File.WriteAllBytes(SaveFile("T4.twn"), new byte[] { 0, 200 });
			F.Game.SandV3.GingerbreadHoliday.CurrentTown = 4;
			TownSelectScreen Screen = new TownSelectScreen();
			Assert.Equal("New Town", Screen.Towns[4].Name);
			Assert.True(F.Game.SandV3.GingerbreadHoliday.IsNewTown);
		}

		[Fact]
		public void OptionsChangeAVolumeAndWriteSettingsThatReadBack()
		{
			F.Game.PrimaryPlayer = PlayerIndex.One;
			F.Game.InitializeStorage();
			// The settings file is deleted first, so its presence afterwards shows that this
			// options visit wrote it.
			File.Delete(SaveFile(Game1.SettingFile));
			F.Game.MusicVolume = 1.4f;
			F.Game.SFXVolume = 2f;
			Show(new OptionScreen("Back to town selection"));
			// Stick down, then one step left, lowers music from 1.4 to 1.2, which the next
			// assertion checks to three decimal places.
			F.Press(0, new Vector2(0, -1));
			F.Press(0, new Vector2(-1, 0));
			F.Press(Buttons.B);
			Assert.True(F.Until(() => F.Game.ActiveScreen is TownSelectScreen));
			Assert.Equal(1.2f, F.Game.MusicVolume, 3);
			Assert.True(File.Exists(SaveFile(Game1.SettingFile)));

			float Saved = F.Game.MusicVolume;
			// Both volumes are zeroed before the title runs again, so matching values afterwards
			// must come from the settings file. This includes the SFX volume of 2, which the
			// options visit left unchanged.
			F.Game.MusicVolume = 0;
			F.Game.SFXVolume = 0;
			Show(new TitleScreen(""));
			F.Press(Buttons.A);
			Assert.True(F.Until(() => F.Game.ActiveScreen is TownSelectScreen));
			Assert.Equal(Saved, F.Game.MusicVolume);
			Assert.Equal(2f, F.Game.SFXVolume);
		}

		[Fact]
		public void UpWrapsToSoundVolumeWhichStopsAtTwo()
		{
			F.Game.PrimaryPlayer = PlayerIndex.One;
			F.Game.SFXVolume = 2f;
			OptionScreen Screen = new OptionScreen("Back to town selection");
			Show(Screen);
			// Up from the starting item wraps to the sound volume. Right then tries to raise it
			// past 2, where it stays.
			F.Press(0, new Vector2(0, 1));
			F.Press(0, new Vector2(1, 0));
			Assert.Equal("2", Screen.XULLastMenuItem);
			Assert.Equal(2f, F.Game.SFXVolume);
			Assert.Equal("10", F.Game.XULBase.Variable["SFXVolume"].ToString());
		}
	}
}
