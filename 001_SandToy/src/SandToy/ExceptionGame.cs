using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SandToy
{
	/// <summary>
	/// Run by Program.Main after Game1 failed: shows the exception's text until Escape (or Back) is pressed.
	/// The text also goes to the console, so it is seen when the font cannot be loaded.
	/// </summary>
	public class ExceptionGame : Game
	{
		private string Text;
		private SpriteBatch SpriteBatch;
		private SpriteFont Font;

		public ExceptionGame(Exception e)
		{
			Text = e.ToString();
			Console.Error.WriteLine(Text);
			// The failed game's physics thread runs until that game exits; unless it is told so, the process
			// outlives this window.
			if (Game1.GetGame() != null)
				Game1.GetGame().IsExiting = true;
			// MonoGame 3.8.3 keeps the disposed game's GL context in a static list and deletes it during this
			// game's frames, which crashes; the old context is left alone instead.
			((List<IntPtr>)typeof(GraphicsDevice).GetField("_disposeContexts", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
			GraphicsDeviceManager GraphicsDM = new GraphicsDeviceManager(this);
			// The size Game1 draws at, so a long stack trace stays readable.
			GraphicsDM.PreferredBackBufferWidth = 1920;
			GraphicsDM.PreferredBackBufferHeight = 1080;
			Content.RootDirectory = "Content";
		}

		protected override void LoadContent()
		{
			SpriteBatch = new SpriteBatch(GraphicsDevice);
			try
			{
				Font = Content.Load<SpriteFont>("XUL/Font");
				if (Font.Characters.Contains('?'))
					Font.DefaultCharacter = '?';
			}
			catch (Exception)
			{
				Font = null;
			}
		}

		protected override void Update(GameTime gameTime)
		{
			if (Keyboard.GetState().IsKeyDown(Keys.Escape) || GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
				Exit();
			base.Update(gameTime);
		}

		protected override void Draw(GameTime gameTime)
		{
			GraphicsDevice.Clear(Color.DarkBlue);
			if (Font != null)
			{
				// Shrinks the text until it fits the window.
				Vector2 Size = Font.MeasureString(Text) + new Vector2(40, 40);
				Viewport View = GraphicsDevice.Viewport;
				float Scale = Math.Min(1, Math.Min(View.Width / Size.X, View.Height / Size.Y));
				SpriteBatch.Begin();
				SpriteBatch.DrawString(Font, Text, new Vector2(20, 20) * Scale, Color.White, 0, Vector2.Zero, Scale, SpriteEffects.None, 0);
				SpriteBatch.End();
			}
			base.Draw(gameTime);
		}
	}
}
