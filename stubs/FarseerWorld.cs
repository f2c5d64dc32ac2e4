// Stands in for the FarseerPhysics world: a small 2-D rigid-body simulation written for this project.
// Grid broad phase, circle/polygon/edge contacts (up to two points), sequential impulses with
// restitution and friction, position projection, and island sleeping.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics.Contacts;

namespace FarseerPhysics.Dynamics
{
	/// <summary>
	/// Advances the simulation one call to Step at a time. Each step refreshes old contacts, then
	/// finds new ones through a grid rebuilt for that step, and adds gravity to awake dynamic
	/// bodies. It then applies last step's impulses, iterates the contact impulses, and moves
	/// bodies within per-step limits. Overlaps are pushed apart directly, manifolds are published
	/// through AfterCollision, and slow islands are put to sleep. Each contact sits in a list and
	/// in a map keyed by both fixture ids and the loop edge, and is linked into both bodies'
	/// ContactList.
	/// </summary>
	public class World
	{
		const float Margin = 0.02f;				// contacts exist below this separation
		/// <summary>
		/// Slop and MaxCorrection are twice Farseer's default linear slop (0.005) and maximum
		/// linear correction (0.2).
		/// </summary>
		const float Slop = 0.01f;				// overlap left alone by position correction
		const float Baumgarte = 0.2f, MaxCorrection = 0.4f;
		/// <summary>
		/// An impact needs a closing speed above 4 units per second to bounce. That is higher than
		/// Farseer's default velocity threshold of 1, so more low-speed hits stay inelastic.
		/// </summary>
		const float RestitutionThreshold = 4f;	// slower impacts do not bounce
		const float MaxTranslation = 2f, MaxRotation = MathHelper.PiOver2;	// per step
		const float EdgeDepth = 2.5f;			// a body whose centre is further behind an edge ignores it
		/// <summary>
		/// Bodies count as resting at much higher speeds than under Farseer's defaults (0.01
		/// linear, two degrees per second angular), so they fall asleep sooner. The half-second
		/// wait matches Farseer.
		/// </summary>
		const float SleepLinear = 0.2f, SleepAngular = 0.05f, TimeToSleep = 0.5f;
		const int VelocityIterations = 8, PositionIterations = 3;
		const float CellSize = 4;

		public Vector2 Gravity;
		/// <summary>Set from another thread to make a running Step return early.</summary>
		public volatile bool IsExiting;

		internal List<Body> Bodies = new List<Body>();
		internal int NextFixtureId;
		List<Contact> Contacts = new List<Contact>();
		Dictionary<(int, int, int), Contact> ContactMap = new Dictionary<(int, int, int), Contact>();
		List<Contact> Solving = new List<Contact>();
		Dictionary<long, List<Proxy>> Grid = new Dictionary<long, List<Proxy>>();
		List<List<Proxy>> UsedCells = new List<List<Proxy>>();
		int Stamp;
		List<Body> AwakeBodies = new List<Body>();
		int[] Parent = new int[64];
		float[] IslandSleep = new float[64];

		struct Hit
		{
			public Vector2 N, P0, P1;
			public float S0, S1;
			public int Count;
		}

		class Poly
		{
			public Vector2[] V = new Vector2[4], N = new Vector2[4];
			public int VCount, FCount;
		}
		Poly PolyA = new Poly(), PolyB = new Poly();

		/// <summary>The span is not needed: the grid broad phase is unbounded.</summary>
		public World(Vector2 gravity, AABB span)
		{
			// The span is dropped here, whereas Farseer's constructor that takes a span uses it to
			// bound its broad phase.
			Gravity = gravity;
		}

		internal static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }
		internal static Vector2 Cross(float w, Vector2 r) { return new Vector2(-w * r.Y, w * r.X); }
		internal static Vector2 Rotate(Vector2 v, float c, float s) { return new Vector2(c * v.X - s * v.Y, s * v.X + c * v.Y); }

