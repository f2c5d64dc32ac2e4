/*
 * Defines the XUL widgets for the level-select screen and for artifacts placed in the sand
 * simulation. Level buttons load a town and street thumbnail from the storage container, or a
 * bundled static image if that fails, and draw it darkened with a star, outline star or lock icon
 * on top. A shadow container draws each visible level's texture sheared and squashed beneath the
 * level widgets, then draws its children normally. Artifact widgets are created by tag name
 * through the factories registered in AddFactories, and each subtype acts on the particle engine
 * in Update. Serialization writes a type ID, the subtype's fields, then the shared base fields;
 * DeserializeUnknown reads the ID back to choose which subtype to build.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace SandToy
{
    /// <summary>
    /// A widget with a simple loaded image
    /// </summary>
    class XULShadowImage : XUL.XULAnyImageWidget
    {
        public static XUL.XULWidget Factory()
        {
            return new XULShadowImage();
        }

        /// <summary>
        /// Displays the shadow version of the image
        /// </summary>
        /// <param name="Renderer">Where to draw the widget</param>
        public void DrawShadow(XUL.BoxRenderer Renderer)
        {
            // Nothing is drawn until a texture has been loaded.
            if (Texture == null) return;

            // Draws the texture over the renderer's current rectangle with a dark, mostly
            // transparent tint, so only a faint silhouette remains; the caller sets up the
            // transform that slants it into a shadow.
            Renderer.SpriteBatch.Draw(Texture, Renderer.Rectangle, new Color(0,0,15,40));
        }

    }
    
    /// <summary>
    /// A widget with a simple loaded image
    /// </summary>
    class XULImageProfile : XULShadowImage
    {
        public static XUL.XULWidget Factory()
        {
            return new XULImageProfile();
        }

         /// <summary>
        /// Load the content that is needed for the geometry
        /// This happens once when the level is entered.
        /// </summary>
        public override void LoadContent()
        {
            // Reads ImageName from the game's storage container rather than through the content
            // manager.
            try
            {
                System.IO.Stream Stream;
                Microsoft.Xna.Framework.Storage.StorageContainer container = Game1.OpenContainer (Game1.GetGame().StorageContainerName);
                Stream = container.OpenFile(ImageName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                Texture = Texture2D.FromStream(Base.GraphicsDevice, Stream);
                Stream.Close();
            }
            catch (Exception e)
            {
                // Errors are not rethrown: the text is stored on the game object and Texture keeps
                // its previous value, so if it stays null DrawShadow draws nothing.
                Game1.GetGame().LastException = e.ToString();
            }
        }

    }

    /// <summary>
    /// Draws a container widget, with sheared shadows beneath its level widgets
    /// </summary>
    class XULShadowContainerWidget : XUL.XULWidget
    {
        public new static XUL.XULWidget Factory()
        {
            return new XULShadowContainerWidget();
        }

        public override void Draw(XUL.BoxRenderer Renderer)
        {
            // The outer batch is ended because each shadow needs its own Begin call with a
            // different transform matrix and effect.
            Renderer.SpriteBatch.End();

            Matrix TransformMatrix = Matrix.Identity;

            // Shifts the window origin by this container's position minus its scroll, so children
            // compute screen rectangles relative to it; the subtraction after the loop must stay
            // paired with this addition.
            Renderer.CurrentWindowPosition += this.Position - Scroll;

            foreach (XUL.XULWidget Widget in Widgets)
            {
                // Only XULHolidayLevel children get a shadow; all other widgets are skipped here.
                XULHolidayLevel HL = Widget as XULHolidayLevel;
                if (HL != null && HL.Visible)
                {
                    // Renderer.Rectangle is read straight after this call, so the steps below
                    // depend on it having been set for HL.
                    HL.CalculateRectangle(Renderer);

                    Point Center;
                    Center = Renderer.Rectangle.Center;
                    
                    // Moves the rectangle so its center sits at the origin, so the shear pivots
                    // around the widget's center rather than the screen corner; the translation
                    // below moves it back.
                    Renderer.Rectangle.X -= Center.X;
                    Renderer.Rectangle.Y -= Center.Y;

                    // Squashes the shadow vertically, e.g. a height of 200 becomes 140.
                    Renderer.Rectangle.Height = (int)(Renderer.Rectangle.Height*0.7f);

                    Matrix ShearMatrix = Matrix.Identity;
                    // With XNA's row-vector matrices this gives x' = x + 0.8·y, so each point
                    // moves right by 0.8 times its distance below the center, which slants the
                    // shadow.
                    ShearMatrix.M21 = 0.8f;
                    // Translates back to the center, offset left by 2.5% of the width and down by
                    // 33% of the squashed height; for example, center (400,300), width 200 and
                    // height 140 give a translation of (395, 346.2).
                    TransformMatrix = ShearMatrix *
                         Matrix.CreateTranslation(new Vector3(Center.X - Renderer.Rectangle.Width * 0.025f,
                                                             Center.Y + Renderer.Rectangle.Height*0.33f,
                                                              0.0f));
                    // Immediate mode with the particle engine's ParticleEffect, so the shadow is
                    // drawn through that effect with this child's own transform.
                    Renderer.SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, null, null, null, Game1.GetGame().SandV3.GPUParticles.ParticleEffect, TransformMatrix); 

                    HL.DrawShadow(Renderer);
                    Renderer.SpriteBatch.End();
                }
                
            }
            Renderer.CurrentWindowPosition -= this.Position - Scroll;
            // Restarts the batch with default settings, so children are drawn without the shear
            // transform or the effect.
            Renderer.SpriteBatch.Begin(); 
            DrawChildren(Renderer);
        }

    }

    /// <summary>
    /// A widget with a simple loaded image
    /// </summary>
    class XULHolidayLevel : XULImageProfile
    {
        /// <summary>
        /// Set from the "levelfile" parameter; used to index GingerbreadHoliday.Streets and to
        /// build the thumbnail file names.
        /// </summary>
        public int StreetNumber;

        public new static XUL.XULWidget Factory()
        {
            return new XULHolidayLevel();
        }

        /// <summary>
        /// Load the content that is needed for the geometry
        /// This happens once when the level is entered.
        /// </summary>
        public override void LoadContent()
        {
            // First tries the per-town file, e.g. town 3 and street 7 give "T3_7.png"; any failure
            // falls back to "StaticLevels\7.png" under the content root.
            try
            {
                string FileNameLocalized = "T" + Game1.GetGame().SandV3.GingerbreadHoliday.CurrentTown + "_" + StreetNumber +".png";
                System.IO.Stream Stream;
                Microsoft.Xna.Framework.Storage.StorageContainer container = Game1.OpenContainer (Game1.GetGame().StorageContainerName);
                Stream = container.OpenFile(FileNameLocalized, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                Texture = Texture2D.FromStream(Base.GraphicsDevice, Stream);
                Stream.Close();
            }
            catch
            {
                try
                {
                    string FileName = "StaticLevels\\"+StreetNumber+".png";
                    using (System.IO.Stream Stream = TitleContainer.OpenStream(System.IO.Path.Combine(Base.Content.RootDirectory, FileName)))
                    {
                        Texture = Texture2D.FromStream(Base.GraphicsDevice, Stream); 
                    }
                }
                catch (Exception e)
                {
                    // Only a failure of the fallback is recorded; a failure of the first attempt
                    // is silently replaced by the fallback.
                    Game1.GetGame().LastException = e.ToString();
                }
            }
            Game1.GetGame().Audio.Update(); // For some reason, if it is ever pressed later, there will be a sound hiccup
        }

        public override bool SetParameter(string Name, string Value)
        {
            if (Name == "levelfile")
            {
                // Convert.ToInt32 throws on non-numeric text, so the value must be a whole number.
                StreetNumber = Convert.ToInt32(Value);
                return true;
            }
            return base.SetParameter(Name, Value);

        }
        public bool IsLocked()
        {
            // Streets 14 and 2 are never locked; any other street is locked only in trial mode and
            // only if it was never completed. Because of short-circuit evaluation, Streets is
            // indexed only when the earlier tests pass.
            return StreetNumber != 14 &&
                   StreetNumber != 2 &&
                   Guide.IsTrialMode && !Game1.GetGame().SandV3.GingerbreadHoliday.Streets[StreetNumber].WasCompleted;
        }
        /// <summary>
        /// Draws the level highlight image
        /// </summary>
        /// <param name="Renderer">Where to draw the widget</param>
        public override void Draw(XUL.BoxRenderer Renderer)
        {
            if (Texture != null)
            {
                // A black tint at alpha 190 darkens the image, and it is drawn before base.Draw so
                // the base drawing lands on top.
                Renderer.SpriteBatch.Draw(Texture, Renderer.Rectangle, new Color(0,0,0,190));
            }
            base.Draw(Renderer);

            Rectangle Rect = new Rectangle();

            GingerbreadHoliday GH = Game1.GetGame().SandV3.GingerbreadHoliday;
            Color StarColor = Color.White;
            Texture2D STexture = null;
            int HeightAdjust = 0;

            // A completed street gets a full star, a street completed before but not now gets an
            // outline star, and only when neither applies is the lock considered.
            if (GH.Streets[StreetNumber].WasCompleted)
            {
                if (GH.Streets[StreetNumber].IsCompleted)
                {
                    Random R = Game1.GetGame().Rand;
                    // R.Next(30) returns 0 to 29, so each colour channel varies between 195 and
                    // 224 and alpha between 125 and 154 on every draw, which makes the star
                    // flicker.
                    StarColor = new Color(195+R.Next(30),195+R.Next(30),195+R.Next(30), 125+R.Next(30));

                    STexture = GH.StarTexture;
                }
                else
                {
                    StarColor = Color.White;

                    STexture = GH.StarOutlineTexture;
                }
            }

            if (STexture == null && IsLocked())
            {
                STexture = GH.LockTexture;
                // The lock sits lower than the stars by a fifth of the button height, e.g. 30
                // pixels for a height of 150.
                HeightAdjust = Renderer.Rectangle.Height / 5;
            }

            if (STexture != null)
            {
                // The anchor is the horizontal center, one third of the way down the button, plus
                // any lock adjustment.
                int X = Renderer.Rectangle.X + Renderer.Rectangle.Width / 2;
                int Y = Renderer.Rectangle.Y + Renderer.Rectangle.Height / 3 + HeightAdjust;
                int FontSize = 17;
                // The icon is a square the size of a 17-unit font in screen pixels; if
                // XULToScreen(17) were 34, the square would be 34 by 34, with X at the anchor
                // minus 17 and Y at the anchor plus 17.
                float FontScale = Base.XULToScreen(FontSize);
                Rect.Width = (int)FontScale;
                Rect.Height = (int)FontScale;
                Rect.X = X - (int)(FontScale /2);
                Rect.Y = Y + (int)(FontScale / 2); // Note: this is inconsistent


                // Street 13 alone places its icon 2.5 icon sizes above the anchor and a quarter of
                // a size further right.
                if (StreetNumber == 13)
                {
                    Rect.Y = Y - (int)(FontScale *2.5f); // Note: this is inconsistent
                    Rect.X = Rect.X + (int)(FontScale/4.0f);
                }

                Renderer.SpriteBatch.Draw(STexture, Rect, StarColor);
            }
        }
    }

    /// <summary>
    /// Base class for artifacts placed in the simulation. It holds appearance, tint, drag and hold
    /// state, and an audio emitter for the hit sound; subclasses add particle effects in Update and
    /// their own fields in Serialize and Deserialize.
    /// </summary>
    public class XULArtifactWidget : XUL.XULWidget
    {
        public string ImageName = "";
        public string FileImageName = "";
        public int FrameAdded;
        public bool PlayHit;
        public float ImpactVelocity;
        public Texture2D AltImage;
        public bool UseAlt = false;
        
        public static float BodyScale = 16.0f;
        
        public Texture2D Texture;

        public Microsoft.Xna.Framework.Audio.AudioEmitter Emitter = new Microsoft.Xna.Framework.Audio.AudioEmitter();

        public byte ArtifactID;
        public byte ArtifactTypeID;
        public Color Color = Color.White;
        public bool IsHeld = false;
        public bool IsDragging = false;
        public float Rotation = 0;
        public int Stickyness;
        public int Activated;
        public ArtifactSpecification ArtifactSpecification;
        public int JitterFrame = 0;
        public bool Highlight = false;

        public XULArtifactWidget()
        {
        }

        /// <summary>
        /// Removes the body first (a no-op in this class; subclasses can override it), then
        /// detaches from the parent if there is one.
        /// </summary>
        public void Delete()
        {
            RemoveBody();
            if (Parent != null)
            {
                Parent.RemoveChild(this);
            }
        }

        /// <summary>
        /// Maps XUL tag names to factories, so markup such as "fountain" or "void" creates the
        /// matching subtype.
        /// </summary>
        static public void AddFactories(XUL.XULBase XULBase)
        {
            XULBase.CustomTypes.Add("artifact", Factory);
            XULBase.CustomTypes.Add("fountain", ArtifactFountain.Factory);
            XULBase.CustomTypes.Add("vortex", ArtifactVortex.Factory);
            XULBase.CustomTypes.Add("void", ArtifactVoid.Factory);
            XULBase.CustomTypes.Add("rock", ArtifactRock.Factory);
            XULBase.CustomTypes.Add("pipe", ArtifactPipe.Factory);
        }

        public override bool SetParameter(string Name, string Value)
        {
            // "src" is a content manager asset name, while "file" is an image path under the
            // content root that is loaded as a raw stream.
            if (Name == "src") 
            { 
                ImageName = Value;
                return true;
            }
            if (Name == "file")
            {
                FileImageName = Value;
                return true;
            }
            // Convert.ToByte throws for values outside 0 to 255, so each channel must be in that
            // range.
            if (Name == "r") { Color.R = Convert.ToByte(Value); return true; }
            if (Name == "g") { Color.G = Convert.ToByte(Value); return true; }
            if (Name == "b") { Color.B = Convert.ToByte(Value); return true; }
            return base.SetParameter(Name, Value);
        }

        /// <summary>
        /// Loads ImageName through the content manager and then FileImageName from a stream; if
        /// both are set, the file image replaces the asset.
        /// </summary>
        public override void LoadContent()
        {
            try
            {
                if (ImageName != "")
                {
                    Texture = Base.Content.Load<Texture2D>(ImageName);
                }
                if (FileImageName != "")
                {
                using (System.IO.Stream Stream = TitleContainer.OpenStream(System.IO.Path.Combine(Base.Content.RootDirectory, FileImageName)))
                {
                    Texture = Texture2D.FromStream(Base.GraphicsDevice, Stream); 
                }
                }
            }
            catch (Exception e)
            {
                Game1.GetGame().LastException = e.ToString();
                // On any failure the texture becomes the "Blank" asset, so Texture is not left
                // null.
                Texture = Game1.GetGame().XULBase.Content.Load<Texture2D>("Blank");

                // Four names are retried once under a substitute name. None of the substitutes
                // matches any of these checks, so the recursion goes at most one level deep.
                if (ImageName == "Holiday/TutorialGoals")
                {
                    ImageName = "Holiday/en/TutorialGoals";
                    LoadContent();
                }
                if (ImageName == "Holiday/TutorialIcing")
                {
                    ImageName = "Holiday/en/TutorialIcing";
                    LoadContent();
                }
                if (ImageName == "Holiday/TutorialPresents")
                {
                    ImageName = "Holiday/en/TutorialPresents";
                    LoadContent();
                }
                if (ImageName == "Holiday/EggCorn1")
                {
                    ImageName = "Holiday/Acorn";
                    LoadContent();
                }
            }
        }        

        public static XUL.XULWidget Factory()
        {
            return new XULArtifactWidget();
        }

        
        public int Age()
        {
            // Age in simulation frames, e.g. FrameNumber 500 and FrameAdded 420 give 80.
            return Game1.GetGame().SandV3.FrameNumber - FrameAdded;
        }
        
     
        public Vector2 GetSize()
        {
            return ScreenToBodies(Size);
        }

        /// <summary>
        /// Both conversions return their input unchanged, so body and screen coordinates are the
        /// same and GetSize equals Size.
        /// </summary>
        public static Vector2 BodiesToScreen(Vector2 Position)
        {
            return Position;
        }

        public static Vector2 ScreenToBodies(Vector2 Position)
        {
            return Position;

        }

        /// <summary>
        /// Set the center of the artifact
        /// </summary>
        /// <param name="Position">The new center</param>
        public void SetCenterPosition(Vector2 Position)
        {
            // Position is treated as the artifact's center, and CenterPosition returns it
            // unchanged.
            this.Position = Position;

        }
        
        /// <summary>
        /// Retrieve the center of the artifact
        /// </summary>
        /// <returns>The center of the artifact</returns>
        public Vector2 CenterPosition()
        {
            return Position;

        }

        public bool IsPaused()
        {
            return Game1.GetGame().SandV3.Paused;
        }

        public virtual void RemoveBody()
        {
        }
        public virtual void Update(GPUParticles PEngine)
        {

            // Only the x coordinate is passed to the emitter, so the hit sound is placed by
            // horizontal position alone.
            if (Emitter != null)
            {
                Emitter.Position = new Vector3(Position.X, 0, 0);
            }

            // A queued hit plays once: the HitMarble cue gets ImpactVelocity as a cue variable,
            // and the flag is cleared so it does not repeat next frame.
            if (PlayHit)
            {
                Game1 Game = Game1.GetGame();
                Game.Audio.PlayCue("HitMarble", Emitter, "ImpactVelocity", ImpactVelocity);
                PlayHit = false;    
            }
        }

        /// <summary>
        /// Artifacts need to exert their influence at a different time than when they are updated
        /// This method is called after all artifacts are updated
        /// </summary>
        /// <param name="PEngine"></param>
        public virtual void UpdateWalls(GPUParticles PEngine)
        {
            // A dragged or held artifact is not stamped into the particle engine.
            if (!IsDragging && !IsHeld)
            {
                PEngine.DrawNonWall(ScreenToBodies(CenterPosition()), Rotation, GetSize(), Texture);
            }
        }

        /// <summary>
        /// Draws a widget
        /// </summary>
        /// <param name="Renderer">Where to draw the widget</param>

        public override void Draw(XUL.BoxRenderer Renderer)
        {
            // Only child widgets are drawn here; the artifact's own Texture is not drawn by this
            // method.
            DrawChildren(Renderer);   
        }

        /// <summary>
        /// Reads fields in the same order Serialize writes them. The type ID is not read here;
        /// DeserializeUnknown has already consumed it. Activated is read only when LoadFileVersion
        /// is 5 or more and is otherwise 0. LoadContent then runs with the new ImageName, and the
        /// specification is looked up by that texture name.
        /// </summary>
        public virtual int Deserialize(System.IO.BinaryReader PacketReader)
        {
            PolyLibNetwork.NetworkSync.DeserializeVector2(ref Position, PacketReader);
            PolyLibNetwork.NetworkSync.DeserializeVector2(ref Size, PacketReader);
            ImageName = PacketReader.ReadString();

            Rotation = PacketReader.ReadSingle();
            Color.R = PacketReader.ReadByte();
            Color.G = PacketReader.ReadByte();
            Color.B = PacketReader.ReadByte();
            Color.A = PacketReader.ReadByte();
            Activated = 0;
            if (Game1.GetGame().LoadFileVersion >= 5)
                Activated = PacketReader.ReadInt32();
            LoadContent();

            ArtifactSpecification = Game1.GetGame().SandV3.GPUParticles.ParticleProperties.FindArtifactByTextureName(ImageName);
            return 1;
        }
        
        /// <summary>
        /// Writes the shared fields after any subtype data; subclasses write their type ID and own
        /// fields first and then call this method.
        /// </summary>
        public virtual uint Serialize(System.IO.BinaryWriter PacketWriter)
        {
            PolyLibNetwork.NetworkSync.SerializeVector2(ref Position, PacketWriter);
            PolyLibNetwork.NetworkSync.SerializeVector2(ref Size, PacketWriter);
            PacketWriter.Write(ImageName);
            
            PacketWriter.Write(Rotation);
            PacketWriter.Write(Color.R);
            PacketWriter.Write(Color.G);
            PacketWriter.Write(Color.B);
            PacketWriter.Write(Color.A);
            PacketWriter.Write(Activated);


            return 0;
        }

        /// <summary>
        /// ID 1 builds a fountain, 2 a rock, 3 a vortex, 4 a void and 5 a pipe; any other value,
        /// including 0 from XULBasicArtifactWidget, builds a basic artifact. Each child is attached
        /// to Parent before its fields are read and its content loaded.
        /// </summary>
        static public XUL.XULWidget DeserializeUnknown(XUL.XULWidget Parent, System.IO.BinaryReader PacketReader)
        {
            int TypeID = PacketReader.ReadInt32();
            switch (TypeID)
            {
                case 1:
                    {
                        ArtifactFountain NewChild = new ArtifactFountain ();
                        Parent.AddChild (NewChild);
                        NewChild.Deserialize (PacketReader);
                        return NewChild;
                    }
                case 2:
                    {
                        ArtifactRock NewChild = new ArtifactRock();
                        Parent.AddChild (NewChild);
                        NewChild.Deserialize (PacketReader);
                        return NewChild;
                    }

                case 3:
                    {
                        ArtifactVortex NewChild = new ArtifactVortex();
                        Parent.AddChild (NewChild);
                        NewChild.Deserialize (PacketReader);
                        return NewChild;
                    }
                case 4:
                    {
                        ArtifactVoid NewChild = new ArtifactVoid();
                        Parent.AddChild (NewChild);
                        NewChild.Deserialize (PacketReader);
                        return NewChild;
                    }
                case 5:
                    {
                        ArtifactPipe NewChild = new ArtifactPipe();
                        Parent.AddChild (NewChild);
                        NewChild.Deserialize (PacketReader);
                        return NewChild;
                    }
                default:
                    {
                        XULBasicArtifactWidget NewChild = new XULBasicArtifactWidget();
                        Parent.AddChild (NewChild);
                        NewChild.Deserialize (PacketReader);
                        return NewChild;
                    }

            }
        }
    }

    /// <summary>
    /// Writes type ID 0, which DeserializeUnknown's default case turns back into this class.
    /// </summary>
    class XULBasicArtifactWidget : XULArtifactWidget
    {
        public override uint Serialize(System.IO.BinaryWriter PacketWriter)
        {
            int TypeID = 0;
            PacketWriter.Write(TypeID);
            return base.Serialize(PacketWriter);
        }

    }


    /// <summary>
    /// Spawns Rate particles of ParticleType each unpaused frame near its center plus Offset,
    /// unless it is being dragged or held.
    /// </summary>
    class ArtifactFountain : XULArtifactWidget
    {
        public override bool SetParameter(string Name, string Value)
        {
            if (Name == "Rate") 
            { 
                Rate = Convert.ToInt32(Value); 
                // Rate is capped at 32 per frame; zero or a negative value makes the spawn loop
                // run no times.
                if (Rate > 32)
                {
                    Rate = 32;
                }
                return true;
            }

            if (Name == "offsetx")
            {
                // Offsets go through Convert.ToInt32, so a value such as "1.5" throws instead of
                // being read.
                Offset.X = Convert.ToInt32(Value);
                return true;
            }
            if (Name == "offsety")
            {
                Offset.Y = Convert.ToInt32(Value);
                return true;
            }

            if (Name == "particletype")
            {
                ParticleType = Convert.ToInt32(Value);
                return true;
            }
            return base.SetParameter(Name, Value);
        }

        public static XUL.XULWidget Factory()
        {
            return new ArtifactFountain();
        }

        /// <summary>
        /// Writes type ID 1, then Offset, Rate and ParticleType, the order Deserialize reads them
        /// in after the ID has been consumed.
        /// </summary>
        public override uint Serialize(System.IO.BinaryWriter PacketWriter)
        {
            int TypeID = 1;
            PacketWriter.Write(TypeID);
            PolyLibNetwork.NetworkSync.SerializeVector2(ref Offset, PacketWriter);
            PacketWriter.Write(Rate);
            PacketWriter.Write(ParticleType);
            return base.Serialize(PacketWriter);
        }

        public override int Deserialize(System.IO.BinaryReader PacketReader)
        {
            PolyLibNetwork.NetworkSync.DeserializeVector2(ref Offset, PacketReader);
            Rate = PacketReader.ReadInt32();
            ParticleType = PacketReader.ReadInt32();
            return base.Deserialize(PacketReader);
        }

        public override void Update(GPUParticles PEngine)
        {
            // While paused, only the base sound handling runs and no particles are made.
            if (IsPaused())
            {

                base.Update(PEngine);
                return;
            }

            if (!IsDragging && !IsHeld)
            {
                Game1 Game = Game1.GetGame();

                // Creates one particle per unit of Rate, e.g. Rate 4 gives four particles per
                // update, each with random spreads added from RandomSpread3.
                for (int i = 0; i < Rate; i++)
                {
                    PEngine.CreateParticle(ScreenToBodies(CenterPosition()) + Offset + Game.RandomSpread3(50, Game.Rand),
                        Game.RandomSpread3(5, Game.Rand), ParticleType);
                }
            }

            base.Update(PEngine);
        }
        /// <summary>
        /// Defaults used when the markup omits a parameter: no offset, one particle per frame,
        /// particle type 3.
        /// </summary>
        Vector2 Offset = Vector2.Zero;
        int Rate = 1;
        int ParticleType = 3;
    }

    /// <summary>
    /// Calls PEngine.Vortex each unpaused frame at its center plus Offset, with a fixed 250
    /// argument and the configurable Power.
    /// </summary>
    class ArtifactVortex : XULArtifactWidget
    {
        public static XUL.XULWidget Factory()
        {
            return new ArtifactVortex();
        }

        public override bool SetParameter(string Name, string Value)
        {
            if (Name == "power") { Power = Convert.ToSingle(Value); return true; }
            return base.SetParameter(Name, Value);
        }
        public override uint Serialize(System.IO.BinaryWriter PacketWriter)
        {
            // Type ID 3 must match the vortex case in DeserializeUnknown.
            int TypeID = 3;
            PacketWriter.Write(TypeID);
            PacketWriter.Write(Offset.X);
            PacketWriter.Write(Offset.Y);
            PacketWriter.Write(Power);
            return base.Serialize(PacketWriter);
        }

        /// <summary>
        /// Declared without override, so it runs only when called through an ArtifactVortex
        /// reference, as DeserializeUnknown does; a call through the base type runs only the base
        /// fields.
        /// </summary>
        public int Deserialize(System.IO.BinaryReader PacketReader)
        {
            Offset.X = PacketReader.ReadInt32();
            Offset.Y = PacketReader.ReadInt32();
            Power = PacketReader.ReadSingle();
            return base.Deserialize(PacketReader);
        }

        public override void Update(GPUParticles PEngine)
        {
            if (IsPaused())
            {

                base.Update(PEngine);
                return;
            }
            // Returning here also skips base.Update, so while the artifact is held no hit sound
            // plays and the emitter does not move.
            if (IsDragging || IsHeld)
            {
                return;
            }
            Game1 Game = Game1.GetGame();

            // Suck anything that is nearby
            PEngine.Vortex(ScreenToBodies(CenterPosition() + Offset), 250.0f, Power);

            base.Update(PEngine);
        }

        Vector2 Offset = new Vector2(0, 0);
        float Power = 200.0f;
    }


    /// <summary>
    /// Calls PEngine.Pipe each unpaused frame at its center plus Offset, with a direction taken
    /// from Rotation, a fixed 250 argument and Power.
    /// </summary>
    class ArtifactPipe : XULArtifactWidget
    {
        public static XUL.XULWidget Factory()
        {
            return new ArtifactPipe();
        }

        public override bool SetParameter(string Name, string Value)
        {
            if (Name == "power") { Power = Convert.ToSingle(Value); return true; }
            return base.SetParameter(Name, Value);
        }
        public override uint Serialize(System.IO.BinaryWriter PacketWriter)
        {
            // Type ID 5 must match the pipe case in DeserializeUnknown.
            int TypeID = 5;
            PacketWriter.Write(TypeID);
            PacketWriter.Write(Offset.X);
            PacketWriter.Write(Offset.Y);
            PacketWriter.Write(Power);
            return base.Serialize(PacketWriter);
        }

        /// <summary>
        /// Declared without override, so only calls through an ArtifactPipe reference reach it.
        /// </summary>
        public int Deserialize(System.IO.BinaryReader PacketReader)
        {
            Offset.X = PacketReader.ReadInt32();
            Offset.Y = PacketReader.ReadInt32();
            Power = PacketReader.ReadSingle();
            return base.Deserialize(PacketReader);
        }

        public override void Update(GPUParticles PEngine)
        {
            if (IsPaused())
            {

                base.Update(PEngine);
                return;
            }
            if (IsDragging || IsHeld)
            {
                return;
            }
            Game1 Game = Game1.GetGame();


            // Suck anything that is nearby
            PEngine.Pipe(ScreenToBodies(CenterPosition() + Offset), new Vector2(-(float)Math.Sin(Rotation), (float)Math.Cos(Rotation)), 250.0f, Power);

            base.Update(PEngine);
        }

        Vector2 Offset = new Vector2(0, 0);
        float Power = 200.0f;
    }

    /// <summary>
    /// Each unpaused frame it pulls particles with a fixed Vortex call (250, 300) and then captures
    /// those within Radius of the same point, which is its center plus Offset.
    /// </summary>
    class ArtifactVoid : XULArtifactWidget
    {
        public static XUL.XULWidget Factory()
        {
            return new ArtifactVoid();
        }

        public override bool SetParameter(string Name, string Value)
        {
            if (Name == "radius") { Radius = Convert.ToSingle(Value); return true; }
            return base.SetParameter(Name, Value);
        }
        public override uint Serialize(System.IO.BinaryWriter PacketWriter)
        {
            // Type ID 4 must match the void case in DeserializeUnknown.
            int TypeID = 4;
            PacketWriter.Write(TypeID);
            PacketWriter.Write(Offset.X);
            PacketWriter.Write(Offset.Y);
            PacketWriter.Write(Radius);
            return base.Serialize(PacketWriter);
        }

        /// <summary>
        /// Declared without override, so only calls through an ArtifactVoid reference reach it.
        /// </summary>
        public int Deserialize(System.IO.BinaryReader PacketReader)
        {
            Offset.X = PacketReader.ReadInt32();
            Offset.Y = PacketReader.ReadInt32();
            Radius = PacketReader.ReadSingle();
            return base.Deserialize(PacketReader);
        }

        public override void Update(GPUParticles PEngine)
        {
            if (IsPaused())
            {

                base.Update(PEngine);
                return;
            }
            // As with the other subtypes, a held void skips base.Update as well.
            if (IsDragging || IsHeld)
            {
                return;
            }
            Game1 Game = Game1.GetGame();

            PEngine.Vortex(ScreenToBodies(CenterPosition() + Offset), 250.0f, 300.0f);
            PEngine.CaptureParticle(ScreenToBodies(CenterPosition() + Offset), Radius);
            
            base.Update(PEngine);
        }

        Vector2 Offset = new Vector2(0, 0);
        /// <summary>
        /// Default capture radius when the markup gives no "radius" parameter.
        /// </summary>
        float Radius = 100.0f;
    }


}
