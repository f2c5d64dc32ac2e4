// Stands in for the FarseerPhysics 2-D physics library: only the types and members the game calls,
// written for this project (bodies, fixtures, contacts, factories). The simulation is in FarseerWorld.cs.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics.Contacts;

// The game names these namespaces in `using`s only; a namespace reaches another assembly only with a type in it.
namespace FarseerPhysics.Collision.Shapes { static class NamespaceMarker { } }
namespace FarseerPhysics.Controllers { static class NamespaceMarker { } }

namespace FarseerPhysics.Common
{
	/// <summary>Polygon corners, in body units.</summary>
	public class Vertices : List<Vector2>
	{
		public Vertices(int capacity) : base(capacity) { }
	}

	public struct FixedArray2<T>
	{
		public T Value0, Value1;
		public T this[int index]
		{
			get { return index == 0 ? Value0 : Value1; }
			set { if (index == 0) Value0 = value; else Value1 = value; }
		}
	}
}

namespace FarseerPhysics.Collision
{
	public struct AABB
	{
		public AABB(Vector2 center, float width, float height)
		{
		}
	}

	/// <summary>One contact point: where it is on body A (A's frame) and the impulses of the last step.</summary>
	public struct ManifoldPoint
	{
		public Vector2 LocalPoint;
		public float NormalImpulse;
		public float TangentImpulse;
	}

	/// <summary>Up to two contact points and the normal from A to B, in A's frame.</summary>
	public struct Manifold
	{
		public Vector2 LocalNormal;
		public FixedArray2<ManifoldPoint> Points;
		public int PointCount;
	}
}

namespace FarseerPhysics.Dynamics
{
	[Flags]
	public enum Category
	{
		None = 0, All = int.MaxValue,
		Cat1 = 1, Cat2 = 1 << 1, Cat3 = 1 << 2, Cat4 = 1 << 3, Cat5 = 1 << 4, Cat6 = 1 << 5, Cat7 = 1 << 6, Cat8 = 1 << 7,
		Cat9 = 1 << 8, Cat10 = 1 << 9, Cat11 = 1 << 10, Cat12 = 1 << 11, Cat13 = 1 << 12, Cat14 = 1 << 13, Cat15 = 1 << 14,
		Cat16 = 1 << 15, Cat17 = 1 << 16, Cat18 = 1 << 17, Cat19 = 1 << 18, Cat20 = 1 << 19, Cat21 = 1 << 20, Cat22 = 1 << 21,
		Cat23 = 1 << 22, Cat24 = 1 << 23, Cat25 = 1 << 24, Cat26 = 1 << 25, Cat27 = 1 << 26, Cat28 = 1 << 27, Cat29 = 1 << 28,
		Cat30 = 1 << 29, Cat31 = 1 << 30
	}

	public enum BodyType { Static, Dynamic }