		public void Clear()
		{
			foreach (Body b in Bodies)
				b.ContactList = null;
			Bodies.Clear();
			Contacts.Clear();
			ContactMap.Clear();
		}

		public void RemoveBody(Body body)
		{
			while (body.ContactList != null)
				Destroy(body.ContactList.Contact);
			int i = body.Index;
			if (i >= Bodies.Count || Bodies[i] != body)
				return;
			Body Last = Bodies[Bodies.Count - 1];
			Bodies[i] = Last;
			Last.Index = i;
			Bodies.RemoveAt(Bodies.Count - 1);
		}

		public void Step(float dt)
		{
			// A zero or negative step does nothing here: it neither finds contacts nor calls
			// OnCollision. Farseer still updates contacts at a zero step and only skips the
			// solver.
			if (IsExiting || dt <= 0)
				return;
			UpdateContacts();
			if (IsExiting)
				return;

			foreach (Body b in Bodies)
				if (b.Active)
					b.V += Gravity * dt;

			Solving.Clear();
			foreach (Contact c in Contacts)
				if (c.Enabled && (c.FixtureA.Body.Active || c.FixtureB.Body.Active))
				{
					Prepare(c);
					Solving.Add(c);
				}
			// Last step's impulses are applied only once every restitution target is known.
			foreach (Contact c in Solving)
				for (int i = 0; i < c.Count; i++)
					Apply(c, i, c.Pn[i] * c.Normal + c.Pt[i] * new Vector2(c.Normal.Y, -c.Normal.X));
			for (int i = 0; i < VelocityIterations; i++)
				foreach (Contact c in Solving)
					SolveVelocity(c);
			if (IsExiting)
				return;

			foreach (Body b in Bodies)
			{
				if (!b.Active)
					continue;
				float d = b.V.Length() * dt;
				if (d > MaxTranslation)
					b.V *= MaxTranslation / d;
				float r = Math.Abs(b.W * dt);
				if (r > MaxRotation)
					b.W *= MaxRotation / r;
				b.Position += b.V * dt;
				b.Rotation += b.W * dt;
			}
			for (int i = 0; i < PositionIterations; i++)
				foreach (Contact c in Solving)
					SolvePosition(c);

			foreach (Contact c in Solving)
			{
				c.UpdateManifold();
				if (c.FixtureA.AfterCollision != null)
					c.FixtureA.AfterCollision(c.FixtureA, c.FixtureB, c);
				if (c.FixtureB.AfterCollision != null)
					c.FixtureB.AfterCollision(c.FixtureB, c.FixtureA, c);
			}
			UpdateSleep(dt);
		}

		#region Contacts

		static bool ShouldCollide(Fixture a, Fixture b)
		{
			return (a.CollisionCategories & b.CollidesWith) != 0 && (b.CollisionCategories & a.CollidesWith) != 0;
		}

		static void WakeTouching(Contact c)
		{
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			if (!c.Enabled)
				return;
			if (a.Active && b.BodyType == BodyType.Dynamic && !b.Awake)
				b.Awake = true;
			if (b.Active && a.BodyType == BodyType.Dynamic && !a.Awake)
				a.Awake = true;
		}

