// Stand-in for the console's avatar system (XNA 4.0 avatar API of Microsoft.Xna.Framework.GamerServices). No
// avatar renderer is rebuilt: the renderer has a plain 71-bone skeleton (bind pose and parent list) and draws a
// stick figure with BasicEffect; the preset animations hold the bind pose.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.GamerServices
{
	public enum AvatarRendererState { Loading, Ready, Unavailable }

	public enum AvatarAnimationPreset { Stand0, Stand1, Stand2, Stand3 }

	/// <summary>Facial expression; the stick figure has no face, so it is only passed along.</summary>
	public struct AvatarExpression
	{
	}

	/// <summary>An avatar's look: here a height (about 1, in skeleton units) and a shirt colour.</summary>
	public class AvatarDescription
	{
		public bool IsValid { get; private set; }
		public float Height { get; private set; }
		internal Color Shirt;

		AvatarDescription(Random Rand)
		{
			IsValid = true;
			Height = 0.9f + (float)Rand.NextDouble() * 0.2f;
			Shirt = new Color(Rand.Next(40, 256), Rand.Next(40, 256), Rand.Next(40, 256));
		}

		public static AvatarDescription CreateRandom()
		{
			return new AvatarDescription(new Random());
		}

		/// <summary>A gamer's avatar, the same each time for the same gamertag.</summary>
		public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object state)
		{
			int Seed = 0;
			foreach (char c in gamer.Gamertag)
				Seed = Seed * 31 + c;
			return AsyncResult.Begin(new AvatarDescription(new Random(Seed)), callback, state, false);
		}

		public static AvatarDescription EndGetFromGamer(IAsyncResult result)
		{
			return AsyncResult.End<AvatarDescription>(result);
		}
	}

	public interface IAvatarAnimation
	{
		ReadOnlyCollection<Matrix> BoneTransforms { get; }
		TimeSpan CurrentPosition { get; set; }
		AvatarExpression Expression { get; }
		TimeSpan Length { get; }
		void Update(TimeSpan elapsedAnimationTime, bool loop);
	}

	/// <summary>A built-in standing animation: every bone stays in its bind pose.</summary>
	public class AvatarAnimation : IAvatarAnimation
	{
		static readonly ReadOnlyCollection<Matrix> Identity = new ReadOnlyCollection<Matrix>(Array.ConvertAll(new Matrix[AvatarRenderer.BoneCount], m => Matrix.Identity));

		public ReadOnlyCollection<Matrix> BoneTransforms { get { return Identity; } }
		public TimeSpan CurrentPosition { get; set; }
		public AvatarExpression Expression { get { return new AvatarExpression(); } }
		public TimeSpan Length { get; private set; }

		public AvatarAnimation(AvatarAnimationPreset preset)
		{
			Length = TimeSpan.FromSeconds(4 + (int)preset);
		}

		public void Update(TimeSpan elapsedAnimationTime, bool loop)
		{
			CurrentPosition += elapsedAnimationTime;
			if (CurrentPosition > Length)
				CurrentPosition = loop ? TimeSpan.FromTicks(CurrentPosition.Ticks % Length.Ticks) : Length;
		}
	}

	/// <summary>
	/// Skeleton and drawing of an avatar. Bone i hangs off ParentBones[i] (-1: the root, at the feet); BindPose[i]
	/// is its offset from the parent. Named bones: 0 root, 1 lower back, 2/3 hips, 5 upper back, 6/7 knees, 8 neck,
	/// 11/15 ankles, 12/16 collars, 14 head, 17/18 toes, 20/22 shoulders, 25/28 elbows, 33/36 wrists, 37-41 and
	/// 44-48 fingers (51-70 their further joints), 42/49 hand specials, 43/50 props. Left side is +X.
	/// </summary>
	public class AvatarRenderer : IDisposable
	{
		public const int BoneCount = 71;

		// parent, x, y (model units, for a 1.0 tall avatar)
		static readonly float[] Skeleton = {
			-1,0,0,  0,0,0.5f,  1,0.07f,-0.02f,  1,-0.07f,-0.02f,  1,0,0,  1,0,0.15f,  2,0,-0.22f,  3,0,-0.22f,
			5,0,0.15f,  4,0,0,  5,0,0,  6,0,-0.22f,  8,0.03f,-0.03f,  9,0,0,  8,0,0.06f,  7,0,-0.22f,  8,-0.03f,-0.03f,
			11,0,-0.03f,  15,0,-0.03f,  14,0,0,  12,0.09f,0,  14,0,0,  16,-0.09f,0,  14,0,0,  14,0,0,  20,0,-0.17f,
			20,0,0,  22,0,0,  22,0,-0.17f,  14,0,0,  14,0,0,  14,0,0,  14,0,0,  25,0,-0.15f,  25,0,0,  28,0,0,  28,0,-0.15f };
		static BasicEffect Effect;

		AvatarDescription Description;
		ReadOnlyCollection<Matrix> Bind;
		ReadOnlyCollection<int> Parents;
		Matrix[] WorldBones = new Matrix[BoneCount];
		List<VertexPositionColor> Vertices = new List<VertexPositionColor>();

		public Matrix Projection { get; set; }
		public Matrix View { get; set; }
		public Matrix World { get; set; }
		public Vector3 LightDirection { get; set; }
		public IList<Matrix> BindPose { get { return Bind; } }
		public IList<int> ParentBones { get { return Parents; } }
		public AvatarRendererState State { get { return AvatarRendererState.Ready; } }

		public AvatarRenderer(AvatarDescription description)
		{
			Description = description;
			World = View = Projection = Matrix.Identity;
			Matrix[] B = new Matrix[BoneCount];
			int[] P = new int[BoneCount];
			for (int i = 0; i < BoneCount; i++)
			{
				Vector2 Offset;
				if (i < 37)
				{
					P[i] = (int)Skeleton[i * 3];
					Offset = new Vector2(Skeleton[i * 3 + 1], Skeleton[i * 3 + 2]);
				}
				else if (i < 51)
				{
					// Fingers, special and prop bones below the wrists, spread across the hand.
					int k = (i - 37) % 7;
					P[i] = i < 44 ? 33 : 36;
					Offset = new Vector2((k < 5 ? k - 2 : 0) * 0.01f * (i < 44 ? 1 : -1), k < 5 ? -0.04f : -0.05f - (k - 5) * 0.03f);
				}
				else
				{
					// Second and third finger joints.
					P[i] = i < 61 ? (i < 56 ? i - 14 : i - 12) : i - 10;
					Offset = new Vector2(0, -0.02f);
				}
				B[i] = Matrix.CreateTranslation(new Vector3(Offset, 0) * description.Height);
			}
			Bind = new ReadOnlyCollection<Matrix>(B);
			Parents = new ReadOnlyCollection<int>(P);
		}

		/// <summary>
		/// Draws the figure for these bone transforms (relative to the bind pose, as an animation gives them):
		/// thick segments from each body bone to its parent (not root to lower back), hands and a box for the head.
		/// </summary>
		public void Draw(IList<Matrix> bones, AvatarExpression expression)
		{
			GamerServicesComponent Services = GamerServicesComponent.Instance;
			if (bones == null || Services == null || Services.Game.GraphicsDevice == null)
				return;
			GraphicsDevice Device = Services.Game.GraphicsDevice;
			for (int i = 0; i < BoneCount; i++)
				WorldBones[i] = bones[i] * Bind[i] * (Parents[i] == -1 ? World : WorldBones[Parents[i]]);

			float Scale = World.Right.Length() * Description.Height;
			Color Skin = new Color(235, 190, 150), Trousers = new Color(40, 50, 90);
			Vertices.Clear();
			for (int i = 2; i < 37; i++)
			{
				bool Leg = i == 2 || i == 3 || i == 6 || i == 7 || i == 11 || i == 15 || i == 17 || i == 18;
				Segment(WorldBones[Parents[i]].Translation, WorldBones[i].Translation, Scale * (i == 5 || i == 8 ? 0.15f : 0.05f), Leg ? Trousers : Description.Shirt);
			}
			Segment(WorldBones[33].Translation, Vector3.Transform(new Vector3(0, -0.06f, 0), WorldBones[33]), Scale * 0.05f, Skin);
			Segment(WorldBones[36].Translation, Vector3.Transform(new Vector3(0, -0.06f, 0), WorldBones[36]), Scale * 0.05f, Skin);
			Segment(WorldBones[14].Translation, Vector3.Transform(new Vector3(0, 0.14f * Description.Height, 0), WorldBones[14]), Scale * 0.13f, Skin);

			if (Effect == null || Effect.GraphicsDevice != Device)
				Effect = new BasicEffect(Device) { VertexColorEnabled = true };
			Effect.World = Matrix.Identity;
			Effect.View = View;
			Effect.Projection = Projection;
			DepthStencilState Depth = Device.DepthStencilState;
			RasterizerState Raster = Device.RasterizerState;
			BlendState Blend = Device.BlendState;
			Device.DepthStencilState = DepthStencilState.None;
			Device.RasterizerState = RasterizerState.CullNone;
			Device.BlendState = BlendState.Opaque;
			Effect.CurrentTechnique.Passes[0].Apply();
			Device.DrawUserPrimitives(PrimitiveType.TriangleList, Vertices.ToArray(), 0, Vertices.Count / 3);
			Device.DepthStencilState = Depth;
			Device.RasterizerState = Raster;
			Device.BlendState = Blend;
		}

		/// <summary>A quad from A to B, Width wide across the screen plane (world X/Y).</summary>
		void Segment(Vector3 A, Vector3 B, float Width, Color Colour)
		{
			Vector2 Across = new Vector2(A.Y - B.Y, B.X - A.X);
			if (Across.LengthSquared() < 1e-12f)
				return;
			Vector3 Side = new Vector3(Vector2.Normalize(Across) * Width / 2, 0);
			foreach (Vector3 V in new[] { A - Side, A + Side, B + Side, A - Side, B + Side, B - Side })
				Vertices.Add(new VertexPositionColor(V, Colour));
		}

		public void Dispose()
		{
		}
	}
}
