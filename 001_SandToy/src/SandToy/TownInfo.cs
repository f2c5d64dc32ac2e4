/*
 * Holds the summary for one town row on the town-select screen and draws it. LoadTown resets the
 * fields, loads the town through the holiday object, and copies its name and completed-street
 * count, formatted against a fixed 15. Draw paints a bar, the name, a star and the count, placing
 * each with TSelect.Pos and the row's Y. When the row is selected, Draw also pulses the tint.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using XUL;
using BelleTro;
using Microsoft.Xna.Framework.Net;

namespace SandToy
{
 public class TownInfo
    {
        public String Name;
        public int StreetsCompleted;
        public int TotalStreets;
        public bool IsCompleted;
        TownSelectScreen TSelect;

        GingerbreadHoliday Holiday;

        String CompletionPercent = "";

        public TownInfo(GingerbreadHoliday Holiday,TownSelectScreen TownSelectScreen)
        {
            this.Holiday = Holiday;
            TSelect = TownSelectScreen;
        }

        private void Clear()
        {
            Name = "New Town";
            StreetsCompleted = 0;
            TotalStreets = 15;
            IsCompleted = false;
        }

        /// <summary>
        /// Fields are refreshed from Holiday whether or not the load succeeds; the result is only
        /// passed back to the caller.
        /// </summary>
        public bool LoadTown(int TownNumber)
        {
            Clear();
            bool Loaded = Holiday.LoadTown(TownNumber);
            Name = Holiday.TownName;
            StreetsCompleted = Holiday.GetStreetsCompleted();
            TotalStreets = 15;
            CompletionPercent = StreetsCompleted.ToString() + "/15";
            return Loaded;
        }

        public void Draw(float Y, BoxRenderer Renderer, bool IsSelected)
        {
            Color HighLight;
            if (!IsSelected) 
                HighLight = Color.White;
            else
            {
                // The grey level pulses between 0.75 and 0.95 with Rotation; at Rotation 0 it is
                // 0.95.
                float G = 0.85f + (float)Math.Cos(TSelect.Rotation * 10f) * 0.1f;
               HighLight = new Color(G, G, G, 1f);
               
            }
            Viewport ViewPort = Renderer.GraphicsDevice.Viewport;
            Vector2 Size = TSelect.Pos(75f, 14f);
            Vector2 VPos = TSelect.Pos(12.5f, 0f);
            Rectangle Back = new Rectangle((int)VPos.X, (int)Y, (int)Size.X , (int)Size.Y );
            Renderer.SpriteBatch.Begin();
            Renderer.SpriteBatch.Draw(TSelect.GingerBar,Back,HighLight);

            VPos = TSelect.Pos(27f, 2f);
           
            float X = VPos.X;
           
            // Text scale tracks screen height: at 720 pixels with a FontHeight of 56 it is
            // 720/1200*56/56 = 0.6. The count below divides by 1000 instead, giving 0.72.
            if (Name != null)
            Renderer.SpriteBatch.DrawString(Renderer.Font,Name,new Vector2((int)VPos.X, Y + VPos.Y),HighLight,0f,Vector2.Zero,ViewPort.Height / 1200f * 56f / Renderer.FontHeight,SpriteEffects.None,0f);

            Size = TSelect.Pos(5f, 5f);
            VPos = TSelect.Pos(27f, 7f);
            Back = new Rectangle((int)VPos.X, (int)VPos.Y+(int)Y, (int)Size.X, (int)Size.Y);

           Renderer.SpriteBatch.Draw(TSelect.Star, Back, HighLight);
          
                    // The count sits just right of the star, at the name's X plus the star width.
                    if (Name != null)
                        Renderer.SpriteBatch.DrawString(Renderer.Font, CompletionPercent, new Vector2(X + Size.X, Y + VPos.Y), HighLight, 0f, Vector2.Zero, ViewPort.Height / 1000f * 56f / Renderer.FontHeight, SpriteEffects.None, 0f);
                   


           Renderer.SpriteBatch.End();
        }
    }
}