		/// <summary>
		/// Refreshes existing contacts (dropping those that separated), then finds new ones around
		/// awake bodies; a new contact calls OnCollision on both fixtures.
		/// </summary>
		void UpdateContacts()
		{
			for (int i = Contacts.Count - 1; i >= 0; i--)
			{
				Contact c = Contacts[i];
				Body a = c.FixtureA.Body, b = c.FixtureB.Body;
				if (a.BodyType == BodyType.Static && b.BodyType == BodyType.Static)
					Destroy(c);
				else if (!a.Active && !b.Active)
					continue;
				else if (!ShouldCollide(c.FixtureA, c.FixtureB) || !Collide(c))
					Destroy(c);
				else
					WakeTouching(c);
			}

			BuildGrid();
			Contact Spare = null;
			for (int bi = 0; bi < Bodies.Count; bi++)
			{
				Body b = Bodies[bi];
				if (!b.Active)
					continue;
				foreach (Fixture f in b.FixtureList)
					foreach (Proxy p in f.Proxies)
					{
						Stamp++;
						int x0 = Cell(p.Lower.X), x1 = Cell(p.Upper.X), y0 = Cell(p.Lower.Y), y1 = Cell(p.Upper.Y);
						for (int x = x0; x <= x1; x++)
							for (int y = y0; y <= y1; y++)
							{
								List<Proxy> List;
								if (!Grid.TryGetValue(Key(x, y), out List))
									continue;
								foreach (Proxy q in List)
								{
									Fixture g = q.Fixture;
									if (q.Stamp == Stamp || g.Body == b)
										continue;
									q.Stamp = Stamp;
									if (q.Lower.X > p.Upper.X || q.Upper.X < p.Lower.X || q.Lower.Y > p.Upper.Y || q.Upper.Y < p.Lower.Y)
										continue;
									if (!ShouldCollide(f, g))
										continue;
									bool Swap = f.Kind != g.Kind ? g.Kind > f.Kind : g.Id < f.Id;
									Fixture fa = Swap ? g : f, fb = Swap ? f : g;
									int Child = Swap ? q.Child : p.Child;
									if (ContactMap.ContainsKey((fa.Id, fb.Id, Child)))
										continue;
									if (Spare == null)
										Spare = new Contact();
									Spare.FixtureA = fa;
									Spare.FixtureB = fb;
									Spare.Child = Child;
									Spare.Count = 0;
									if (!Collide(Spare))
										continue;
									Contact c = Spare;
									Spare = null;
									Add(c);
									bool EnabledA = fa.OnCollision == null || fa.OnCollision(fa, fb, c);
									bool EnabledB = fb.OnCollision == null || fb.OnCollision(fb, fa, c);
									c.Enabled = EnabledA && EnabledB;
									WakeTouching(c);
								}
							}
					}
			}
		}

		void Add(Contact c)
		{
			c.Index = Contacts.Count;
			Contacts.Add(c);
			ContactMap[(c.FixtureA.Id, c.FixtureB.Id, c.Child)] = c;
			c.NodeA = Link(c.FixtureA.Body, c);
			c.NodeB = Link(c.FixtureB.Body, c);
		}

		static ContactEdge Link(Body b, Contact c)
		{
			ContactEdge e = new ContactEdge { Contact = c, Next = b.ContactList };
			if (b.ContactList != null)
				b.ContactList.Prev = e;
			b.ContactList = e;
			return e;
		}

		static void Unlink(Body b, ContactEdge e)
		{
			if (e.Prev != null)
				e.Prev.Next = e.Next;
			else
				b.ContactList = e.Next;
			if (e.Next != null)
				e.Next.Prev = e.Prev;
		}

		void Destroy(Contact c)
		{
			ContactMap.Remove((c.FixtureA.Id, c.FixtureB.Id, c.Child));
			Unlink(c.FixtureA.Body, c.NodeA);
			Unlink(c.FixtureB.Body, c.NodeB);
			Contact Last = Contacts[Contacts.Count - 1];
			Contacts[c.Index] = Last;
			Last.Index = c.Index;
			Contacts.RemoveAt(Contacts.Count - 1);
		}