	/// <summary>Called when two fixtures start touching; returning false cancels the contact while they touch.</summary>
	public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);
	/// <summary>Called after each step a contact was solved in.</summary>
	public delegate void AfterCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);

	internal enum ShapeKind { Circle, Polygon, Loop }

	/// <summary>A shape attached to a body: a circle, a convex polygon, or a closed loop of edges.</summary>
	public class Fixture
	{
		public Body Body;
		public Category CollisionCategories = Category.Cat1;
		public Category CollidesWith = Category.All;
		public float Friction = 0.2f;
		public float Restitution;
		public float Density;
		public OnCollisionEventHandler OnCollision;
		public AfterCollisionEventHandler AfterCollision;

		internal ShapeKind Kind;
		internal float Radius;
		internal Vector2[] Vertices;	// circle: its centre; polygon: corners counter-clockwise; loop: corners
		internal Vector2[] Normals;		// polygon: outward normal of face i; loop: inward normal of edge i
		internal int Id;
		internal Proxy[] Proxies;

		internal Fixture(Body body, ShapeKind kind, float density, float radius, Vector2[] vertices)
		{
			Body = body;
			Kind = kind;
			Density = density;
			Radius = radius;
			Vertices = vertices;
			Id = body.World.NextFixtureId++;
			int n = vertices.Length;
			if (kind != ShapeKind.Circle)
			{
				// Loops push towards their inside, whichever way they are wound.
				float Area = 0;
				for (int i = 0; i < n; i++)
					Area += World.Cross(vertices[i], vertices[(i + 1) % n]);
				float Sign = kind == ShapeKind.Polygon || Area < 0 ? 1 : -1;
				Normals = new Vector2[n];
				for (int i = 0; i < n; i++)
				{
					Vector2 d = vertices[(i + 1) % n] - vertices[i];
					Normals[i] = Vector2.Normalize(new Vector2(d.Y, -d.X)) * Sign;
				}
			}
			Proxies = new Proxy[kind == ShapeKind.Loop ? n : 1];
			for (int i = 0; i < Proxies.Length; i++)
				Proxies[i] = new Proxy { Fixture = this, Child = i };
			body.FixtureList.Add(this);
			body.ResetMass();
		}

		/// <summary>Mass and moment of inertia about the body origin.</summary>
		internal float GetMass(out float Inertia)
		{
			float m = 0;
			Inertia = 0;
			if (Kind == ShapeKind.Circle)
			{
				m = Density * MathHelper.Pi * Radius * Radius;
				Inertia = m * (0.5f * Radius * Radius + Vertices[0].LengthSquared());
			}
			else if (Kind == ShapeKind.Polygon)
			{
				for (int i = 0; i < Vertices.Length; i++)
				{
					Vector2 e1 = Vertices[i], e2 = Vertices[(i + 1) % Vertices.Length];
					float a = 0.5f * World.Cross(e1, e2) * Density;
					m += a;
					Inertia += a * (e1.LengthSquared() + Vector2.Dot(e1, e2) + e2.LengthSquared()) / 6;
				}
			}
			return m;
		}
	}

	/// <summary>One broad-phase entry: a fixture, or one edge of a loop.</summary>
	internal class Proxy
	{
		public Fixture Fixture;
		public int Child;
		public Vector2 Lower, Upper;
		public int Stamp;
	}

	/// <summary>A node of a body's list of contacts.</summary>
	public class ContactEdge
	{
		public Contact Contact;
		public ContactEdge Prev;
		public ContactEdge Next;
	}

	public class Body
	{
		public World World;
		public List<Fixture> FixtureList = new List<Fixture>();
		public ContactEdge ContactList;
		public object UserData;
		/// <summary>Setting the position does not wake the body.</summary>
		public Vector2 Position;
		public float Rotation;

		internal Vector2 V;
		internal float W;
		internal float InvMass, InvI, SleepTime;
		internal int Index, Island;
		BodyType Type = BodyType.Static;
		bool IsAwake = true;

		public Body(World world)
		{
			World = world;
			Index = world.Bodies.Count;
			world.Bodies.Add(this);
		}

		internal bool Active { get { return Type == BodyType.Dynamic && IsAwake; } }

		public BodyType BodyType
		{
			get { return Type; }
			set
			{
				Type = value;
				ResetMass();
				if (value == BodyType.Static) { V = Vector2.Zero; W = 0; }
				else Awake = true;
			}
		}

		public bool IsStatic
		{
			get { return Type == BodyType.Static; }
			set { BodyType = value ? BodyType.Static : BodyType.Dynamic; }
		}

		public bool Awake
		{
			get { return IsAwake; }
			set
			{
				IsAwake = value;
				SleepTime = 0;
				if (!value) { V = Vector2.Zero; W = 0; }
			}
		}

		public Vector2 LinearVelocity
		{
			get { return V; }
			set { if (Type == BodyType.Static) return; V = value; if (value != Vector2.Zero) Awake = true; }
		}

		public float AngularVelocity
		{
			get { return W; }
			set { if (Type == BodyType.Static) return; W = value; if (value != 0) Awake = true; }
		}

		public float Restitution
		{
			get { return FixtureList.Count > 0 ? FixtureList[0].Restitution : 0; }
			set { foreach (Fixture f in FixtureList) f.Restitution = value; }
		}

		public float Friction
		{
			get { return FixtureList.Count > 0 ? FixtureList[0].Friction : 0; }
			set { foreach (Fixture f in FixtureList) f.Friction = value; }
		}

		public Category CollisionCategories
		{
			get { return FixtureList.Count > 0 ? FixtureList[0].CollisionCategories : Category.None; }
			set { foreach (Fixture f in FixtureList) f.CollisionCategories = value; }
		}

		public Category CollidesWith
		{
			get { return FixtureList.Count > 0 ? FixtureList[0].CollidesWith : Category.None; }
			set { foreach (Fixture f in FixtureList) f.CollidesWith = value; }
		}

		/// <summary>Velocity of the point at localPoint (body frame) in world space.</summary>
		public Vector2 GetLinearVelocityFromLocalPoint(Vector2 localPoint)
		{
			Vector2 r = World.Rotate(localPoint, (float)Math.Cos(Rotation), (float)Math.Sin(Rotation));
			return V + World.Cross(W, r);
		}

		/// <summary>Velocity of this body at a world point.</summary>
		public Vector2 GetLinearVelocityFromWorldPoint(Vector2 worldPoint)
		{
			return V + World.Cross(W, worldPoint - Position);
		}

		/// <summary>A point in this body's frame, in world space.</summary>
		public Vector2 GetWorldPoint(Vector2 localPoint)
		{
			return Position + World.Rotate(localPoint, (float)Math.Cos(Rotation), (float)Math.Sin(Rotation));
		}

		internal void ResetMass()
		{
			InvMass = InvI = 0;
			if (Type == BodyType.Static)
				return;
			float Mass = 0, Inertia = 0;
			foreach (Fixture f in FixtureList)
			{
				float i;
				Mass += f.GetMass(out i);
				Inertia += i;
			}
			InvMass = Mass > 0 ? 1 / Mass : 1;
			InvI = Inertia > 0 ? 1 / Inertia : 0;
		}
	}
}

