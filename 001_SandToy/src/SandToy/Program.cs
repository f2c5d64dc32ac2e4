/*
 * Starts the game. When no debugger is attached, any exception from constructing or running it is
 * handed to ExceptionGame for display.
 */
using System;
using System.Diagnostics;

namespace SandToy
{
    static class Program
    {
        static void Main(string[] args)
        {
            // With a debugger attached, nothing is caught, so exceptions break into the debugger.
            if (Debugger.IsAttached)
            {
                using (Game1 game = new Game1())
                {
                    game.Run();
                }
            }
            else
            {
                try
                {
                    using (Game1 game = new Game1())
                    {
                        game.Run();
                    }
                }
                catch (Exception e)
                {
                    using (ExceptionGame eGame = new ExceptionGame(e))
                    {
                        eGame.Run();
                    }
                }
            }
        }
    }
}
