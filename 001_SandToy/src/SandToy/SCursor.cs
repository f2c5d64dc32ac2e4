/*
 * Keeps one player's cursor as a position plus a 16-byte property table, which network packets
 * update and the host acts on once per frame. Clients write action records with the static
 * ChangePosition and ChangeProperty helpers. ProcessGamePacket reads these records back and sends
 * each one to OnChangePosition or OnChangeProperty. DoFrame turns the current properties into
 * particle emission, wind, scatter, erasing, artifact pick-up, moving and present opening, and
 * sets this player's audio cue requests. The buffer of new-particle offsets is static, so all
 * cursors share it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using XUL;
using System.IO;

namespace SandToy
{
    public class SCursor
    {
        /// <summary>
        /// Indices into the Property array; each member's numeric value is the id sent over the
        /// network, so reordering members changes the packet format.
        /// </summary>
        public enum Properties
        {
            DrawOn,          // 0
            EraseOn,         // 1
            BrushSize,       // 2
            DropType,        // 3
            WindIn,          // 4
            WindOut,         // 5
            ScatterOn,       // 6
            PauseOn,         // 7
            CreateArtifact,  // 8
            MoveArtifact,    // 9
            HasArtifact,     // 10
            WindDirection,   // 11
            NewArtifactType, // 12
            ArtifactAngle,   // 13
            WantPresent,     // 14
            OpenPresent      // 15
        }

        private int PlayerID;
        private bool WantPresent;

        /// <summary>
        /// One slot per Properties member, and OnChangeProperty ignores ids of 16 or more; DoFrame
        /// treats any nonzero byte as a flag being on.
        /// </summary>
        private byte[] Property = new Byte[16];
        public XULArtifactWidget Artifact;
        public AudioEmitter Emitter = new AudioEmitter();

        /// <summary>
        /// Offsets relative to the cursor that were already used in the current emission batch;
        /// static, so every SCursor shares it, and CreateParticles stops at 128 entries.
        /// </summary>
        private static Vector2[] NewPositions = new Vector2[128];
        /// <summary>
        /// Static table that every constructor call refills with the same five paths.
        /// </summary>
        public static string[] ArtifactFiles = new string[5];
        private Vector2 CursorPosition;
        private Vector2 ArtifactOffset; // offset of artifact relative to the cursor
        /// <summary>
        /// Number of filled entries in NewPositions; set back to zero by ResetNewParticles or by
        /// CreateParticles when ResetCount is true.
        /// </summary>
        private int CurNewPosition;

        public SCursor(int PlayerID)
        {
            ArtifactFiles[0] = "Artifacts/Pedestal1.xml";
            ArtifactFiles[1] = "Artifacts/Pedestal2.xml";
            ArtifactFiles[2] = "Artifacts/Pedestal3.xml";
            ArtifactFiles[3] = "Artifacts/Pedestal4.xml";
            ArtifactFiles[4] = "Artifacts/Pedestal5.xml";
            this.PlayerID = PlayerID;
            // Default brush is drop type 1 at size 24, which DoFrame turns into a spread of (0.2 +
            // 23 * 0.5) * 5 = 58.5.
            DropType = 1;
            BrushSize = 24;
        }

        public void ResetNewParticles()
        {
            CurNewPosition = 0;
        }

        public bool HasArtifact()
        {
            return Artifact != null;
        }

        private byte DropType
        {
            get { return Property[(int)Properties.DropType]; }
            set { Property[(int)Properties.DropType] = value; }
        }

        private byte BrushSize
        {
            get { return Property[(int)Properties.BrushSize]; }
            set { Property[(int)Properties.BrushSize] = value; }
        }

        /// <summary>
        /// Picks an angle in [0, 2π) and a radius in [0, Spread) from the simulation's generator;
        /// because the radius is uniform, points cluster toward the center.
        /// </summary>
        public Vector2 RandomCircularSpread(float Spread)
        {
            Game1 g = Game1.GetGame();
            float theta = (float)g.SandV3.Rand.NextDouble() * (float)Math.PI * 2.0f;
            float size = Spread * (float)g.SandV3.Rand.NextDouble();
            return new Vector2((float)Math.Cos(theta), (float)Math.Sin(theta)) * size;
        }

        #region GameClient/GameHost
        public void OnChangePosition(BinaryReader Reader)
        {
            PolyLibNetwork.NetworkSync.DeserializeVector2(ref CursorPosition, Reader);
        }

        public void OnChangeProperty(BinaryReader Reader)
        {
            // Both bytes are read before the range check, so an ignored id still uses up its value
            // byte and the reader stays aligned with the next action.
            byte PropId = Reader.ReadByte();
            byte PropValue = Reader.ReadByte();
            if (PropId >= 16) return;
            Property[PropId] = PropValue;
        }
        #endregion

        #region Client
        /// <summary>
        /// Writes action id 0 and then the vector, which case 0 of ProcessGamePacket reads back.
        /// </summary>
        public static void ChangePosition(BinaryWriter Writer, Vector2 NewPosition)
        {
            byte Action = 0;
            Writer.Write(Action);
            PolyLibNetwork.NetworkSync.SerializeVector2(ref NewPosition, Writer);
        }

        /// <summary>
        /// Writes three bytes (action id 1, property index, value), the layout that
        /// OnChangeProperty expects after ProcessGamePacket has read the id.
        /// </summary>
        public static void ChangeProperty(BinaryWriter Writer, Properties PropertyType,
            byte PropertyValue)
        {
            byte Action = 1;
            Writer.Write(Action);
            Writer.Write((byte)PropertyType);
            Writer.Write(PropertyValue);
        }
        #endregion 

        #region Host
        // Spread is the maximum distance from the center
        public void CreateParticles(GPUParticles GPUParticles, 
            Vector2 Position, int DropType, 
            float Spread, int Count, bool ResetCount, Color Color,
            float ScatterVelocity, Vector2 Velocity)
        {
            if (ResetCount) CurNewPosition = 0;
            Game1 g = Game1.GetGame();
            for (int i = 0; i < Count; i++)
            {
                // Stops once the shared buffer holds 128 offsets, even if Count has not been
                // reached.
                if (CurNewPosition == 128) return;
                
                bool TooClose = false;
                Vector2 NewPos = RandomCircularSpread(Spread);
                for (int i2 = 0; i2 < CurNewPosition; i2++)
                {
                    // Rejects a candidate whose squared distance to any earlier offset is under
                    // 144 / 12 = 12, which is closer than about 3.46 units; a rejected draw still
                    // uses up one of the Count tries, so fewer than Count particles may appear.
                    if (Vector2.DistanceSquared(
                        NewPositions[i2],
                        NewPos) < 144.0f / 12.0f)
                    {
                        TooClose = true;
                        break;
                    }
                }
                if (TooClose) 
                    continue;
                else 
                {
                    NewPositions[CurNewPosition] = NewPos;
                    CurNewPosition++;
                    // The starting velocity is the RandomSpread3 result scaled by ScatterVelocity
                    // plus Velocity; DoFrame passes zero for both.
                    GPUParticles.CreateParticle(Position + NewPos,
                        g.RandomSpread3(1.0f, g.Rand) * ScatterVelocity + Velocity,
                        DropType, Color);
                }
            }
        }

        /// <summary>
        /// Removes the held artifact's physics body, detaches it from its parent widget and clears
        /// the reference; callers must make sure Artifact is not null first.
        /// </summary>
        private void EraseHeldArtifact()
        {
            Artifact.RemoveBody();
            Artifact.Parent.RemoveChild(Artifact);
            Artifact = null;
        }

        /// <summary>
        /// Runs one host frame for this cursor. Cue requests are cleared first, then drawing and
        /// wind run before artifact handling. The particle eraser later in the method runs only if
        /// the artifact branch has not already cleared EraseOn.
        /// </summary>
        public void DoFrame(GPUParticles GPUParticles)
        {
            // Update Emitter
            Emitter.Position = new Vector3(CursorPosition.X, 0.0f, 0.0f);
            Game1 g = Game1.GetGame();
            AudioComponent Audio = g.Audio;
            AudioRequest Request = Audio.GetRequst(PlayerID);
            // Reset Request Array
            for (int i = 0; i < Request.CueRequest.Count(); i++)
                Request.CueRequest[i] = false;

            if (Property[(int)Properties.DrawOn] > 0)
            {
                // The cue slot is chosen by drop type when it is in range; slot 0 is also set by
                // erasing.
                if (DropType < Request.CueRequest.Count())
                    Request.CueRequest[DropType] = true;
                // Spread grows linearly with brush size: size 24 gives (0.2 + 11.5) * 5 = 58.5,
                // and drop type 10 multiplies it by 1.4 before the factor of 5.
                float Spread = 0.2f + (BrushSize - 1) * 0.5f;
                switch (DropType)
                {
                    case 10: Spread *= 1.4f; break;
                }
                Spread *= 5.0f;
                int BS = BrushSize;
                switch (DropType)
                {
                    case 3: 
                    case 4:
                        // Types 3 and 4 emit half the brush count at full spread and half at half
                        // spread; the second call passes false, so its offsets are checked against
                        // the first call's offsets.
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread, BS / 2, true, Color.Transparent, 0, Vector2.Zero);
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread / 2.0f, BS / 2, false, Color.Transparent, 0, Vector2.Zero);
                        break;
                    // Type 1 resets the spacing buffer for each of its three rings, so rings may
                    // overlap; at size 24 it asks for 24, 12 and 8 particles.
                    case 1:
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread, BS, true, Color.Transparent, 0, Vector2.Zero);
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread * 0.8f, BS / 2, true, Color.Transparent, 0, Vector2.Zero);
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread * 0.37f, BS / 3, true, Color.Transparent, 0, Vector2.Zero);
                        break;
                    default:
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread, BS, true, Color.Transparent, 0, Vector2.Zero);
                        CreateParticles(GPUParticles, CursorPosition, DropType,
                            Spread / 2.0f, BS / 2, false, Color.Transparent, 0, Vector2.Zero);
                        break;
                }
            }

            // Wind and scatter act only while no artifact is held, and WindIn and WindOut can both
            // apply in one frame with opposite strengths.
            if (Artifact == null)
            {
                if (Property[(int)Properties.WindIn] > 0)
                {
                    float MaxR = 550.0f;
                    GPUParticles.Vortex(CursorPosition, MaxR, 1000.0f);
                }

                if (Property[(int)Properties.WindOut] > 0)
                {
                    float MaxR = 550.0f;
                    GPUParticles.Vortex(CursorPosition, MaxR, -1000.0f);
                }

                if (Property[(int)Properties.ScatterOn] > 0)
                {
                    GPUParticles.Fling(3000.0f);
                }
            }

            byte NewType = Property[(int)Properties.NewArtifactType];
            // Choosing a different artifact type deletes the held artifact.
            if (Artifact != null && Artifact.ArtifactTypeID != NewType)
            {
                EraseHeldArtifact();
                // 255 marks ArtifactAngle as unset, so the rotation is not changed until a real
                // angle arrives.
                Property[(int)Properties.ArtifactAngle] = 255;
            }

            Vector2 NewPosition = CursorPosition;
            if (Property[(int)Properties.CreateArtifact] > 0 || 
                Property[(int)Properties.MoveArtifact] > 0)
            {
                if (Property[(int)Properties.CreateArtifact] > 0 && Artifact == null)
                {
                    Property[(int)Properties.ArtifactAngle] = 255; // not set
                }

                if (Artifact == null)
                {
                    float ClosestAD = 0;
                    // ClosestAD is compared with Tol squared, so it is treated as a squared
                    // distance, and pick-up happens only within 300 units of the cursor.
                    g.SandV3.FindClosestArtifact(NewPosition, ref ClosestAD, ref Artifact, true, -1);
                    float Tol = 300.0f;
                    if (Artifact != null && ClosestAD < Tol * Tol)
                    {
                        Artifact.IsHeld = true;
                        ArtifactOffset = Artifact.Position - NewPosition;
                        // Copying the held type back into NewArtifactType keeps the type-change
                        // check above from deleting this artifact on the next frame.
                        Property[(int)Properties.NewArtifactType] = Artifact.ArtifactTypeID;
                        Property[(int)Properties.ArtifactAngle] = 255;
                    }
                    else
                        Artifact = null;
                }

                if (Artifact != null)
                {
                    // Keeps the grab offset so the artifact does not jump to the cursor, then
                    // clamps it to the particle area's corners.
                    Artifact.Position = NewPosition + ArtifactOffset;
                    Artifact.Position = Vector2.Clamp(Artifact.Position, 
                        GPUParticles.MinCorner, GPUParticles.MaxCorner);
                    if (Property[(int)Properties.ArtifactAngle] != 255)
                    {
                        // Maps a byte of 0 to 254 onto a full turn and adds a quarter turn; for
                        // example, 64 gives 64 * 2π / 255 + π / 2 ≈ 3.15 radians.
                        Artifact.Rotation = ((float)Property[(int)Properties.ArtifactAngle] *
                            2.0f * (float)Math.PI / 255.0f) + (float)Math.PI / 2.0f;
                    }

                    // Erasing while holding deletes the artifact and clears erase, create and
                    // move, so the particle eraser below does not run this frame.
                    if (Property[(int)Properties.EraseOn] > 0)
                    {
                        EraseHeldArtifact();
                        Property[(int)Properties.CreateArtifact] = 0;
                        Property[(int)Properties.MoveArtifact] = 0;
                        Property[(int)Properties.EraseOn] = 0;
                    }
                }
            }
            else if (Artifact != null) // release artifact
            {
                // When neither create nor move is on, the artifact is let go without being
                // deleted.
                Artifact.IsHeld = false;
                Artifact = null;
            }

            if (Property[(int)Properties.EraseOn] > 0)
            {
                // Eraser radius is 16 + size * 6, which is 160 at size 24; erasing also requests
                // cue slot 0.
                float Radius = 16.0f + BrushSize * 6.0f;
                GPUParticles.ParticleVoid(CursorPosition, Radius, 1000.0f);
                Request.CueRequest[0] = true;
            }

            // Opening goes ahead only if GetPresentType reports a value above zero for the held
            // artifact; the position is saved first because EraseHeldArtifact clears the
            // reference.
            if (Property[(int)Properties.OpenPresent] > 0 && HasArtifact())
            {
                WantPresent = true;
                Vector2 ArtifactPos = Artifact.Position;
                int PresentType = Game1.GetGame().SandV3.GetPresentType(Artifact);
                if (PresentType > 0)
                {
                    EraseHeldArtifact();
                    Property[(int)Properties.WantPresent] = 0;
                    Property[(int)Properties.CreateArtifact] = 0;
                    Property[(int)Properties.MoveArtifact] = 0;
                    Property[(int)Properties.EraseOn] = 0;
                    int NewSeed = g.Rand.Next();
                    Game1.GetGame().SandV3.OpenPresent(ArtifactPos, PresentType, NewSeed);
                }
            }

            // At the end of every frame this field is set from the WantPresent property, which a
            // successful open has just set to zero.
            WantPresent = Property[(int)Properties.WantPresent] > 0;
        }
        #endregion

        #region Game Packet
        /// <summary>
        /// Reads action records until it finds the SCURSORUPDATE id and then returns true; an
        /// unknown id throws, and so do 255 actions without that id.
        /// </summary>
        public bool ProcessGamePacket(BinaryReader Reader)
        {
            for (int MaxActions = 255, i = 0; i < MaxActions; i++)
            {
                byte Id = Reader.ReadByte();
                switch (Id)
                {
                    // change position
                    case 0: OnChangePosition(Reader); break;
                    // change property
                    case 1: OnChangeProperty(Reader); break;
                    case (byte)NetworkPacketID.SCURSORUPDATE: return true;

                    default: throw new Exception("Unknown Cursor Action");
                }
            }
            throw new Exception("Cursor Action Limit Exceeded");
        }
        #endregion
    }
}
