/*
 * Runs a Farseer physics world on its own background thread while the game thread works only with
 * proxy objects. Callers fill a BodyProxyData and pass it to AddBody, which queues it and returns
 * a BodyProxy whose getters read values copied from the engine body at the last step. RemoveBody
 * queues deletions, and each Step call adds to a pending-step counter. For each pending step, the
 * background loop holds WorldLock then ObjectLock while it syncs body state into the proxies,
 * applies static requests, clamps positions, creates and removes queued bodies, and advances the
 * world. Clear rebuilds the world under WorldLock, and the collision callbacks turn impacts into
 * rock flags and widget hit requests.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FarseerPhysics.Collision;
using FarseerPhysics.Factories;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using Microsoft.Xna.Framework;
using XUL;

namespace SandToy
{
	/// <summary>
	/// Data shared by both threads: the game fills it before AddBody, and the physics loop
	/// overwrites position, rotation, velocities and awake state from the engine body on each step.
	/// </summary>
	public class BodyProxyData
	{
		/// <summary>
		/// Defaults to All, so a body whose categories are never changed collides with everything.
		/// </summary>
		public Category CollidesWith = Category.All;
		public Category CollisionCategories = Category.All;
		/// <summary>
		/// Used as the radius when IsCircle is set; otherwise it is the rectangle width, paired
		/// with Height.
		/// </summary>
		public float Width;
		public float Height;
		public bool IsCircle;
		public bool IsAwake;
		/// <summary>
		/// When set, AddBodyToWorld gives the body wall collision settings and forces IsStatic to
		/// true.
		/// </summary>
		public bool IsUnmovable;
		public float Density;
		public bool IsStatic;
		public Vector2 Position;
		public float Rotation;
		public float AngularVelocity;
		public Vector2 LinearVelocity;
		public object UserData;
		/// <summary>
		/// Back-link set by AddBody so the physics thread can attach the created engine Body to its
		/// proxy.
		/// </summary>
		public BodyProxy BodyProxy;
	}

	/// <summary>
	/// Body stays null until the physics thread processes the add queue, so the getters read
	/// BodyProxyData instead of the engine body.
	/// </summary>
	public class BodyProxy
	{
		/// <summary>
		/// Pending request flag that the sync loop applies and then resets.
		/// </summary>
		public bool _SetStatic = false;
		public BodyProxyData BodyProxyData;
		public Body Body;
		/// <summary>
		/// Only records a request. The engine body is made static or dynamic later, on the physics
		/// thread, during its sync pass.
		/// </summary>
		public void SetStatic(bool Static)
		{
			BodyProxyData.IsStatic = Static;
			_SetStatic = true;
		}
		public float GetAngularVelocity()
		{
			return BodyProxyData.AngularVelocity;
		}
		public Vector2 GetLinearVelocity()
		{
			return BodyProxyData.LinearVelocity;
		}
		public bool Awake()
		{
			return BodyProxyData.IsAwake;
		}
		public bool IsStatic()
		{
			return BodyProxyData.IsStatic;
		}
		public Vector2 GetPosition()
		{
			return (BodyProxyData.Position);
		}
		public float GetRotation()
		{
			return (BodyProxyData.Rotation);
		}
	}

	public class PhysicsInterface
	{
		public BodyProxyData GetBodyProxy()
		{
			return (new BodyProxyData());
		}
		public Vector2 MinCorner;
		public Vector2 MaxCorner;
		public World World;
		public Body Walls;
		/// <summary>
		/// Incremented by Step on the game thread and decremented by the physics loop.
		/// </summary>
		volatile int NeedsWorldStep;
		/// <summary>
		/// Set after a failed world step, so that the next Step call runs ResetPhysics on the game
		/// thread.
		/// </summary>
		public bool NeedsReset = false;

		Game1 Game;

		/// <summary>
		/// ObjectLock guards the three lists and WorldLock guards World; both the loop and Clear
		/// take WorldLock first, then ObjectLock.
		/// </summary>
		object ObjectLock = new object();
		object WorldLock = new object();

		/// <summary>
		/// NewBodies holds bodies waiting to be created, ToDelete holds those waiting for removal,
		/// and AllBodies holds the non-static live bodies that are synced on each step.
		/// </summary>
		List<BodyProxyData> NewBodies = new List<BodyProxyData>();
		List<BodyProxy> ToDelete = new List<BodyProxy>();
		List<BodyProxy> AllBodies = new List<BodyProxy>();

		public PhysicsInterface()
		{
			Game = Game1.GetGame();
			NeedsWorldStep = 0;
			Thread TimestepThread = new Thread(SimulationTimeStep);
			TimestepThread.Start();
		}

		public void Clear()
		{
			if (Game.SandV3 != null)
			{
				// Bounds in physics units are the particle corners divided by the body scale, with
				// X narrowed by one unit on each side; the loop clamps bodies to them.
				MinCorner = Game.SandV3.GPUParticles.MinCorner / XULArtifactWidget.BodyScale;
				MaxCorner = Game.SandV3.GPUParticles.MaxCorner / XULArtifactWidget.BodyScale;
				MinCorner.X += 1.0f;
				MaxCorner.X -= 1.0f;
			}

			if (World != null)
				World.IsExiting = true;

			lock (WorldLock)
			{
				LockedClear();
			}

		}

		/// <summary>
		/// Callers must hold WorldLock. A new World replaces the old one, so existing
		/// BodyProxy.Body references point into the discarded world.
		/// </summary>
		public void LockedClear()
		{
			if (World != null)
			{
				try
				{
					World.Clear();
				}
				catch
				{
				}
			}
			NeedsReset = false;
			AABB WorldBounds = new AABB(Vector2.Zero, 2148 * 2, 2148 * 2);
			World = new World(new Vector2(0, -90), WorldBounds);

			lock (ObjectLock)
			{
				// Emptying the lists ensures proxies from the old world are never synced or
				// removed against the new one.
				ToDelete.Clear();
				NewBodies.Clear();
				AllBodies.Clear();
			}

			//walls and the like we are dealing with live in the Sand* object.
			//since it isn't reset, we need to run this.
			if (Game1.GetGame().SandV3 != null)
			{
				Game1.GetGame().SandV3.GingerbreadHoliday.AddWalls();
			}
		}

		/// <summary>
		/// Spins until the physics thread has consumed every requested step, without taking any
		/// lock.
		/// </summary>
		public void WaitForPhysics()
		{
			while (NeedsWorldStep > 0);
		}

		public void Step(float Delta)
		{
			if (NeedsReset)
			{
				if (Game1.GetGame().SandV3 != null)
				{
					Game1.GetGame().SandV3.GingerbreadHoliday.ResetPhysics();
					NeedsReset = false;
				}
			}
			Interlocked.Increment(ref NeedsWorldStep);
		}

		public void SimulationTimeStep()
		{
			System.Threading.Thread.CurrentThread.SetProcessorAffinity(new int[] { 5 });
			// Polls until the game exits, sleeping 1 ms whenever no step is pending.
			while (!Game1.GetGame().IsExiting)
			{
				if (NeedsWorldStep > 0)
				{
					Interlocked.Decrement(ref NeedsWorldStep);
					// Example: three Step calls leave 3; the decrement gives 2, the cap gives 1,
					// and so only two steps run in total.
					if (NeedsWorldStep > 1) NeedsWorldStep = 1; //at some point if the physics can't keep up, it doesn't matter
					
					int FrameCount = Game1.GetGame().SandV3.FrameNumber % 10;

					//object can be deleted, so everything gets a lock
					lock (WorldLock)
					{
						lock (ObjectLock)
						{
							//sync position from physics engine
							foreach (BodyProxy Body in AllBodies)
							{
								BodyProxyData Data = Body.BodyProxyData;
								Data.AngularVelocity = Body.Body.AngularVelocity;
								Data.Position = Body.Body.Position;
								Data.Rotation = Body.Body.Rotation;
								Data.LinearVelocity = Body.Body.LinearVelocity;
								Data.IsAwake = Body.Body.Awake;
								// A SetStatic request is applied here because only this thread
								// touches engine bodies.
								if (Body._SetStatic)
								{
									Body.Body.IsStatic = Data.IsStatic;
									Body._SetStatic = false;
								}

								FarseerPhysics.Dynamics.Body realBody = Body.Body;

								// A body outside the bounds moves to the nearest point inside; for
								// example, X = MaxCorner.X + 3 becomes MaxCorner.X with Y
								// unchanged.
								if (realBody.Position.X < MinCorner.X || realBody.Position.X > MaxCorner.X ||
										realBody.Position.Y < MinCorner.Y || realBody.Position.Y > MaxCorner.Y)
								{
									realBody.Position = Vector2.Clamp(realBody.Position, MinCorner, MaxCorner);
								}
							}

							//add new bodies
							foreach (BodyProxyData Body in NewBodies)
							{
								AddBodyToWorld(Body);
								if (!Body.IsStatic)
									AllBodies.Add(Body.BodyProxy);
							}
							NewBodies.Clear();

							//delete bodies marked for delete
							foreach (BodyProxy Body in ToDelete)
							{
								RemoveBodyFromWorld(Body);
								AllBodies.Remove(Body);
							}
							ToDelete.Clear();
						}
						try
						{
							// Always steps by a fixed 1/60 s, whatever Delta was passed to Step.
							World.Step(1f / 60f);
						}
						catch (Exception E)
						{
							try
							{
								// The world is rebuilt while WorldLock is still held.
								LockedClear();
								string s = E.Message;
								NeedsReset = true; //we might need to propagate it to the other threads
							}
							catch
							{ }
						}
					}
				}
				else Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Runs on the physics thread with both locks held.
		/// </summary>
		private void AddBodyToWorld(BodyProxyData PBody)
		{
			//there's a lot of variables involved in making a body
			//creates the body, forwards important properties, sets body to PBody
			Game1 Game = Game1.GetGame();

			Body SetBody;
			if (PBody.IsCircle)
			{
				SetBody = BodyFactory.CreateCircle(World, PBody.Width, PBody.Density);
			}
			else
			{
				SetBody = BodyFactory.CreateRectangle(World, PBody.Width, PBody.Height, PBody.Density);
			}
			// Handlers are attached to the first fixture only.
			SetFixtureHandlers(SetBody.FixtureList[0]);
			Game.SandV3.GPUParticles.ParticleProperties.SetCandyCollisions(SetBody);


			if (PBody.IsUnmovable)
			{
				Game.SandV3.GPUParticles.ParticleProperties.SetWallCollisions(SetBody);
				PBody.IsStatic = true;
			}

			SetBody.Restitution = 0.2f;
			SetBody.Friction = 0.35f;


			SetBody.IsStatic = PBody.IsStatic;
			if (SetBody.IsStatic)
				SetBody.BodyType = BodyType.Static;
			else SetBody.BodyType = BodyType.Dynamic;
			SetBody.Awake = PBody.IsAwake;
			SetBody.Position = PBody.Position;
			SetBody.LinearVelocity = PBody.LinearVelocity;
			SetBody.AngularVelocity = PBody.AngularVelocity;
			SetBody.Rotation = PBody.Rotation;
			SetBody.UserData = PBody.UserData;
			SetBody.CollidesWith = PBody.CollidesWith;
			SetBody.CollisionCategories = PBody.CollisionCategories;
			// From here on, the proxy refers to a live engine body.
			PBody.BodyProxy.Body = SetBody;
		}

		private void RemoveBodyFromWorld(BodyProxy PBody)
		{
			//even this is careful removing bodies, to make sure that the world doesn't sleep on the adjacent objects
			Body DeleteBody = PBody.Body;
			// A proxy whose body was never created has nothing to remove.
			if (DeleteBody == null) return;
			//wake all adjacent body
			ContactEdge CE = DeleteBody.ContactList;
			while (CE != null)
			{
				CE.Contact.FixtureA.Body.Awake = true;
				CE.Contact.FixtureB.Body.Awake = true;
				CE = CE.Next;
			}
			World.RemoveBody(DeleteBody);
		}

		public void RemoveBody(BodyProxy PBody)
		{
			//put this object onto the queue to be deleted
			if (PBody == null)
				return;
			lock (ObjectLock)
			{
				try
				{
					// A body that is still only queued is simply dequeued and never reaches the
					// world.
					if (NewBodies.Contains(PBody.BodyProxyData))
					{
						NewBodies.Remove(PBody.BodyProxyData);
						return;
					}
				}
				catch (Exception)
				{ }
				ToDelete.Add(PBody);
			}
		}

		/// <summary>
		/// Returns at once; the engine body exists only after the physics thread's next step.
		/// </summary>
		public BodyProxy AddBody(BodyProxyData PBody)
		{
			//add the body to the queue to be added
			//cheesy part is creating body proxies
			//the body doesn't exist when the body proxy is created
			//and the body proxy is constructed from whatever data is in the body proxy data
			//including the body itself
			//and so this hook merges them with the body's body proxy
			BodyProxy SetBodyProxy = new BodyProxy();
			SetBodyProxy.BodyProxyData = PBody;
			PBody.BodyProxy = SetBodyProxy;
			lock (ObjectLock) NewBodies.Add(PBody);
			return SetBodyProxy;
		}

		/// <summary>
		/// Example: projecting source (3,4) onto (2,0) gives 6 / 4 = 1.5, times (2,0), which is
		/// (3,0).
		/// </summary>
		public static Vector2 ProjectOnto(Vector2 source,
										Vector2 target)
		{
			return Vector2.Dot(source, target) / target.LengthSquared()
									 * target;
		}

		/// <summary>
		/// Runs inside World.Step on the physics thread; returning false rejects the contact.
		/// </summary>
		public bool OnCollision(Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact)
		{
			// Contacts are always accepted during the first three frames.
			if (Game.SandV3.FrameNumber < 3)
				return true;

			bool limitIteration = false;

			// An int UserData greater than zero marks the body for limiting.
			if (fixtureA.Body.UserData != null && fixtureA.Body.UserData.GetType() == typeof(int) 
				&& (int)fixtureA.Body.UserData > 0)
				limitIteration = true;
			if (fixtureB.Body.UserData != null && fixtureB.Body.UserData.GetType() == typeof(int)
				&& (int)fixtureB.Body.UserData > 0)
				limitIteration = true;

			// The relative velocity at the first manifold point is projected onto the normal, when
			// one exists, and its length times 3 becomes the intensity that OnAfterCollision
			// reads.
			Vector2 velocityA = fixtureA.Body.GetLinearVelocityFromLocalPoint(contact.Manifold.Points[0].LocalPoint);
			Vector2 velocityB = fixtureB.Body.GetLinearVelocityFromWorldPoint(fixtureA.Body.GetWorldPoint(contact.Manifold.Points[0].LocalPoint));
			Vector2 relativeVelocity = (velocityA - velocityB);


			if (contact.Manifold.LocalNormal != Vector2.Zero)
				relativeVelocity = ProjectOnto(relativeVelocity, contact.Manifold.LocalNormal);
			contact.NormalImpactIntensity = relativeVelocity.Length() * 3;
			
			ArtifactRock RockA = (fixtureA.Body.UserData as ArtifactRock);
			ArtifactRock RockB = (fixtureB.Body.UserData as ArtifactRock);
			if (RockA != null) RockA.Collided = true;
			if (RockB != null) RockB.Collided = true;


			// A rock touching a non-rock within two frames of being added is also limited; for
			// example, at frame 50, a rock added at frame 48 qualifies.
			if (Game.SandV3.FrameNumber != 0)
			{
				if (RockA == null || RockB == null)
				{
					if (RockA != null && RockA.FrameAdded >= (Game.SandV3.FrameNumber - 2))
						limitIteration = true;

					if (RockB != null && RockB.FrameAdded >= (Game.SandV3.FrameNumber - 2))
						limitIteration = true;
				}
			}


			// Contacts with Walls still count; otherwise each rock is made unmovable, gets wall
			// collisions, and the contact is ignored.
			if (limitIteration)
			{
				if (fixtureA.Body == Walls || fixtureB.Body == Walls)
					return true;
				if (RockA != null) RockA.IsUnmovable = true;
				if (RockB != null) RockB.IsUnmovable = true;
				if (RockA != null) Game.SandV3.GPUParticles.ParticleProperties.SetWallCollisions(fixtureA.Body);
				if (RockB != null) Game.SandV3.GPUParticles.ParticleProperties.SetWallCollisions(fixtureB.Body);
				return false;
			}
			
			return true;
		}

		public void OnAfterCollision(Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact)
		{
			float highestNormalImpulse = 0, highestTangentImpulse = 0;
			FarseerPhysics.Collision.Manifold manifold;
			contact.GetManifold(out manifold);
			for (int i = 0; i < manifold.PointCount; i++)
			{
				highestNormalImpulse = Math.Max(highestNormalImpulse, manifold.Points[i].NormalImpulse);
				highestTangentImpulse = Math.Max(highestNormalImpulse, manifold.Points[i].TangentImpulse);
			}
			
			// A hit needs a normal impulse of at least 600 and an intensity above 10; the
			// intensity is reduced by 6 before being passed on, so 16 becomes 10.
			if (highestNormalImpulse >= 600)
			{
				object sound = fixtureA.Body.UserData as XULArtifactWidget;
				// Falls back to B's UserData, which is then checked for being a widget as well.
				if (sound == null)
					sound = fixtureB.Body.UserData;
				if (sound != null && contact.NormalImpactIntensity > 10)
				{
					contact.NormalImpactIntensity -= 6;
					XULArtifactWidget widget = sound as XULArtifactWidget;
					if (widget != null)
					{
						try
						{
							widget.PlayHit = true;
							widget.ImpactVelocity = contact.NormalImpactIntensity;
						}
						catch(Exception E)
						{
							XULErrorBox.logException(E);
						}
					}
					
					//the sound itself will have the intensity built in
				}
			}
			// Reset so each contact's intensity drives at most one hit.
			contact.NormalImpactIntensity = 0;
		}

		public void SetFixtureHandlers(Fixture Fixture)
		{
			Fixture.OnCollision = OnCollision;
			Fixture.AfterCollision = OnAfterCollision;
		}
	}

}
