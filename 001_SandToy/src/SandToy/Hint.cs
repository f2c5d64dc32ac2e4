/*
 * Draws a fading text hint, with an optional button image, at a world position when avatars meet
 * its visibility rule. Fade moves toward 1 or 0 by 1/FadeTime each draw. When a goal is attached,
 * the text becomes a count of candies or nuts still needed, and nothing is drawn once none remain.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

    namespace SandToy
    {
    public class Hint
    {
        /// <summary>
        /// AlwaysOff has no case in Draw, so it never sets Show and the hint fades out.
        /// </summary>
        public enum HintTypes { AlwaysOn, AlwaysOff, Near, LeftExit, RightExit } ;

        public Vector2 Position;
        public Vector2 ImagePosition = new Vector2();

        public string S;
        public PlayingStreet Street;
        public GPUParticles GPUParticles;
        public Texture2D ButtonImage;
        public Texture2D GingerbreadMan;
        public HintTypes HintType = HintTypes.Near;
        public float FontSize = 0.4f;
        public bool Fades;
        public float FadeTime = 30; //in frames
        public float Fade = 0;
        public GingerbreadGoal Goal;
        /// <summary>
        /// 0 selects candies and 1 selects nuts; any other value leaves the remaining count at 0,
        /// so the hint is skipped.
        /// </summary>
        public int GoalType;
        
       public Hint()
        {
            ImagePosition = new Vector2(170, -20);
        }

        /// <summary>
        /// Converts a square of game space to a screen rectangle. Height is p0.Y minus p1.Y because
        /// screen Y runs opposite to game Y.
        /// </summary>
        public Rectangle GetRect(Vector2 Position, float Size)
        {
            var p0 = GPUParticles.GameToScreen(Position);
            var p1 = GPUParticles.GameToScreen(new Vector2(Position.X + Size, Position.Y + Size));
            return new Rectangle((int)p0.X, (int)p0.Y, (int)(p1.X - p0.X), (int)(p0.Y - p1.Y));
        }
        public void Draw(XUL.BoxRenderer Renderer)
        {
            bool Show = false;

            // Any one active avatar meeting the rule is enough; Near means within 400 units
            // horizontally.
            foreach (var Avatar in Street.Avatars)
            {
                if (Avatar.Active)
                {
                    switch (HintType)
                    {
                        case HintTypes.Near:
                            var S = Avatar.Position.X - Position.X;
                            var N = 400.0f;
                            if (S * S < (N * N))
                            {
                                Show = true;
                            }
                            break;
                        case HintTypes.LeftExit:
                            Show |= Avatar.NearLeftExit();
                            break;
                        case HintTypes.RightExit:
                            Show |= Avatar.NearRightExit();
                            break;
                        case HintTypes.AlwaysOn:
                            Show = true;
                            break;
                    }
                }
            }

            if (Show == true)
            {
                // With FadeTime 30, a full fade in or out takes 30 draws.
                Fade += 1.0f / FadeTime;
            }
            else
            {
                Fade -= 1.0f / FadeTime;
            }
            Fade = MathHelper.Clamp(Fade, 0, 1);

            //draw the button

            Color FadeColor = new Color(Fade, Fade, Fade, (Fade));
            Color BlackColor = new Color(0, 0, 0, (Fade));

            var S2 = 72.0f;

            Renderer.SpriteBatch.Begin();

            if (ButtonImage != null)
            {
                Renderer.SpriteBatch.Draw(ButtonImage, GetRect(Position + ImagePosition, S2), FadeColor);
            }
            var P = GPUParticles.GameToScreen(Position);
            // Scales the font against a 1080-pixel-high reference, the camera zoom and a 56-pixel
            // glyph height, so text keeps its size in the world.
            var S1 = FontSize / 1080 / GPUParticles.Zoom * GPUParticles.LastViewport.Height * 56 / Renderer.FontHeight;
            var GoalS = S;

            var GoalSmall = "";
            if (Goal != null)
            {
                int N = 0;
                switch (GoalType)
                {
                    case 0:
                        N = Goal.TargetCandies - Goal.ActualCandies;
                        if (N == 1)
                        {
                            GoalSmall = "Candy";
                        }
                        else
                        {
                            GoalSmall = "Candies";
                        }
                        break;
                    case 1:
                        N = Goal.TargetNuts - Goal.ActualNuts;
                        if (N == 1)
                        {
                            GoalSmall = "Nut";
                        }
                        else
                        {
                            GoalSmall = "Nuts";
                        }
                        break;
                }
                // SpriteBatch is ended before returning so Begin and End stay paired.
                if (N <= 0 || Game1.GetGame().SandV3.FrameNumber < 10)
                {
                    Renderer.SpriteBatch.End();
                    return;
                }
                // For example, target 3 with 1 placed gives "2 Candies Needed".
                GoalS = N.ToString() + " " + GoalSmall + " Needed";
            }
            Renderer.SpriteBatch.DrawString(Renderer.Font, GoalS, GPUParticles.GameToScreen(Position), BlackColor, 0, Vector2.Zero, S1, SpriteEffects.None, 0);

            // The black pass drawn first acts as a shadow under the faded text, which is offset by
            // one pixel.
            P.X += 1;
            P.Y -= 1;
            Renderer.SpriteBatch.DrawString(Renderer.Font, GoalS, P, FadeColor, 0, Vector2.Zero, S1, SpriteEffects.None, 0);
            Renderer.SpriteBatch.End();
        }
    }
}
