/*
 * Draws one goal icon, white or CompletedColor, that shakes sideways for 50 frames when it becomes
 * completed. Draw must run each frame with the current state, because it spots the change to
 * completed by comparing it with IsCompleted.
 */
namespace SandToy
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;

    public class GoalItem
    {
        public bool IsCompleted;
        private GingerbreadGoal Goal;
        /// <summary>
        /// Frame number at which the shaking ends.
        /// </summary>
        public int JitterFrame;
        public Texture2D Texture;
        public Vector2 Size;
        public Boolean IsJittering()
        {
            return JitterFrame - Game1.GetGame().SandV3.FrameNumber > 0;
        }
        public Color CompletedColor = Color.Black;

        public GoalItem(GingerbreadGoal Goal)
        {
            this.Goal = Goal;
        }

        public void Jitter()
        {
            JitterFrame = Game1.GetGame().SandV3.GingerbreadHoliday.SandV3.FrameNumber + 50;
        }


        public void Draw(Vector2 Position, bool Completed)
        {
            if (!IsCompleted)
            {
                // No jitter in the first 10 frames, so goals already complete at the start stay
                // still.
                if (Completed && Game1.GetGame().SandV3.FrameNumber > 10)
                {
                    Jitter();
                }
            }
            IsCompleted = Completed;

            Color c = Color.White;
            if (Completed)
            {
                c = CompletedColor;
            }
            GPUParticles gpu = Game1.GetGame().SandV3.GPUParticles;

            Vector2 JitterOffset = Vector2.Zero;
            float f = JitterFrame - Game1.GetGame().SandV3.FrameNumber;
            if (f > 0)
            {
                // Amplitude shrinks linearly as f counts down: up to 20 units at f = 50 and 2 at f
                // = 5.
                JitterOffset = new Vector2((float)Math.Sin(f / 3) * f * 0.4f, 0);
            }
            gpu.RenderArtifactSequence(Position + JitterOffset, 0, Size, Texture, c);
        }
    }
}
