/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
namespace SandToy
{
    public class GingerbreadLand
    {

        public GingerbreadLand()
        {

        }

    }
}
