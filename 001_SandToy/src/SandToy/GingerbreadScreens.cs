/*
 * Holds the holiday game's screens: gameplay with its pause menu, the options screen that menu
 * opens, and two avatar-select screens. Each screen moves on by assigning a new screen to
 * Game.ActiveScreen. Gameplay and options pass an ExitTo operation between them, so leaving either
 * one goes to the same destination, which is the map screen unless a caller replaces it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using SandToy;
using XUL;
namespace SandToy
{
    public class GingerbreadGameplayScreen : GamePlayScreen
    {
        /// <summary>
        /// Defaults to opening the map screen; callers may replace it before the screen finishes.
        /// </summary>
        public Operation ExitTo;

        public GingerbreadGameplayScreen()
        {
            Game.GetGame().SandV3.Paused = false;

            ExitTo = new Operation(delegate ()
            {
                Game.ActiveScreen = new MapScreen();
            });
        }

        public override void NextScreen()
        {
            ExitTo.Invoke();
        }

        /// <summary>
        /// Builds a pause menu with "Back to Game", an abort item and, only for shared levels, a
        /// save-as-copy item.
        /// </summary>
        public override void AltScreen()
        {
            MenuItem SaveFormat = null;

            if (Game.GetGame().SandV3.GingerbreadHoliday.Town.CurrentStreetRef.IsPlayingSharedLevel)
            {
                SaveFormat = new MenuItem(delegate
                {
                    return "Save as copy and Exit";
                },
                null, null, delegate {
                    var heroGame = GingerbreadHolidayGame.GetGame();
                    var prof = heroGame.PlayerProfiles.MyProfile();

                    var profile = GingerbreadHolidayGame.GetGame().PlayerProfiles.MyProfile();
                    // Without a profile of its own the save item does nothing at all.
                    if (profile != null)
                    {
                        var saveLevel = new LevelInfo();
                        // The file name comes from the current state's hash, so the copy is stored
                        // as <hash>.st under the profile's path.
                        saveLevel.Hash = Game.GetGame().SandV3.GetHash(2);
                        var path = saveLevel.Hash + ".st";

                        saveLevel.FileName = path;
                        // A failed save returns before any profile entry is created or any message
                        // is sent.
                        if (!Game.GetGame().SandV3.Save(profile.GetPath() + path))
                        {
                            return;
                        }
                        saveLevel.Name = "Save";
                        saveLevel.Owner = profile;
                        saveLevel.IsDownloaded = true;
                        saveLevel.IsDownloading = false;
                        // The copy is registered as already downloaded in the player's own
                        // gallery, then profiles are saved and a message is broadcast.
                        profile.SharedLevels.Add(saveLevel);

                        heroGame.PlayerProfiles.SaveAllProfiles();
                        heroGame.GingerbreadSharing.SendNetworkMessage(prof.GamerTag + " added new gingerbread to their gallery");

                        Game.GetGame().SandV3.GingerbreadHoliday.Street.AbortStreet();
                    }
                });
            }

            var options = new GingerbreadOptions("Back to Game", delegate {
                // Resuming builds a new gameplay screen and copies ExitTo across, so a custom exit
                // survives the pause.
                Game.ActiveScreen = new GingerbreadGameplayScreen() { ExitTo = ExitTo };
                Game.GetGame().SandV3.Paused = false;
            },
                        
            new MenuItem(delegate
            {
                return "Abort Stage (No Save)";
            },
                null, null, delegate {
                    Game.GetGame().SandV3.GingerbreadHoliday.Street.AbortStreet();
                }),

            SaveFormat
            );

            // Leaving the options screen follows this gameplay screen's exit.
            options.ExitTo = new OptionScreen.Operation(delegate ()
            {
                ExitTo.Invoke();
            });

            Game.ActiveScreen = options;
        }
    }

    public class GingerbreadOptions : OptionScreen {

        public OptionScreen.Operation ExitTo;

        public GingerbreadOptions(string BackText, OptionScreen.Operation NextScreen, MenuItem MenuItemA, MenuItem MenuItemB ) : base(BackText, NextScreen, MenuItemA, MenuItemB)
        {
            // Default exit; AltScreen replaces it with the gameplay screen's exit.
            ExitTo = new OptionScreen.Operation(delegate ()
            {
                Game.ActiveScreen = new MapScreen();
            });
        }

        public override void NextScreen()
        {
            ExitTo.Invoke();
        }

        /// <summary>
        /// The empty override means the base's previous-screen step never runs.
        /// </summary>
        public override void PreviousScreen()
        {
            
        }
    }

    //Downgraded version of avatar select
    public class GingerbreadAvatarSelectScreen : AvatarSelectScreen
    {
        public GingerbreadAvatarSelectScreen()
        {
            // this is so important start clearing before we trip over our shoelaces
            Game.GetGame().SandV3.Clear();
            // The constructor also unpauses the simulation, which gameplay expects on entry.
            Game.GetGame().SandV3.Paused = false;
        }

        public override void NewNext()
        {
            Game.Audio.PlayCue("WantPresent");
            // NextScreen is passed as the second fade callback; the first does nothing.
            Game.FadeOut(() => { }, () => { NextScreen(); });
        }

        public override void NextScreen()
        {
            Game.ActiveScreen = new TownSelectScreen();
        }

        public override void PreviousScreen()
        {
            // Going back opens a title screen with an empty error text.
            Game.ActiveScreen = new TitleScreen("");
        }

        public override void AltScreen()
        {
        }
        
    }
    public class GingerbreadInviteAvatarSelectScreen : GingerbreadAvatarSelectScreen
    {
        public override void NextScreen()
        {
            // Continuing opens the connected-players gallery instead of town selection.
            Game.ActiveScreen = new ConnectedPlayersScreen("Select your friends gallery and check out some of their creations!");
        }

        public override void PreviousScreen()
        {
            // Back also goes forward to the gallery, so this screen never returns to the title.
            NextScreen();
        }

        public override void AltScreen()
        {
        }
    }
}