		/// <summary>Recomputes the contact's points; impulses carry over to points that barely moved.</summary>
		bool Collide(Contact c)
		{
			Hit h;
			if (!Narrow(c.FixtureA, c.FixtureB, c.Child, out h))
				return false;
			float n0 = 0, t0 = 0, n1 = 0, t1 = 0;
			for (int j = 0; j < c.Count; j++)
			{
				if (Vector2.DistanceSquared(c.P[j], h.P0) < 0.01f) { n0 = c.Pn[j]; t0 = c.Pt[j]; }
				if (h.Count > 1 && Vector2.DistanceSquared(c.P[j], h.P1) < 0.01f) { n1 = c.Pn[j]; t1 = c.Pt[j]; }
			}
			c.Count = h.Count;
			c.Normal = h.N;
			c.P[0] = h.P0;
			c.P[1] = h.P1;
			c.Pn[0] = n0; c.Pt[0] = t0;
			c.Pn[1] = n1; c.Pt[1] = t1;
			c.UpdateManifold();
			return true;
		}

		#endregion

		#region Broad phase

		static int Cell(float v) { return (int)MathHelper.Clamp((float)Math.Floor(v / CellSize), -1e6f, 1e6f); }
		static long Key(int x, int y) { return ((long)x << 32) | (uint)y; }

		void BuildGrid()
		{
			foreach (List<Proxy> l in UsedCells)
				l.Clear();
			UsedCells.Clear();
			foreach (Body b in Bodies)
				foreach (Fixture f in b.FixtureList)
					foreach (Proxy p in f.Proxies)
					{
						ComputeBounds(p, b);
						int x0 = Cell(p.Lower.X), x1 = Cell(p.Upper.X), y0 = Cell(p.Lower.Y), y1 = Cell(p.Upper.Y);
						for (int x = x0; x <= x1; x++)
							for (int y = y0; y <= y1; y++)
							{
								List<Proxy> List;
								if (!Grid.TryGetValue(Key(x, y), out List))
									Grid[Key(x, y)] = List = new List<Proxy>();
								if (List.Count == 0)
									UsedCells.Add(List);
								List.Add(p);
							}
					}
		}

		static void ComputeBounds(Proxy p, Body b)
		{
			Fixture f = p.Fixture;
			float c = (float)Math.Cos(b.Rotation), s = (float)Math.Sin(b.Rotation);
			Vector2 Lo = new Vector2(float.MaxValue), Hi = new Vector2(float.MinValue);
			int n = f.Kind == ShapeKind.Polygon ? f.Vertices.Length : f.Kind == ShapeKind.Loop ? 2 : 1;
			for (int i = 0; i < n; i++)
			{
				Vector2 v = b.Position + Rotate(f.Vertices[(p.Child + i) % f.Vertices.Length], c, s);
				Lo = Vector2.Min(Lo, v);
				Hi = Vector2.Max(Hi, v);
			}
			Vector2 r = new Vector2(f.Radius + Margin);
			p.Lower = Lo - r;
			p.Upper = Hi + r;
		}

		#endregion

		#region Narrow phase

		/// <summary>
		/// Contact points between two fixtures (fa a loop if either is, else a polygon if either is).
		/// The normal points from fa to fb.
		/// </summary>
		bool Narrow(Fixture fa, Fixture fb, int Child, out Hit h)
		{
			h = new Hit();
			Body a = fa.Body, b = fb.Body;
			if (fa.Kind == ShapeKind.Circle)
			{
				Vector2 ca = a.Position + Rotate(fa.Vertices[0], (float)Math.Cos(a.Rotation), (float)Math.Sin(a.Rotation));
				Vector2 cb = b.Position + Rotate(fb.Vertices[0], (float)Math.Cos(b.Rotation), (float)Math.Sin(b.Rotation));
				Vector2 d = cb - ca;
				float Dist = d.Length();
				h.S0 = Dist - fa.Radius - fb.Radius;
				if (h.S0 > Margin)
					return false;
				h.N = Dist > 1e-6f ? d / Dist : Vector2.UnitY;
				h.P0 = ca + h.N * fa.Radius;
				h.Count = 1;
				return true;
			}
			LoadPoly(fa, Child, PolyA);
			// A body whose centre lies more than EdgeDepth behind a loop edge's inner side is
			// ignored, and a nearer one is pushed out to that side. Farseer's loop edges collide
			// from both sides.
			if (fa.Kind == ShapeKind.Loop && Vector2.Dot(PolyA.N[0], b.Position - PolyA.V[0]) < -EdgeDepth)
				return false;
			if (fb.Kind == ShapeKind.Circle)
			{
				Vector2 cb = b.Position + Rotate(fb.Vertices[0], (float)Math.Cos(b.Rotation), (float)Math.Sin(b.Rotation));
				return PolyCircle(PolyA, cb, fb.Radius, ref h);
			}
			LoadPoly(fb, 0, PolyB);
			return PolyPoly(PolyA, PolyB, ref h);
		}

