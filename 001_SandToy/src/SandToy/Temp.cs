/*
 * Declares a parameterless void delegate and a two-boolean struct.
 */
namespace SandToy
{
    public delegate void Operation();

    public struct PlayerTracker
    {
        public bool Above;
        public bool LeftOf;
    }
}
