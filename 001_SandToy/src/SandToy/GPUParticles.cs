using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace SandToy
{
	/// <summary>
	/// The falling-sand engine, simulated on the CPU: particles on a 4-unit wall grid over the
	/// 4096-unit world (Y up, centre 0), the density copies the terrain and fire tests read, and the
	/// camera with its world-space sprite drawing.
	/// Camera: Scroll is the view centre, Zoom the visible height over 4096 (smaller = closer).
	/// </summary>
	public class GPUParticles
	{
		const int MaxParticles = 20000;
		const int GridSize = 1024;
		const float CellSize = 4;
		const float WorldHalf = 2048;
		const int DensitySize = 64;
		const int ShadowSize = 128;
		/// <summary>Solid particles that make a 64-unit density cell solid terrain.</summary>
		const int TerrainThreshold = 12;
		const byte WallArtifact = 1;
		const byte WallShadow = 2;
		const byte WallParticle = 3;

		public ContentManager Content;
		public GraphicsDevice GraphicsDevice;
		public ParticleProperties ParticleProperties;
		public Random Rand = new Random();

		public Vector2 Scroll;
		public float Zoom;
		public Vector2 MinCorner = new Vector2(-WorldHalf);
		public Vector2 MaxCorner = new Vector2(WorldHalf);
		public static Vector2 XULOffset;
		public static Vector2 XULSize;
		/// <summary>The view last drawn into; screen conversions use it.</summary>
		public Viewport LastViewport;

		/// <summary>Custom effects can't be built here; a null effect gives SpriteBatch its own.</summary>
		public Effect ParticleEffect;
		public RenderTarget2D SavePreview;
		/// <summary>The wall grid as a texture, 128 texels over the world, top row = top of the world.</summary>
		public Texture2D DensityGrid;
		/// <summary>64x64 cells of 64 units, row 0 at the bottom: A 255 = solid terrain, R 1 = fire.</summary>
		public Color[] DensityCopy = new Color[DensitySize * DensitySize];
		public bool DebugDensity;
		public bool DebugTypeData;
		public bool DebugTerrainData;

		float Gravity = -90;

		int Count;
		float[] PX = new float[MaxParticles];
		float[] PY = new float[MaxParticles];
		float[] VX = new float[MaxParticles];
		float[] VY = new float[MaxParticles];
		byte[] PT = new byte[MaxParticles];
		Color[] PC = new Color[MaxParticles];
		int[] PAge = new int[MaxParticles];

		struct NewParticle
		{
			public Vector2 Position, Velocity;
			public byte Type;
			public Color Color;
		}
		List<NewParticle> Queue = new List<NewParticle>();

		/// <summary>What walls each cell this frame (0 none, or a Wall* value).</summary>
		byte[] Walls = new byte[GridSize * GridSize];
		/// <summary>Type + 1 of a particle in each cell, 0 for none.</summary>
		byte[] Occupied = new byte[GridSize * GridSize];
		byte WallMode = WallArtifact;
		int[] SolidCount = new int[DensitySize * DensitySize];
		Color[] TerrainBuffer = new Color[DensitySize * DensitySize];

		class Mask
		{
			public int Width, Height;
			public bool[] Solid;
		}
		Dictionary<Texture2D, Mask> Masks = new Dictionary<Texture2D, Mask>();

		ParticleProperties.ParticleType[] Types;
		int[,] ReactionResult;
		int[,] ReactionChance;
		bool[] HasReactions;

		SpriteBatch Batch;
		Texture2D ParticleImage;
		Texture2D TerrainImage;
		Color[] ShadowData = new Color[ShadowSize * ShadowSize];
		int Frame;
		int ShadowFrame = -1;
		float ViewScale = 1;
		Vector2 ViewCenter;

		public GPUParticles(ContentManager Content, GraphicsDevice GraphicsDevice)
		{
			this.Content = Content;
			this.GraphicsDevice = GraphicsDevice;
			LastViewport = GraphicsDevice.Viewport;
			ParticleProperties = new ParticleProperties(this);
			// Read now, so names and the start-up background are known before Game1 loads it again.
			ParticleProperties.Load("ParticleProperties.PP");
			Zoom = ParticleProperties.CloseZoom;
			SetReactions();
		}

		#region Set-up

		public void InitializeVertices()
		{
			Batch = new SpriteBatch(GraphicsDevice);
			SavePreview = new RenderTarget2D(GraphicsDevice, 256, 256);
			DensityGrid = new Texture2D(GraphicsDevice, ShadowSize, ShadowSize);
			TerrainImage = new Texture2D(GraphicsDevice, DensitySize, DensitySize);
		}

		/// <summary>
		/// A soft round dot, premultiplied, drawn tinted for every particle.
		/// </summary>
		public void InitializeParticleImages()
		{
			const int S = 8;
			Color[] Data = new Color[S * S];
			for (int y = 0; y < S; y++)
			{
				for (int x = 0; x < S; x++)
				{
					float D = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(S / 2f)) / (S / 2f);
					float A = MathHelper.Clamp((1 - D) * 3, 0, 1);
					Data[x + y * S] = new Color(A, A, A, A);
				}
			}
			ParticleImage = new Texture2D(GraphicsDevice, S, S);
			ParticleImage.SetData(Data);
		}

		public void SetParameter(string Name, float Value)
		{
			if (Name == "Gravity")
			{
				Gravity = Value;
			}
		}

		/// <summary>
		/// The world's walls at +-Size.
		/// </summary>
		public void SetWalls(int Size)
		{
			MinCorner = new Vector2(-Size);
			MaxCorner = new Vector2(Size);
		}

		/// <summary>
		/// Takes the type and reaction tables of the catalogue.
		/// </summary>
		public void SetReactions()
		{
			Types = ParticleProperties.Particles;
			ReactionResult = ParticleProperties.ReactionResult;
			ReactionChance = ParticleProperties.ReactionChance;
			HasReactions = ParticleProperties.HasReactions;
		}

		public void Clear(Random Rand)
		{
			this.Rand = Rand;
			Count = 0;
			Queue.Clear();
			Array.Clear(Occupied, 0, Occupied.Length);
			Array.Clear(TerrainBuffer, 0, TerrainBuffer.Length);
			Array.Clear(DensityCopy, 0, DensityCopy.Length);
		}

		public void UnbindTextures()
		{
			GraphicsDevice.Textures[0] = null;
		}

		#endregion

		#region Particles

		public void CreateParticle(Vector2 Position, Vector2 Velocity, int Type)
		{
			CreateParticle(Position, Velocity, Type, Color.Transparent);
		}

		/// <summary>
		/// Queues a particle; a transparent colour draws it in its type's colour.
		/// </summary>
		public void CreateParticle(Vector2 Position, Vector2 Velocity, int Type, Color Color)
		{
			if (Type <= 0 || Type >= Types.Length || Types[Type] == null || Queue.Count >= MaxParticles)
			{
				return;
			}
			NewParticle N;
			N.Position = Position;
			N.Velocity = Velocity;
			N.Type = (byte)Type;
			N.Color = Color;
			Queue.Add(N);
		}

		/// <summary>
		/// Adds the queued particles. When full, a new one takes the place of a loose (not solid)
		/// particle, or is dropped.
		/// </summary>
		public void CreateNewParticles()
		{
			foreach (NewParticle N in Queue)
			{
				int i = Count;
				if (Count == MaxParticles)
				{
					i = -1;
					for (int Try = 0; Try < 4 && i < 0; Try++)
					{
						int j = Rand.Next(Count);
						if (!Types[PT[j]].Solid)
						{
							i = j;
						}
					}
					if (i < 0)
					{
						continue;
					}
				}
				else
				{
					Count++;
				}
				PX[i] = MathHelper.Clamp(N.Position.X, MinCorner.X, MaxCorner.X - 0.01f);
				PY[i] = MathHelper.Clamp(N.Position.Y, MinCorner.Y, MaxCorner.Y - 0.01f);
				VX[i] = N.Velocity.X;
				VY[i] = N.Velocity.Y;
				PT[i] = N.Type;
				PC[i] = N.Color;
				PAge[i] = 0;
			}
			Queue.Clear();
		}

		static int CellOf(float X, float Y)
		{
			int CX = (int)((X + WorldHalf) / CellSize);
			int CY = (int)((Y + WorldHalf) / CellSize);
			if (CX < 0 || CY < 0 || CX >= GridSize || CY >= GridSize)
			{
				return -1;
			}
			return CX + CY * GridSize;
		}

		bool IsFree(int Cell)
		{
			return Cell >= 0 && Occupied[Cell] == 0 && Walls[Cell] != WallArtifact && Walls[Cell] != WallParticle;
		}

		/// <summary>
		/// One step: reactions, gravity, drag, movement against walls and other particles, ageing.
		/// </summary>
		public void DoFrame()
		{
			CreateNewParticles();
			Frame++;

			Array.Clear(Occupied, 0, Occupied.Length);
			for (int i = 0; i < Count; i++)
			{
				int C = CellOf(PX[i], PY[i]);
				if (C >= 0)
				{
					Occupied[C] = (byte)(PT[i] + 1);
				}
			}

			float Floor = Math.Max(ParticleProperties.ParticleFloor, MinCorner.Y);

			for (int i = 0; i < Count; i++)
			{
				ParticleProperties.ParticleType T = Types[PT[i]];
				int C = CellOf(PX[i], PY[i]);

				PAge[i]++;
				if (T.Life > 0 && PAge[i] > T.Life)
				{
					PT[i] = 0;
					continue;
				}

				if (HasReactions[PT[i]] && C >= 0)
				{
					React(i, C);
					if (PT[i] == 0)
					{
						continue;
					}
					T = Types[PT[i]];
				}

				if (T.Solid)
				{
					continue;
				}

				// An artifact has moved over the particle: lift it out
				if (C >= 0 && (Walls[C] == WallArtifact || Walls[C] == WallParticle))
				{
					PY[i] = Math.Min(PY[i] + CellSize, MaxCorner.Y - 0.01f);
					VX[i] = 0;
					VY[i] = 0;
					continue;
				}

				VY[i] += Gravity * T.Gravity;
				if (T.Jitter > 0)
				{
					VX[i] += ((float)Rand.NextDouble() * 2 - 1) * T.Jitter;
					VY[i] += ((float)Rand.NextDouble() * 2 - 1) * T.Jitter;
				}
				VX[i] *= T.Drag;
				VY[i] *= T.Drag;

				float Speed2 = VX[i] * VX[i] + VY[i] * VY[i];
				if (Speed2 > T.MaxSpeed * T.MaxSpeed)
				{
					float K = T.MaxSpeed / (float)Math.Sqrt(Speed2);
					VX[i] *= K;
					VY[i] *= K;
				}

				Move(i, T, C, Floor);
			}

			// Drop the dead
			int Live = 0;
			for (int i = 0; i < Count; i++)
			{
				if (PT[i] != 0)
				{
					if (Live != i)
					{
						Copy(i, Live);
					}
					Live++;
				}
			}
			Count = Live;

			RenderDensityToTerrainBuffer();
			GetDensityCopy();
		}

		/// <summary>
		/// Looks at one random neighbouring cell and applies the catalogue's reaction with what is there.
		/// </summary>
		void React(int i, int C)
		{
			int X = C % GridSize + Rand.Next(3) - 1;
			int Y = C / GridSize + Rand.Next(3) - 1;
			if (X < 0 || Y < 0 || X >= GridSize || Y >= GridSize)
			{
				return;
			}
			int N = Occupied[X + Y * GridSize] - 1;
			if (N <= 0 || ReactionResult[PT[i], N] < 0 || Rand.Next(100) >= ReactionChance[PT[i], N])
			{
				return;
			}
			PT[i] = (byte)ReactionResult[PT[i], N];
			PC[i] = Color.Transparent;
			PAge[i] = 0;
			Occupied[C] = (byte)(PT[i] + 1);
		}

		/// <summary>
		/// Moves a particle by its velocity in steps of at most one cell. Blocked, it slides along a
		/// diagonal (liquids also sideways), or stops; a type that sets turns into its set type then.
		/// </summary>
		void Move(int i, ParticleProperties.ParticleType T, int C, float Floor)
		{
			// Below the street's ground (street 9's river) the world's bottom is the floor
			if (PY[i] < Floor)
			{
				Floor = MinCorner.Y;
			}
			float DX = VX[i] / 60f;
			float DY = VY[i] / 60f;
			int Steps = (int)(Math.Max(Math.Abs(DX), Math.Abs(DY)) / CellSize) + 1;
			DX /= Steps;
			DY /= Steps;

			for (int s = 0; s < Steps; s++)
			{
				float NX = PX[i] + DX;
				float NY = PY[i] + DY;
				if (NX < MinCorner.X || NX >= MaxCorner.X)
				{
					NX = PX[i];
					DX = 0;
					VX[i] = 0;
				}
				if (NY >= MaxCorner.Y)
				{
					NY = PY[i];
					DY = 0;
					VY[i] = 0;
				}

				int N = CellOf(NX, NY);
				if (NY < Floor || (N != C && !IsFree(N)))
				{
					int Dir = Rand.Next(2) * 2 - 1;
					// Diagonally on in the vertical direction of travel (rising fire slides upwards)
					float Next = PY[i] + (DY > 0 ? CellSize : -CellSize);
					bool Slid = (Next >= Floor && Next < MaxCorner.Y && (TryMove(i, ref C, PX[i] + Dir * CellSize, Next) || TryMove(i, ref C, PX[i] - Dir * CellSize, Next))) ||
						(T.Liquid && (TryMove(i, ref C, PX[i] + Dir * CellSize, PY[i]) || TryMove(i, ref C, PX[i] - Dir * CellSize, PY[i])));
					if (!Slid)
					{
						VX[i] = 0;
						VY[i] = 0;
						if (T.SetsTo >= 0)
						{
							PT[i] = (byte)T.SetsTo;
							if (C >= 0)
							{
								Occupied[C] = (byte)(PT[i] + 1);
							}
						}
						return;
					}
					VX[i] *= 0.5f;
					VY[i] *= 0.5f;
					return;
				}

				SetCell(i, ref C, N);
				PX[i] = NX;
				PY[i] = NY;
			}
		}

		bool TryMove(int i, ref int C, float X, float Y)
		{
			int N = CellOf(X, Y);
			if (X < MinCorner.X || X >= MaxCorner.X || !IsFree(N))
			{
				return false;
			}
			SetCell(i, ref C, N);
			PX[i] = X;
			PY[i] = Y;
			return true;
		}

		void SetCell(int i, ref int C, int N)
		{
			if (N == C)
			{
				return;
			}
			if (C >= 0 && Occupied[C] == PT[i] + 1)
			{
				Occupied[C] = 0;
			}
			if (N >= 0)
			{
				Occupied[N] = (byte)(PT[i] + 1);
			}
			C = N;
		}

		void Copy(int From, int To)
		{
			PX[To] = PX[From];
			PY[To] = PY[From];
			VX[To] = VX[From];
			VY[To] = VY[From];
			PT[To] = PT[From];
			PC[To] = PC[From];
			PAge[To] = PAge[From];
		}

		void Remove(int i)
		{
			Count--;
			Copy(Count, i);
		}

		/// <summary>
		/// Pulls loose particles within Radius towards Position with a swirl; a negative Power pushes.
		/// </summary>
		public void Vortex(Vector2 Position, float Radius, float Power)
		{
			for (int i = 0; i < Count; i++)
			{
				float DX = Position.X - PX[i];
				float DY = Position.Y - PY[i];
				float D2 = DX * DX + DY * DY;
				if (D2 >= Radius * Radius || D2 < 1 || Types[PT[i]].Solid)
				{
					continue;
				}
				float D = (float)Math.Sqrt(D2);
				float F = Power * (1 - D / Radius) * 0.5f / D;
				VX[i] += (DX - DY * 0.5f) * F;
				VY[i] += (DY + DX * 0.5f) * F;
			}
		}

		/// <summary>
		/// Pushes loose particles within Radius along Direction.
		/// </summary>
		public void Pipe(Vector2 Position, Vector2 Direction, float Radius, float Power)
		{
			for (int i = 0; i < Count; i++)
			{
				float D2 = Vector2.DistanceSquared(Position, new Vector2(PX[i], PY[i]));
				if (D2 >= Radius * Radius || Types[PT[i]].Solid)
				{
					continue;
				}
				float F = Power * (1 - (float)Math.Sqrt(D2) / Radius) * 0.5f;
				VX[i] += Direction.X * F;
				VY[i] += Direction.Y * F;
			}
		}

		/// <summary>
		/// Takes away the loose particles within Radius.
		/// </summary>
		public void CaptureParticle(Vector2 Position, float Radius)
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				if (!Types[PT[i]].Solid && Vector2.DistanceSquared(Position, new Vector2(PX[i], PY[i])) < Radius * Radius)
				{
					Remove(i);
				}
			}
		}

		/// <summary>
		/// Erases every particle within Radius, set ones too.
		/// </summary>
		public void ParticleVoid(Vector2 Position, float Radius, float Power)
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				if (Vector2.DistanceSquared(Position, new Vector2(PX[i], PY[i])) < Radius * Radius)
				{
					Remove(i);
				}
			}
		}

		/// <summary>
		/// Shakes every loose particle, mostly upwards.
		/// </summary>
		public void Fling(float Power)
		{
			for (int i = 0; i < Count; i++)
			{
				if (!Types[PT[i]].Solid)
				{
					VX[i] += ((float)Rand.NextDouble() * 2 - 1) * Power * 0.5f;
					VY[i] += ((float)Rand.NextDouble() * 1.5f - 0.5f) * Power * 0.5f;
				}
			}
		}

		#endregion

		#region Density grid

		public void ClearDensityGrid()
		{
			Array.Clear(Walls, 0, Walls.Length);
		}

		public void BeginRenderOnDensity()
		{
			WallMode = WallArtifact;
		}

		/// <summary>
		/// Walls drawn next only cast the ground shadow; particles pass through them.
		/// </summary>
		public void BeginRenderShadowOnDensity()
		{
			WallMode = WallShadow;
		}

		/// <summary>
		/// Stamps the texture's opaque shape, centred at Position, rotated and sized, as a wall.
		/// </summary>
		public void DrawWall(Vector2 Position, float Rotation, bool Flip, Vector2 Size, Texture2D Texture)
		{
			Stamp(Position, Rotation, Flip, Size, Texture, WallMode);
		}

		/// <summary>
		/// Stamps the shape for the ground shadow only; particles pass through it.
		/// </summary>
		public void DrawNonWall(Vector2 Position, float Rotation, Vector2 Size, Texture2D Texture)
		{
			Stamp(Position, Rotation, false, Size, Texture, WallShadow);
		}

		void Stamp(Vector2 Position, float Rotation, bool Flip, Vector2 Size, Texture2D Texture, byte Value)
		{
			Mask M = GetMask(Texture);
			float Cos = (float)Math.Cos(Rotation);
			float Sin = (float)Math.Sin(Rotation);
			float HX = Math.Abs(Size.X) / 2;
			float HY = Math.Abs(Size.Y) / 2;
			float EX = Math.Abs(Cos) * HX + Math.Abs(Sin) * HY;
			float EY = Math.Abs(Sin) * HX + Math.Abs(Cos) * HY;
			if (HX < 1 || HY < 1)
			{
				return;
			}

			int X0 = Math.Max(0, (int)((Position.X - EX + WorldHalf) / CellSize));
			int X1 = Math.Min(GridSize - 1, (int)((Position.X + EX + WorldHalf) / CellSize));
			int Y0 = Math.Max(0, (int)((Position.Y - EY + WorldHalf) / CellSize));
			int Y1 = Math.Min(GridSize - 1, (int)((Position.Y + EY + WorldHalf) / CellSize));

			for (int Y = Y0; Y <= Y1; Y++)
			{
				float WY = (Y + 0.5f) * CellSize - WorldHalf - Position.Y;
				for (int X = X0; X <= X1; X++)
				{
					float WX = (X + 0.5f) * CellSize - WorldHalf - Position.X;
					float U = (WX * Cos + WY * Sin) / Size.X + 0.5f;
					float V = 0.5f - (-WX * Sin + WY * Cos) / Size.Y;
					if (U < 0 || U >= 1 || V < 0 || V >= 1)
					{
						continue;
					}
					if (Flip)
					{
						U = 0.999f - U;
					}
					int Cell = X + Y * GridSize;
					if ((M == null || M.Solid[(int)(U * M.Width) + (int)(V * M.Height) * M.Width]) && Walls[Cell] != WallArtifact)
					{
						Walls[Cell] = Value;
					}
				}
			}
		}

		/// <summary>
		/// The texture's alpha as a shape of at most 64x64, read once per texture.
		/// </summary>
		Mask GetMask(Texture2D Texture)
		{
			if (Texture == null)
			{
				return null;
			}
			Mask M;
			if (Masks.TryGetValue(Texture, out M))
			{
				return M;
			}

			Color[] Data = new Color[Texture.Width * Texture.Height];
			Texture.GetData(Data);
			M = new Mask();
			M.Width = Math.Min(64, Texture.Width);
			M.Height = Math.Min(64, Texture.Height);
			M.Solid = new bool[M.Width * M.Height];
			for (int y = 0; y < M.Height; y++)
			{
				for (int x = 0; x < M.Width; x++)
				{
					M.Solid[x + y * M.Width] = Data[x * Texture.Width / M.Width + (y * Texture.Height / M.Height) * Texture.Width].A > 127;
				}
			}
			Masks[Texture] = M;
			return M;
		}

		/// <summary>
		/// Set particles (icing and the other solid types) wall the cells they sit in.
		/// </summary>
		public void UpdateWallFromParticles()
		{
			for (int i = 0; i < Count; i++)
			{
				int C = CellOf(PX[i], PY[i]);
				if (C >= 0 && Types[PT[i]].Solid && Walls[C] == 0)
				{
					Walls[C] = WallParticle;
				}
			}
		}

		/// <summary>
		/// Counts set particles and fire into the 64x64 terrain buffer.
		/// </summary>
		public void RenderDensityToTerrainBuffer()
		{
			Array.Clear(SolidCount, 0, SolidCount.Length);
			Array.Clear(TerrainBuffer, 0, TerrainBuffer.Length);
			for (int i = 0; i < Count; i++)
			{
				int X = (int)((PX[i] + WorldHalf) / 64);
				int Y = (int)((PY[i] + WorldHalf) / 64);
				if (X < 0 || Y < 0 || X >= DensitySize || Y >= DensitySize)
				{
					continue;
				}
				ParticleProperties.ParticleType T = Types[PT[i]];
				if (T.Solid)
				{
					SolidCount[X + Y * DensitySize]++;
				}
				if (T.Fire)
				{
					TerrainBuffer[X + Y * DensitySize].R = 1;
				}
			}
			for (int c = 0; c < SolidCount.Length; c++)
			{
				TerrainBuffer[c].A = (byte)(SolidCount[c] >= TerrainThreshold ? 255 : 0);
			}
		}

		public void GetDensityCopy()
		{
			Array.Copy(TerrainBuffer, DensityCopy, DensityCopy.Length);
		}

		/// <summary>
		/// Rebuilds the DensityGrid texture from the wall grid, at most every fourth frame.
		/// </summary>
		void UpdateDensityTexture()
		{
			if (ShadowFrame >= 0 && Frame - ShadowFrame < 4)
			{
				return;
			}
			ShadowFrame = Frame;
			int Step = GridSize / ShadowSize;
			for (int TY = 0; TY < ShadowSize; TY++)
			{
				for (int TX = 0; TX < ShadowSize; TX++)
				{
					int Hits = 0;
					for (int y = 0; y < Step; y += 2)
					{
						int Row = (GridSize - 1 - (TY * Step + y)) * GridSize + TX * Step;
						for (int x = 0; x < Step; x += 2)
						{
							if (Walls[Row + x] != 0)
							{
								Hits++;
							}
						}
					}
					int A = Hits * 255 * 4 / (Step * Step);
					ShadowData[TX + TY * ShadowSize] = new Color(A, A, A, A);
				}
			}
			DensityGrid.SetData(ShadowData);
		}

		#endregion

		#region View

		float ScaleFor(Viewport View)
		{
			return View.Height / (2 * WorldHalf * Zoom);
		}

		public Vector2 GameToScreen(Vector2 Position)
		{
			float S = ScaleFor(LastViewport);
			return new Vector2((Position.X - Scroll.X) * S + LastViewport.Width / 2f,
							   (Scroll.Y - Position.Y) * S + LastViewport.Height / 2f);
		}

		/// <summary>
		/// Screen pixels (as the mouse gives them) to world units, through the last view drawn.
		/// </summary>
		public Vector2 XULMouseToGame(Vector2 Position)
		{
			float S = ScaleFor(LastViewport);
			return new Vector2(Scroll.X + (Position.X - LastViewport.X - LastViewport.Width / 2f) / S,
							   Scroll.Y - (Position.Y - LastViewport.Y - LastViewport.Height / 2f) / S);
		}

		/// <summary>
		/// Keeps the zoom in range and the view inside the world where it fits.
		/// </summary>
		public void ConstrainZoom()
		{
			Zoom = MathHelper.Clamp(Zoom, 0.05f, 1);
			float HalfHeight = WorldHalf * Zoom;
			float HalfWidth = HalfHeight * GraphicsDevice.Viewport.AspectRatio;
			Scroll.Y = HalfHeight < MaxCorner.Y ? MathHelper.Clamp(Scroll.Y, MinCorner.Y + HalfHeight, MaxCorner.Y - HalfHeight) : 0;
			Scroll.X = HalfWidth < MaxCorner.X ? MathHelper.Clamp(Scroll.X, MinCorner.X + HalfWidth, MaxCorner.X - HalfWidth) : 0;
		}

		public void ResetScales()
		{
			Zoom = ParticleProperties.CloseZoom;
		}

		/// <summary>
		/// Takes the view's place in the XUL layout from the viewport its view widget set.
		/// </summary>
		public void CalculateXULOffset()
		{
			LastViewport = GraphicsDevice.Viewport;
			float Scale = Game1.GetGame().XULBase.Scale;
			XULOffset = new Vector2(LastViewport.X, LastViewport.Y) / Scale;
			XULSize = new Vector2(LastViewport.Width, LastViewport.Height) / Scale;
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Starts a run of world-space sprites in the current viewport with the current camera.
		/// </summary>
		public void BeginArtifactSequence()
		{
			LastViewport = GraphicsDevice.Viewport;
			ViewScale = ScaleFor(LastViewport);
			ViewCenter = new Vector2(LastViewport.Width, LastViewport.Height) / 2;
		}

		Vector2 ToView(Vector2 Position)
		{
			return new Vector2((Position.X - Scroll.X) * ViewScale + ViewCenter.X, (Scroll.Y - Position.Y) * ViewScale + ViewCenter.Y);
		}

		/// <summary>
		/// One textured quad centred at a world position; negative sizes mirror. Rotation is clockwise
		/// on screen, as callers pass the negated body angle.
		/// </summary>
		void DrawQuad(Vector2 Position, float Rotation, bool Flip, Vector2 Size, Texture2D Texture, Color Color)
		{
			if (Texture == null)
			{
				return;
			}
			SpriteEffects Effects = SpriteEffects.None;
			if (Flip ^ (Size.X < 0))
			{
				Effects |= SpriteEffects.FlipHorizontally;
			}
			if (Size.Y < 0)
			{
				Effects |= SpriteEffects.FlipVertically;
			}
			Vector2 Scale = new Vector2(Math.Abs(Size.X) / Texture.Width, Math.Abs(Size.Y) / Texture.Height) * ViewScale;

			Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
			Batch.Draw(Texture, ToView(Position), null, Color, Rotation, new Vector2(Texture.Width, Texture.Height) / 2, Scale, Effects, 0);
			Batch.End();
		}

		public void RenderArtifactSequence(Vector2 Position, float Rotation, Vector2 Size, Texture2D Texture)
		{
			DrawQuad(Position, Rotation, false, Size, Texture, Color.White);
		}

		public void RenderArtifactSequence(Vector2 Position, float Rotation, Vector2 Size, Texture2D Texture, Color Color)
		{
			DrawQuad(Position, Rotation, false, Size, Texture, Color);
		}

		public void RenderArtifactSequenceWDropShadow(Vector2 Position, float Rotation, Vector2 Size, Texture2D Texture)
		{
			DrawQuad(Position + new Vector2(12, -12), Rotation, false, Size, Texture, new Color(0, 0, 0, 90));
			DrawQuad(Position, Rotation, false, Size, Texture, Color.White);
		}

		public void RenderArtifact(Vector2 Position, float Rotation, bool Flip, Vector2 Size, Texture2D Texture, Color Color)
		{
			DrawQuad(Position, Rotation, Flip, Size, Texture, Color);
		}

		/// <summary>
		/// Draws a texture (the DensityGrid: brought up to date first) as a tinted shadow.
		/// </summary>
		public void RenderDensityShadow(Vector2 Position, float Rotation, bool Flip, Vector2 Size, Texture2D Texture, Color Color)
		{
			if (Texture == DensityGrid)
			{
				UpdateDensityTexture();
			}
			DrawQuad(Position, Rotation, Flip, Size, Texture, Color);
		}

		/// <summary>
		/// Draws every particle in its colour (its own tint, or its type's), fading those with a life
		/// span; then the debug overlays that are on.
		/// </summary>
		public void Draw()
		{
			Vector2 WorldSize = new Vector2(2 * WorldHalf);
			float Margin = 16 * ViewScale;

			Batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
			Vector2 Origin = new Vector2(ParticleImage.Width, ParticleImage.Height) / 2;
			for (int i = 0; i < Count; i++)
			{
				Vector2 P = ToView(new Vector2(PX[i], PY[i]));
				if (P.X < -Margin || P.Y < -Margin || P.X > LastViewport.Width + Margin || P.Y > LastViewport.Height + Margin)
				{
					continue;
				}
				ParticleProperties.ParticleType T = Types[PT[i]];
				Color C = (PC[i].A == 0 || DebugTypeData) ? T.Color : PC[i];
				if (T.Life > 0)
				{
					C *= 1 - (float)PAge[i] / T.Life;
				}
				float Size = Math.Max(T.Size * ViewScale, 1.5f) / ParticleImage.Width;
				Batch.Draw(ParticleImage, P, null, C, 0, Origin, Size, SpriteEffects.None, 0);
			}
			Batch.End();

			if (DebugDensity)
			{
				RenderDensityShadow(Vector2.Zero, 0, false, WorldSize, DensityGrid, new Color(0, 120, 0, 120));
			}
			if (DebugTerrainData)
			{
				Color[] Data = new Color[DensityCopy.Length];
				for (int c = 0; c < Data.Length; c++)
				{
					// Row 0 of the copy is the bottom of the world, row 0 of a texture its top
					Color D = DensityCopy[c % DensitySize + (DensitySize - 1 - c / DensitySize) * DensitySize];
					Data[c] = D.R == 1 ? new Color(160, 40, 0, 160) : new Color(0, 0, D.A / 2, D.A / 2);
				}
				TerrainImage.SetData(Data);
				DrawQuad(Vector2.Zero, 0, false, WorldSize, TerrainImage, Color.White);
			}
		}

		#endregion

		#region Saving

		/// <summary>
		/// Int32 count, then per particle: Single X, Single Y, Byte type, UInt32 packed colour.
		/// </summary>
		public void Serialize(BinaryWriter Writer)
		{
			Writer.Write(Count);
			for (int i = 0; i < Count; i++)
			{
				Writer.Write(PX[i]);
				Writer.Write(PY[i]);
				Writer.Write(PT[i]);
				Writer.Write(PC[i].PackedValue);
			}
		}

		public void Deserialize(BinaryReader Reader)
		{
			Clear(Rand);
			int N = Reader.ReadInt32();
			for (int i = 0; i < N; i++)
			{
				float X = Reader.ReadSingle();
				float Y = Reader.ReadSingle();
				byte Type = Reader.ReadByte();
				Color C = new Color();
				C.PackedValue = Reader.ReadUInt32();
				CreateParticle(new Vector2(X, Y), Vector2.Zero, Type, C);
			}
			CreateNewParticles();
		}

		#endregion
	}
}