		/// <summary>World-space corners and face normals; a loop edge is two corners and one face.</summary>
		static void LoadPoly(Fixture f, int Child, Poly p)
		{
			Body b = f.Body;
			float c = (float)Math.Cos(b.Rotation), s = (float)Math.Sin(b.Rotation);
			if (f.Kind == ShapeKind.Loop)
			{
				p.V[0] = b.Position + Rotate(f.Vertices[Child], c, s);
				p.V[1] = b.Position + Rotate(f.Vertices[(Child + 1) % f.Vertices.Length], c, s);
				p.N[0] = Rotate(f.Normals[Child], c, s);
				p.VCount = 2;
				p.FCount = 1;
				return;
			}
			for (int i = 0; i < f.Vertices.Length; i++)
			{
				p.V[i] = b.Position + Rotate(f.Vertices[i], c, s);
				p.N[i] = Rotate(f.Normals[i], c, s);
			}
			p.VCount = p.FCount = f.Vertices.Length;
		}

		static bool PolyCircle(Poly p, Vector2 c, float r, ref Hit h)
		{
			float Best = float.MinValue;
			int Face = 0;
			for (int i = 0; i < p.FCount; i++)
			{
				float s = Vector2.Dot(p.N[i], c - p.V[i]);
				if (s > Best) { Best = s; Face = i; }
			}
			if (Best > r + Margin)
				return false;
			Vector2 v1 = p.V[Face], v2 = p.V[(Face + 1) % p.VCount];
			h.N = p.N[Face];
			h.S0 = Best - r;
			if (Best > 1e-5f)
			{
				Vector2 Corner = v1;
				bool AtCorner = Vector2.Dot(c - v1, v2 - v1) <= 0;
				if (!AtCorner && Vector2.Dot(c - v2, v1 - v2) <= 0)
				{
					Corner = v2;
					AtCorner = true;
				}
				if (AtCorner)
				{
					Vector2 d = c - Corner;
					float Dist = d.Length();
					h.S0 = Dist - r;
					if (h.S0 > Margin || Dist < 1e-6f)
						return false;
					h.N = d / Dist;
				}
			}
			h.P0 = c - h.N * r;
			h.Count = 1;
			return true;
		}

		/// <summary>Deepest face of p1 against p2's corners (the separating-axis test).</summary>
		static float MaxSeparation(Poly p1, Poly p2, out int Face)
		{
			float Best = float.MinValue;
			Face = 0;
			for (int i = 0; i < p1.FCount; i++)
			{
				float Min = float.MaxValue;
				for (int j = 0; j < p2.VCount; j++)
					Min = Math.Min(Min, Vector2.Dot(p1.N[i], p2.V[j] - p1.V[i]));
				if (Min > Best) { Best = Min; Face = i; }
			}
			return Best;
		}

		/// <summary>Keeps the part of segment a-b where dot(Dir, p) &lt;= Offset.</summary>
		static int Clip(ref Vector2 a, ref Vector2 b, Vector2 Dir, float Offset)
		{
			float da = Vector2.Dot(Dir, a) - Offset, db = Vector2.Dot(Dir, b) - Offset;
			if (da > 0 && db > 0)
				return 0;
			if (da > 0)
				a = a + (b - a) * (da / (da - db));
			else if (db > 0)
				b = b + (a - b) * (db / (db - da));
			return 2;
		}

