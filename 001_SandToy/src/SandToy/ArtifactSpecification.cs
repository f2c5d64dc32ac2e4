using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SandToy
{
	/// <summary>
	/// One artifact kind of the catalogue (ParticleProperties.PP): what CreateArtifact builds for a name,
	/// and what the game asks of an artifact found by its image.
	/// </summary>
	public class ArtifactSpecification
	{
		public enum CandyTypes { None, Candy, BigCandy, GingerBread, Icing, Nut, NutShell, Ornament, Present, Star, Toy, Unstickable }
		/// <summary>Goals cast from int, so the order is fixed.</summary>
		public enum ColorTypes { None, Red, Green, Blue, Orange, Purple, Yellow, White, Black, Rainbow }
		public enum SpecialAbilities { None, Bounce, Bumper, Coal, Open, Snowball }

		public string Name = "";
		/// <summary>Content name of the texture, also the artifact widget's ImageName.</summary>
		public string Image = "";
		/// <summary>Size in world units at scale 1.</summary>
		public Vector2 Size = new Vector2(64, 64);
		public CandyTypes CandyType;
		public ColorTypes ColorType;
		public SpecialAbilities SpecialAbility;
		/// <summary>XML tag of the widget factory (rock, artifact, fountain, vortex, void, pipe).</summary>
		public string WidgetType = "rock";
		/// <summary>Passed to the widget's SetParameter, as XML attributes are.</summary>
		public List<KeyValuePair<string, string>> Parameters = new List<KeyValuePair<string, string>>();
	}

	/// <summary>
	/// A street background of the catalogue.
	/// </summary>
	public class BackgroundSpecification
	{
		public string Name = "";
		public string Image = "";
		public Color BackColor = Color.White;
	}

	/// <summary>
	/// Packet ids of the cursor stream. SCURSORUPDATE ends one cursor's actions (SCursor.ProcessGamePacket).
	/// </summary>
	public enum NetworkPacketID : byte
	{
		SCURSORUPDATE = 2
	}
}