namespace FarseerPhysics.Dynamics.Contacts
{
	/// <summary>Two touching fixtures (for a loop, one of its edges) and their contact points.</summary>
	public class Contact
	{
		public Fixture FixtureA, FixtureB;
		public Manifold Manifold;
		/// <summary>Free for the caller: written in OnCollision, read in AfterCollision.</summary>
		public float NormalImpactIntensity;

		internal int Child, Index, Count;
		internal bool Enabled = true;
		internal ContactEdge NodeA, NodeB;
		internal Vector2 Normal;
		internal Vector2[] P = new Vector2[2], RA = new Vector2[2], RB = new Vector2[2];
		internal float[] Pn = new float[2], Pt = new float[2], MassN = new float[2], MassT = new float[2], Bias = new float[2];
		internal float MA, IA, MB, IB, Friction, Restitution;

		public void GetManifold(out Manifold manifold)
		{
			manifold = Manifold;
		}

		/// <summary>Copies the solver state into the public manifold.</summary>
		internal void UpdateManifold()
		{
			Body a = FixtureA.Body;
			float c = (float)Math.Cos(-a.Rotation), s = (float)Math.Sin(-a.Rotation);
			Manifold.LocalNormal = World.Rotate(Normal, c, s);
			Manifold.PointCount = Count;
			for (int i = 0; i < 2; i++)
				Manifold.Points[i] = new ManifoldPoint { LocalPoint = World.Rotate(P[i] - a.Position, c, s), NormalImpulse = Pn[i], TangentImpulse = Pt[i] };
		}
	}
}

namespace FarseerPhysics.Factories
{
	using FarseerPhysics.Dynamics;

	public static class BodyFactory
	{
		public static Body CreateCircle(World world, float radius, float density)
		{
			Body b = new Body(world);
			new Fixture(b, ShapeKind.Circle, density, radius, new Vector2[] { Vector2.Zero });
			return b;
		}

		public static Body CreateRectangle(World world, float width, float height, float density)
		{
			Body b = new Body(world);
			FixtureFactory.AttachRectangle(width, height, density, Vector2.Zero, b);
			return b;
		}
	}

	public static class FixtureFactory
	{
		public static Fixture AttachRectangle(float width, float height, float density, Vector2 offset, Body body)
		{
			float w = width * 0.5f, h = height * 0.5f;
			return new Fixture(body, ShapeKind.Polygon, density, 0, new Vector2[] {
				offset + new Vector2(-w, -h), offset + new Vector2(w, -h), offset + new Vector2(w, h), offset + new Vector2(-w, h) });
		}

		/// <summary>A closed chain of edges through the vertices (body frame).</summary>
		public static Fixture AttachLoopShape(Vertices vertices, Body body)
		{
			return new Fixture(body, ShapeKind.Loop, 0, 0, vertices.ToArray());
		}
	}
}