		static bool PolyPoly(Poly pa, Poly pb, ref Hit h)
		{
			// A loop edge (one face) acts as a half-plane along its length, so a body that went
			// past it is pushed back out on its inner side.
			int FaceA, FaceB = 0;
			float SepA = MaxSeparation(pa, pb, out FaceA), SepB = float.MinValue;
			if (SepA > Margin)
				return false;
			if (pa.FCount > 1 && (SepB = MaxSeparation(pb, pa, out FaceB)) > Margin)
				return false;
			bool Flip = SepB > SepA + 0.001f;
			Poly Ref = Flip ? pb : pa, Inc = Flip ? pa : pb;
			int Face = Flip ? FaceB : FaceA;
			Vector2 v1 = Ref.V[Face], v2 = Ref.V[(Face + 1) % Ref.VCount], n = Ref.N[Face];

			// The incident face is the one on the other shape most opposed to the reference normal.
			int k = 0;
			float MinDot = float.MaxValue;
			for (int i = 0; i < Inc.FCount; i++)
			{
				float d = Vector2.Dot(Inc.N[i], n);
				if (d < MinDot) { MinDot = d; k = i; }
			}
			Vector2 i1 = Inc.V[k], i2 = Inc.V[(k + 1) % Inc.VCount];
			Vector2 t = Vector2.Normalize(v2 - v1);
			if (Clip(ref i1, ref i2, -t, -Vector2.Dot(t, v1)) == 0 || Clip(ref i1, ref i2, t, Vector2.Dot(t, v2)) == 0)
				return false;

			h.N = Flip ? -n : n;
			float s1 = Vector2.Dot(n, i1 - v1), s2 = Vector2.Dot(n, i2 - v1);
			if (s1 <= Margin) { h.P0 = i1; h.S0 = s1; h.Count = 1; }
			if (s2 <= Margin)
			{
				if (h.Count == 0) { h.P0 = i2; h.S0 = s2; }
				else { h.P1 = i2; h.S1 = s2; }
				h.Count++;
			}
			return h.Count > 0;
		}

		#endregion

		#region Solver

		static Vector2 RelativeVelocity(Body a, Body b, Vector2 ra, Vector2 rb)
		{
			return b.V + Cross(b.W, rb) - a.V - Cross(a.W, ra);
		}

		void Prepare(Contact c)
		{
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			c.MA = a.Active ? a.InvMass : 0;
			c.IA = a.Active ? a.InvI : 0;
			c.MB = b.Active ? b.InvMass : 0;
			c.IB = b.Active ? b.InvI : 0;
			c.Friction = (float)Math.Sqrt(c.FixtureA.Friction * c.FixtureB.Friction);
			c.Restitution = Math.Max(c.FixtureA.Restitution, c.FixtureB.Restitution);
			Vector2 n = c.Normal, t = new Vector2(n.Y, -n.X);
			for (int i = 0; i < c.Count; i++)
			{
				Vector2 ra = c.RA[i] = c.P[i] - a.Position, rb = c.RB[i] = c.P[i] - b.Position;
				float rna = Cross(ra, n), rnb = Cross(rb, n), rta = Cross(ra, t), rtb = Cross(rb, t);
				float kn = c.MA + c.MB + c.IA * rna * rna + c.IB * rnb * rnb;
				float kt = c.MA + c.MB + c.IA * rta * rta + c.IB * rtb * rtb;
				c.MassN[i] = kn > 0 ? 1 / kn : 0;
				c.MassT[i] = kt > 0 ? 1 / kt : 0;
				float vn = Vector2.Dot(RelativeVelocity(a, b, ra, rb), n);
				c.Bias[i] = vn < -RestitutionThreshold ? -c.Restitution * vn : 0;
			}
		}

