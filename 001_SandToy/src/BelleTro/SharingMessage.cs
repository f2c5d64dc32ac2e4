/*
 * Pairs a message text with an integer Timeout.
 */
using Microsoft.Xna.Framework;

namespace BelleTro
{
    public class SharingMessage
    {
        public string Message;
        public int Timeout;
    }
}
