/*
 * Draws the layered scenery behind the holiday game, from back to front: sky, the wide scrolling
 * layer, midground, foreground, then a density shadow. On the map screen it first positions the
 * camera on the selected encounter and sets a zoom and height shift that the middle layers use.
 * Each layer scrolls at its own fraction of the shared scroll value. The foreground texture
 * depends on the current street.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using SandToy;

namespace SandToy
{
    public class GingerbreadBackground : GameBackground
    {
    public Texture2D SkyImage;
    public Texture2D IceCreamImage;
    public Texture2D MidgroundImage;
    public Texture2D ForegroundImage;
    public Texture2D ForegroundRiverImage;

    /// <summary>
    /// Horizontal shift added to the wide layer, which is offset against nine times the town's last
    /// map X.
    /// </summary>
    public float BGOffset = 3300;

    /// <summary>
    /// Must run before Draw, since Draw uses all five textures.
    /// </summary>
    public override void LoadContent(ContentManager Content)
    {
        IceCreamImage = Content.Load<Texture2D>("Holiday\\WinterWonderland");
        ForegroundImage = Content.Load<Texture2D>("Holiday\\WinterWonderlandBottom");
        ForegroundRiverImage = Content.Load<Texture2D>("Holiday\\RiverBottom");
        SkyImage = Content.Load<Texture2D>("Holiday\\WinterWonderlandSky");
        MidgroundImage = Content.Load<Texture2D>("Holiday\\WinterWonderlandMid");


    }

    public override void Draw(GPUParticles GPUParticles)
    {
        if (!IsVisible)
        {
            return;
        }

        // Both are fetched from the static game instance on every draw.
        var sandgame = GingerbreadHolidayGame.GetGame().SandV3;
        var gametown = GingerbreadHolidayGame.GetGame().GingerbreadHoliday;

        var overworldZoom = 1f;
        var overworldhFix = 0f;
        // Only the map screen changes scroll, zoom and map position; elsewhere the neutral zoom 1
        // and shift 0 stay.
        if (GingerbreadHolidayGame.GetGame().Screen == XULGame.Screens.MAP)
        {
            var widthofEachLevel = 1024f;
            // Centres the view on the selected encounter, e.g. ViewEncounter 2 gives 2*1024 - 2048
            // + 512 = 512.
            GPUParticles.Scroll = new Vector2((sandgame.ViewEncounter * widthofEachLevel) - (4f * 512f) + (widthofEachLevel * 0.5f), -740);
            GPUParticles.Zoom = 1f / 5f;

            // For encounter 2 this gives 420, which the wide layer below multiplies by -9: -3780 +
            // 3300 puts it at X = -480.
            gametown.Town.LastMapPosition.X = 400 + (10 * sandgame.ViewEncounter);

            overworldZoom = .55f;
            overworldhFix = -20f * 12.5f;
        }

        var realSize = new Vector2(4094f, 4094f);


        GPUParticles.BeginArtifactSequence();
        // Subtracting (0,-1000) adds 1000 to Y, and the sky moves at 0.6 of the scroll.
        GPUParticles.RenderArtifactSequence(GPUParticles.Scroll * 0.6f - new Vector2(0f, -1000f), 0f, realSize * 1.2f, SkyImage);


        var midground = new Vector2(realSize.X * 0.63f * 3, realSize.Y * 0.4f);

        GPUParticles.RenderArtifactSequence(GPUParticles.Scroll * 0.3f + new Vector2(-gametown.Town.LastMapPosition.X * 9 + BGOffset, overworldhFix*1.9f), 0f, midground * overworldZoom, IceCreamImage);

        GPUParticles.RenderArtifactSequence(GPUParticles.Scroll * 0.2f + new Vector2(0f, 200f) + new Vector2(0, -958f + overworldhFix), 0f, realSize * new Vector2(1, 0.19f), MidgroundImage);


        var foregroundToUse = ForegroundImage;
        if (gametown.Town.CurrentStreet == 9)
        {
            foregroundToUse = ForegroundRiverImage;
        }

        // The foreground ignores scroll, so it stays at a fixed world position.
        GPUParticles.RenderArtifactSequence(new Vector2(0, -0.69643f) * 2048, 0f, realSize * new Vector2(1, 0.30357f), foregroundToUse);

        // Sits 700 units below the foreground and is given a negative Y size.
        GPUParticles.RenderDensityShadow(new Vector2(0, -0.69643f) * 2048 + new Vector2(0, 700), 0f, false, realSize * new Vector2(1, -0.30357f), (Texture2D)GPUParticles.DensityGrid, new Color(0, 3, 10, 80));
    }
}
}
