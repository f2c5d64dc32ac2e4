/*
 * ParticleProperties.PP, the catalogue: a plain text file, one entry a line. Blank lines and lines
 * starting with # are skipped. A line is a keyword, a space, then fields separated by '|' (trimmed).
 * Numbers use '.' for decimals.
 *
 *   set <Field> | <Value>
 *       A public field of ParticleProperties (bool, int, float or enum), e.g. "set CloseZoom | 0.45".
 *   particle <Id> | <Name> | <R,G,B,A> | <behaviour words>
 *       Id is a Game1 particle constant (0..31). Behaviour words: solid (stays where made and walls
 *       other particles), liquid (runs sideways when blocked), fire (marks its density cell as fire),
 *       and key=value: gravity (times the engine gravity), drag (velocity kept per frame), jitter
 *       (random velocity added per frame), speed (largest speed), size (world units), life (frames,
 *       0 = until erased), sets (type it becomes once at rest).
 *   reaction <Type> | <Neighbour> | <Result> | <Chance>
 *       A particle of Type next to a Neighbour becomes Result, with Chance percent a frame.
 *       Types are given by name (of a particle line above) or id; Result 0 (Nothing) removes the particle.
 *   artifact <Name> | <Image> | <W,H> | <CandyType> | <ColorType> | <SpecialAbility> | <tag> [key=value ...]
 *       An artifact kind: texture, size in world units, the ArtifactSpecification enums, the XML tag
 *       whose widget factory builds it, and parameters given to the widget's SetParameter.
 *   background <Name> | <Image> | <R,G,B>
 *       A street background and its back colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using XUL;

namespace SandToy
{
	/// <summary>
	/// The data-driven catalogue: particle types and reactions, artifact kinds, backgrounds and tuning.
	/// </summary>
	public class ParticleProperties
	{
		public enum WeatherTypes { None, Snow }

		/// <summary>
		/// How one particle type looks and moves.
		/// </summary>
		public class ParticleType
		{
			public string Name = "";
			public Color Color = Color.White;
			public float Gravity = 1;
			public float Drag = 0.9f;
			public float Jitter;
			public float MaxSpeed = 1500;
			public float Size = 6;
			public int Life;
			public bool Solid;
			public bool Liquid;
			public bool Fire;
			public int SetsTo = -1;
		}

		public const int TypeCount = 32;

		public ParticleType[] Particles = new ParticleType[TypeCount];
		/// <summary>Result type for [type, neighbour], -1 for none; Chance in percent a frame.</summary>
		public int[,] ReactionResult = new int[TypeCount, TypeCount];
		public int[,] ReactionChance = new int[TypeCount, TypeCount];
		public bool[] HasReactions = new bool[TypeCount];
		public List<ArtifactSpecification> Artifacts = new List<ArtifactSpecification>();
		public List<BackgroundSpecification> Backgrounds = new List<BackgroundSpecification>();
		List<int[]> Reactions = new List<int[]>();
		GPUParticles Engine;

		public XULArtifactWidget LastCreatedArtifact;
		public Vector2 NextPosition;
		public float NextScale = 1;

		// Tuning, set from the file
		public bool EditFountains;
		public bool EditToolMode;
		public bool ElvesEnabled = true;
		public bool SaveStatic_NoParticles;
		public bool DebugStaticArtifacts;
		public bool LockScroll;
		public bool EnableMouse;
		/// <summary>Frames before the last player may grab an artifact again.</summary>
		public int RetouchFrames = 30;
		public int ArtifactLimit = 250;
		/// <summary>Chances (1 in 4 each) of a snow particle a frame.</summary>
		public int WeatherSeverity;
		public WeatherTypes Weather;
		/// <summary>Zoom with the players close together (visible height = 4096 * Zoom).</summary>
		public float CloseZoom = 0.45f;
		/// <summary>World height particles come to rest on (the street's ground).</summary>
		public float ParticleFloor = -1050;

		public ParticleProperties(GPUParticles Engine)
		{
			this.Engine = Engine;
		}

		/// <summary>
		/// Reads the catalogue. A relative name is looked for as given, under Content, and in the same two
		/// places under the program's folder. Returns false if no file is found.
		/// </summary>
		public bool Load(string File)
		{
			string Found = null;
			foreach (string Dir in new string[] { "", "Content", AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "Content") })
			{
				if (Found == null && System.IO.File.Exists(Path.Combine(Dir, File)))
				{
					Found = Path.Combine(Dir, File);
				}
			}
			if (Found == null)
			{
				return false;
			}

			Particles = new ParticleType[TypeCount];
			Reactions.Clear();
			Artifacts.Clear();
			Backgrounds.Clear();

			foreach (string RawLine in System.IO.File.ReadAllLines(Found))
			{
				string Line = RawLine.Trim();
				int Space = Line.IndexOf(' ');
				if (Line.Length == 0 || Line.StartsWith("#") || Space < 0)
				{
					continue;
				}

				string[] F = Line.Substring(Space + 1).Split('|');
				for (int i = 0; i < F.Length; i++)
				{
					F[i] = F[i].Trim();
				}

				switch (Line.Substring(0, Space))
				{
					case "set":
						SetField(F[0], F[1]);
						break;
					case "particle":
						LoadParticle(F);
						break;
					case "reaction":
						Reactions.Add(new int[] { FindType(F[0]), FindType(F[1]), FindType(F[2]), ToInt(F[3]) });
						break;
					case "artifact":
						LoadArtifact(F);
						break;
					case "background":
						BackgroundSpecification B = new BackgroundSpecification();
						B.Name = F[0];
						B.Image = F[1];
						B.BackColor = ToColor(F[2]);
						Backgrounds.Add(B);
						break;
				}
			}

			InitializeReactions();
			Engine.SetReactions();
			return true;
		}

		void SetField(string Name, string Value)
		{
			System.Reflection.FieldInfo Field = GetType().GetField(Name);
			if (Field.FieldType == typeof(bool)) Field.SetValue(this, bool.Parse(Value));
			else if (Field.FieldType == typeof(int)) Field.SetValue(this, ToInt(Value));
			else if (Field.FieldType == typeof(float)) Field.SetValue(this, ToFloat(Value));
			else if (Field.FieldType.IsEnum) Field.SetValue(this, Enum.Parse(Field.FieldType, Value));
		}

		void LoadParticle(string[] F)
		{
			ParticleType T = new ParticleType();
			T.Name = F[1];
			T.Color = ToColor(F[2]);

			foreach (string Word in F[3].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] KV = Word.Split('=');
				switch (KV[0])
				{
					case "solid": T.Solid = true; break;
					case "liquid": T.Liquid = true; break;
					case "fire": T.Fire = true; break;
					case "gravity": T.Gravity = ToFloat(KV[1]); break;
					case "drag": T.Drag = ToFloat(KV[1]); break;
					case "jitter": T.Jitter = ToFloat(KV[1]); break;
					case "speed": T.MaxSpeed = ToFloat(KV[1]); break;
					case "size": T.Size = ToFloat(KV[1]); break;
					case "life": T.Life = ToInt(KV[1]); break;
					case "sets": T.SetsTo = ToInt(KV[1]); break;
				}
			}

			Particles[ToInt(F[0])] = T;
		}

		void LoadArtifact(string[] F)
		{
			ArtifactSpecification A = new ArtifactSpecification();
			A.Name = F[0];
			A.Image = F[1];
			string[] Size = F[2].Split(',');
			A.Size = new Vector2(ToFloat(Size[0]), ToFloat(Size[1]));
			A.CandyType = (ArtifactSpecification.CandyTypes)Enum.Parse(typeof(ArtifactSpecification.CandyTypes), F[3]);
			A.ColorType = (ArtifactSpecification.ColorTypes)Enum.Parse(typeof(ArtifactSpecification.ColorTypes), F[4]);
			A.SpecialAbility = (ArtifactSpecification.SpecialAbilities)Enum.Parse(typeof(ArtifactSpecification.SpecialAbilities), F[5]);

			string[] Words = F[6].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			A.WidgetType = Words[0];
			for (int i = 1; i < Words.Length; i++)
			{
				string[] KV = Words[i].Split('=');
				A.Parameters.Add(new KeyValuePair<string, string>(KV[0], KV[1]));
			}

			Artifacts.Add(A);
		}

		/// <summary>
		/// A type by name or by id.
		/// </summary>
		int FindType(string Name)
		{
			for (int i = 0; i < TypeCount; i++)
			{
				if (Particles[i] != null && Particles[i].Name == Name)
				{
					return i;
				}
			}
			return ToInt(Name);
		}

		static int ToInt(string Value)
		{
			return int.Parse(Value, CultureInfo.InvariantCulture);
		}

		static float ToFloat(string Value)
		{
			return float.Parse(Value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "R,G,B[,A]" as written (not premultiplied); stored premultiplied, as the renderer blends.
		/// </summary>
		static Color ToColor(string Value)
		{
			string[] C = Value.Split(',');
			int A = C.Length > 3 ? ToInt(C[3]) : 255;
			return Color.FromNonPremultiplied(ToInt(C[0]), ToInt(C[1]), ToInt(C[2]), A);
		}

		/// <summary>
		/// Builds the reaction tables from the reactions read.
		/// </summary>
		public void InitializeReactions()
		{
			for (int a = 0; a < TypeCount; a++)
			{
				HasReactions[a] = false;
				for (int b = 0; b < TypeCount; b++)
				{
					ReactionResult[a, b] = -1;
					ReactionChance[a, b] = 0;
				}
			}

			foreach (int[] R in Reactions)
			{
				ReactionResult[R[0], R[1]] = R[2];
				ReactionChance[R[0], R[1]] = R[3];
				HasReactions[R[0]] = true;
			}
		}

		public string GetParticleName(uint Type)
		{
			if (Type < TypeCount && Particles[Type] != null)
			{
				return Particles[Type].Name;
			}
			return "";
		}

		public ArtifactSpecification FindArtifact(string Name)
		{
			return Artifacts.Find(A => A.Name == Name);
		}

		public ArtifactSpecification FindArtifactByTextureName(string ImageName)
		{
			string Image = ImageName.Replace('\\', '/');
			return Artifacts.Find(A => string.Equals(A.Image, Image, StringComparison.OrdinalIgnoreCase));
		}

		public BackgroundSpecification FindBackground(string Name)
		{
			return Backgrounds.Find(B => B.Name == Name);
		}

		/// <summary>
		/// Builds the named artifact through its XML tag's factory, centred at NextPosition and sized by
		/// NextScale (which then returns to 1). Rocks join the street's artifacts, other kinds its
		/// fountains, as a dropped item does. Returns null (and LastCreatedArtifact null) for an unknown
		/// name.
		/// </summary>
		public XULArtifactWidget CreateArtifact(string Name)
		{
			ArtifactSpecification Spec = FindArtifact(Name);
			LastCreatedArtifact = null;
			if (Spec == null)
			{
				return null;
			}

			Game1 Game = Game1.GetGame();
			XULArtifactWidget Artifact = (XULArtifactWidget)Game.XULBase.CustomTypes[Spec.WidgetType]();
			Artifact.SetParameter("src", Spec.Image);
			foreach (KeyValuePair<string, string> P in Spec.Parameters)
			{
				Artifact.SetParameter(P.Key, P.Value);
			}

			Artifact.Size = Spec.Size * NextScale;
			Artifact.SetCenterPosition(NextPosition);
			Artifact.ArtifactSpecification = Spec;
			Artifact.ArtifactTypeID = (byte)Artifacts.IndexOf(Spec);
			Artifact.FrameAdded = Game.SandV3.FrameNumber;

			XULWidget Parent = Spec.WidgetType == "rock" ? Game.SandV3.GetArtifacts() : Game.SandV3.GetFountains();
			Parent.AddChild(Artifact);
			Artifact.LoadContent();

			NextScale = 1;
			LastCreatedArtifact = Artifact;
			return Artifact;
		}

		/// <summary>
		/// Loose items: category 2, colliding with everything.
		/// </summary>
		public void SetCandyCollisions(Body Body)
		{
			Body.CollisionCategories = Category.Cat2;
			Body.CollidesWith = Category.All;
		}

		/// <summary>
		/// Stuck items count as walls: category 1, as the street's walls.
		/// </summary>
		public void SetWallCollisions(Body Body)
		{
			Body.CollisionCategories = Category.Cat1;
			Body.CollidesWith = Category.All;
		}
	}
}