		static void Apply(Contact c, int i, Vector2 P)
		{
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			a.V -= c.MA * P;
			a.W -= c.IA * Cross(c.RA[i], P);
			b.V += c.MB * P;
			b.W += c.IB * Cross(c.RB[i], P);
		}

		static void SolveVelocity(Contact c)
		{
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			Vector2 n = c.Normal, t = new Vector2(n.Y, -n.X);
			for (int i = 0; i < c.Count; i++)
			{
				float vt = Vector2.Dot(RelativeVelocity(a, b, c.RA[i], c.RB[i]), t);
				float Max = c.Friction * c.Pn[i];
				float New = MathHelper.Clamp(c.Pt[i] - c.MassT[i] * vt, -Max, Max);
				Apply(c, i, (New - c.Pt[i]) * t);
				c.Pt[i] = New;

				float vn = Vector2.Dot(RelativeVelocity(a, b, c.RA[i], c.RB[i]), n);
				New = Math.Max(c.Pn[i] - c.MassN[i] * (vn - c.Bias[i]), 0);
				Apply(c, i, (New - c.Pn[i]) * n);
				c.Pn[i] = New;
			}
		}

		/// <summary>Pushes overlapping bodies apart directly (no velocity added).</summary>
		void SolvePosition(Contact c)
		{
			Hit h;
			if (!Narrow(c.FixtureA, c.FixtureB, c.Child, out h))
				return;
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			for (int i = 0; i < h.Count; i++)
			{
				Vector2 p = i == 0 ? h.P0 : h.P1;
				float C = MathHelper.Clamp(Baumgarte * ((i == 0 ? h.S0 : h.S1) + Slop), -MaxCorrection, 0);
				Vector2 ra = p - a.Position, rb = p - b.Position;
				float rna = Cross(ra, h.N), rnb = Cross(rb, h.N);
				float k = c.MA + c.MB + c.IA * rna * rna + c.IB * rnb * rnb;
				if (C >= 0 || k <= 0)
					continue;
				Vector2 P = (-C / k) * h.N;
				a.Position -= c.MA * P;
				a.Rotation -= c.IA * Cross(ra, P);
				b.Position += c.MB * P;
				b.Rotation += c.IB * Cross(rb, P);
			}
		}

		static int Find(int[] Parent, int i)
		{
			while (Parent[i] != i)
				i = Parent[i] = Parent[Parent[i]];
			return i;
		}

		/// <summary>Bodies joined by contacts sleep together once all of them were slow for TimeToSleep.</summary>
		void UpdateSleep(float dt)
		{
			AwakeBodies.Clear();
			foreach (Body b in Bodies)
			{
				if (!b.Active)
					continue;
				b.Island = AwakeBodies.Count;
				AwakeBodies.Add(b);
				if (b.V.LengthSquared() > SleepLinear * SleepLinear || Math.Abs(b.W) > SleepAngular)
					b.SleepTime = 0;
				else
					b.SleepTime += dt;
			}
			int n = AwakeBodies.Count;
			if (Parent.Length < n)
			{
				Parent = new int[n * 2];
				IslandSleep = new float[n * 2];
			}
			for (int i = 0; i < n; i++)
			{
				Parent[i] = i;
				IslandSleep[i] = float.MaxValue;
			}
			foreach (Contact c in Solving)
				if (c.FixtureA.Body.Active && c.FixtureB.Body.Active)
					Parent[Find(Parent, c.FixtureA.Body.Island)] = Find(Parent, c.FixtureB.Body.Island);
			for (int i = 0; i < n; i++)
			{
				int r = Find(Parent, i);
				IslandSleep[r] = Math.Min(IslandSleep[r], AwakeBodies[i].SleepTime);
			}
			for (int i = 0; i < n; i++)
				if (IslandSleep[Find(Parent, i)] >= TimeToSleep)
					AwakeBodies[i].Awake = false;
		}

		#endregion
	}
}
