/*
 * Measures frames per second and draws the figure in the title-safe corner on top of other
 * components. Update accumulates game time, and Draw counts the frames it draws. Each time more
 * than one second has built up, the count becomes the shown rate and then resets. The text gets a
 * one-pixel black shadow under white.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace SandToy
{

    public class FPSComponent : DrawableGameComponent
    {

        ContentManager content;
        SpriteBatch spriteBatch;
        SpriteFont spriteFont;

        int frameRate = 0;
        int frameCounter = 0;
        TimeSpan elapsedTime = TimeSpan.Zero;

        public FPSComponent(Game game)
            : base(game)
        {
            // A high DrawOrder makes this draw after components with lower values, so the counter
            // stays visible.
            this.DrawOrder = 10000;
            // Uses its own ContentManager, so UnloadContent frees only the font.
            this.content = new ContentManager(game.Services);
        }

        protected override void LoadContent()
        {
            this.content.RootDirectory = "Content";
            this.spriteFont = content.Load<SpriteFont>("Font1");
            this.spriteBatch = new SpriteBatch(GraphicsDevice);
        }

        protected override void UnloadContent()
        {
            this.content.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            // Update the elapsed time.
            this.elapsedTime += gameTime.ElapsedGameTime;

            // If a second has gone by, update the framerate.
            if (this.elapsedTime > TimeSpan.FromSeconds(1))
            {
                // Subtracting one second keeps the leftover time. For example, 1.02 s carries 0.02
                // s into the next second instead of discarding it.
                this.elapsedTime -= TimeSpan.FromSeconds(1);
                this.frameRate = this.frameCounter;
                this.frameCounter = 0;
            }
        }

       public  override void Draw(GameTime gameTime)
        {
            // Only frames that are actually drawn are counted, so skipped draws lower the rate.
            this.frameCounter++;
            string fps = string.Format("fps: {0}", this.frameRate);

            this.spriteBatch.Begin();
            // The black copy, offset by one pixel down and right, acts as a shadow behind the
            // white text drawn next.
            this.spriteBatch.DrawString(this.spriteFont, fps, new Vector2(GraphicsDevice.Viewport.TitleSafeArea.Left + 1, GraphicsDevice.Viewport.TitleSafeArea.Top + 1), Color.Black);
            this.spriteBatch.DrawString(this.spriteFont, fps, new Vector2(GraphicsDevice.Viewport.TitleSafeArea.Left, GraphicsDevice.Viewport.TitleSafeArea.Top), Color.White);
            this.spriteBatch.End();
        }
    }
}
