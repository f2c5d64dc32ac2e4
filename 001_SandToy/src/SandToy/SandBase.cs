/*
 * Base class for sand simulations in which every virtual member is a do-nothing default, so a
 * subclass overrides only what it supports. Save and Load return false, GetHash returns 1, and
 * CursorAction returns true without reading from its reader. Both stopwatches are copied from the
 * game object when an instance is created, so Game1.GetGame() must already return the game at that
 * point.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using XUL;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Collision.Shapes;
using Microsoft.Xna.Framework.Audio;

namespace SandToy
{
    public class SandBase
    {
        public Random Rand;
        public bool Paused;
        public GraphicsDeviceManager GraphicsDM;
        public ContentManager Content;

        public Stopwatch DrawStopwatch = Game1.GetGame().DrawStopwatch;
        public Stopwatch UpdateStopwatch = Game1.GetGame().UpdateStopwatch;

        public virtual void Clear(byte Type)
        {

        }

        public virtual void Update()
        {
        }

        public virtual uint GetHash(byte Type)
        {
            // A constant hash makes every type give the same value unless a subclass overrides
            // this method.
            return 1u;
        }

        public virtual bool Save(string File)
        {
            return false;
        }

        public virtual bool Load(string File)
        {
            return false;
        }

        public virtual void CreateParticle(byte PlayerID, Vector2 Position, int Type)
        {
        }

        public virtual void DeleteAt(Vector2 Position, float Radius)
        {
        }

        public virtual void CreateSpout(Vector2 Position, int Type, int Size)
        {
        }

        public virtual void DeleteSpoutAt(Vector2 Position, float Radius)
        {
        }

        public virtual bool CursorAction(BinaryReader Reader)
        {
            return true;
        }
    }
}
