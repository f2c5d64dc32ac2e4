/*
 * Loads an avatar's look, either random or fetched asynchronously for a gamer, and poses and
 * places it every frame over the scrolling, zoomable particle view. Playback time is kept per
 * avatar, but the animation objects come from the shared AvatarComponent: PrepareDraw moves time
 * on at most once per frame number, writes that time into the current animation, then copies its
 * bone transforms into a private list. If IsHolding is set, that list gets fixed rotations for
 * some bones. Draw then renders with that list, so PrepareDraw has to run before it each frame.
 * The hand-position methods turn a bone of that pose back into 2D world coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace SandToy
{
    public class Avatar
    {
        /// <summary>
        /// The first three values are used as the random idle choices by PlayRandomIdle.
        /// </summary>
        public enum AnimationType { Idle1, Idle2, Idle3, Idle4, Walk, Jump, Kick, Punch, PickUp, Throw, Run, Faint}
        public bool IsHolding;
        /// <summary>
        /// Per-avatar copy of the current animation's bone transforms, which the holding pose may
        /// overwrite; null until the first PrepareDraw with a loaded renderer.
        /// </summary>
        IList<Matrix> Bones;
        AvatarRenderer avatarRenderer;
        public AvatarDescription avatarDescription;
        AvatarComponent Base;

        public AnimationType currentType;
        /// <summary>
        /// Playback time within the current animation, advanced in PrepareDraw and scaled by
        /// AnimationSpeed.
        /// </summary>
        TimeSpan CurrentPosition;

        public Vector3 AvatarForward = Vector3.UnitZ;
        public Vector3 Position = new Vector3(200, -800, 0);

        public float GetPlayPosition()
        {
            // Built from the Seconds and Milliseconds parts of the TimeSpan, e.g. 2 s 250 ms gives
            // 2 + 250/1000 = 2.25.
            return CurrentPosition.Seconds + ((float)CurrentPosition.Milliseconds / 1000.0f);
        }
        public float AnimationSpeed = 1.0f;
        public Vector3 AnimationOffset;
        Vector3 LightDirection = new Vector3(5, -10, 40);
        /// <summary>
        /// The w of 1 makes the bone matrices' translations apply, so transforming this vector
        /// gives a bone's origin.
        /// </summary>
        Vector4 BoneVec = new Vector4(0, 0, 0, 1);

        public Avatar(AvatarComponent Base)
        {
            this.Base = Base;
        }

        public void LoadRandomAvatar()
        {
            UnloadAvatar();
            avatarDescription = AvatarDescription.CreateRandom();
            avatarRenderer = new AvatarRenderer(avatarDescription);
            avatarRenderer.Projection = Base.projection;
            // CurrentPosition is left as it is, so the idle starts at whatever time the previous
            // animation had reached.
            this.currentType = AnimationType.Idle2;
        }

        public void LoadAvatar(Gamer gamer)
        {
            if (gamer == null)
            {
                LoadRandomAvatar();
                return;
            }
            UnloadAvatar();
            // The renderer is already gone here, so Draw skips this avatar until
            // LoadAvatarDescription runs on completion.
            AvatarDescription.BeginGetFromGamer(gamer, LoadAvatarDescription, null);
        }

        void LoadAvatarDescription(IAsyncResult result)
        {
            avatarDescription = AvatarDescription.EndGetFromGamer(result);

            if (avatarDescription.IsValid)
            {
                // A second load can finish after the first, so its renderer is released first.
                UnloadAvatar();
                avatarRenderer = new AvatarRenderer(avatarDescription);
                avatarRenderer.Projection = Base.projection;
            }
            else
            {
                // An invalid description from the gamer falls back to a random look instead of
                // leaving no renderer.
                LoadRandomAvatar();
            }
        }

        void UnloadAvatar()
        {
            if (avatarRenderer != null)
            {
                avatarRenderer.Dispose();
                avatarRenderer = null;
            }
        }

        public void Reset()
        {
            AvatarForward = Vector3.UnitZ;
            AnimationOffset = Vector3.Zero;
            PlayRandomIdle();
        }

        public Vector2 GetHandPosition2()
        {
            // Fixed offset from Position pushed along the facing; with AvatarForward = UnitZ this
            // gives (X, Y + 270 - 25).
            return new Vector2(Position.X, Position.Y + 270) + new Vector2(AvatarForward.X, -AvatarForward.Z * 0.25f) * 100;
        }

        /// <summary>
        /// Each bone reads its parent's entry in bonesToUpdate, so parents must come before
        /// children in bone order; a parent of -1 means the root, which takes the renderer's World,
        /// and the list must already hold BoneCount entries.
        /// </summary>
        static void BonesToWorldSpace(AvatarRenderer renderer, AvatarAnimation animation,
                                       List<Matrix> bonesToUpdate)
        {
            IList<Matrix> bindPose = renderer.BindPose;
            IList<Matrix> boneTransforms = animation.BoneTransforms;
            IList<int> parentBones = renderer.ParentBones;

            for (int bone = 0; bone < AvatarRenderer.BoneCount; bone++)
            {
                Matrix parentTransform = (parentBones[bone] == -1) ? renderer.World : bonesToUpdate[parentBones[bone]];
                bonesToUpdate[bone] = (boneTransforms[bone] * bindPose[bone] * parentTransform);
            }
        }

        public Vector4 GetBonePosition(int Index, Vector4 CPosition)
        {
            // Applies this bone's animated transform, then its bind pose, then recurses to the
            // parent, so the point climbs the chain until bone 0; the renderer's World is not
            // applied.
            CPosition = Vector4.Transform(CPosition, Bones[Index]);
            CPosition = Vector4.Transform(CPosition, avatarRenderer.BindPose[Index]);
            if (Index == 0) return CPosition;
            return GetBonePosition(avatarRenderer.ParentBones[Index], CPosition);
        }

        public Vector2 GetAvatarHandPosition(int Bone)
        {
            // Before a pose or a ready renderer exists, the avatar's own position stands in for
            // the hand.
            if (Bones == null || avatarRenderer == null || avatarRenderer.State != AvatarRendererState.Ready)
            {
                return new Vector2(Position.X, Position.Y);
            }
            Vector4 LocalPos = GetBonePosition(Bone, BoneVec);
            // Model-space coordinates are scaled up to world units here; AnimationOffset is added
            // after scaling, so it is already in world units.
            LocalPos *= 342;
            LocalPos += new Vector4(AnimationOffset,0);
            Matrix World = Matrix.Identity;
            World.Forward = AvatarForward;
            // AvatarForward must not be parallel to Vector3.Up, or this cross product is zero and
            // the normalized basis is not a number.
            World.Right = Vector3.Cross(World.Forward, Vector3.Up);
            World.Right = Vector3.Normalize(World.Right);
            World.Up = Vector3.Cross(World.Right, World.Forward);
            World.Up = Vector3.Normalize(World.Up);
            LocalPos = Vector4.Transform(LocalPos, World);
            return new Vector2(LocalPos.X + Position.X, LocalPos.Y + Position.Y);
        }

        public void Draw(Microsoft.Xna.Framework.GameTime gameTime)
        {
            if (avatarRenderer != null)
            {
                // The facial expression comes from the same animation whose bones PrepareDraw
                // copied.
                avatarRenderer.Draw(Bones, Base.animations[(int)currentType].Expression);
            }
        }

        int LastFrame;
        public void PrepareDraw(Microsoft.Xna.Framework.GameTime gameTime)
        {
            GPUParticles GPUParticles = Game1.GetGame().SandV3.GPUParticles;
            Viewport gv = GPUParticles.GraphicsDevice.Viewport;
            float t = gv.AspectRatio;
            if (avatarRenderer != null)
                avatarRenderer.Projection = Matrix.CreateOrthographic(Game1.GetGame().SandV3.GPUParticles.GraphicsDevice.Viewport.AspectRatio, 1, -1000, 1000); ;

            // Guards against advancing time twice if PrepareDraw is called more than once in one
            // frame.
            if (LastFrame != Game1.GetGame().SandV3.FrameNumber)
            {

                bool IsLoop = ((currentType == AnimationType.Walk) || (currentType == AnimationType.Run));
                CurrentPosition = CurrentPosition.Add(new TimeSpan((long)(gameTime.ElapsedGameTime.Ticks * AnimationSpeed)));
                // A looping walk or run wraps, e.g. 2.3 s in a 1 s clip becomes 1.3 and then 0.3;
                // any other clip is replaced by a random idle, which sets the time to zero and
                // ends the loop.
                while (CurrentPosition > Base.animations[(int)currentType].Length)
                {
                    if (!IsLoop)
                    {
                        PlayRandomIdle();
                    }
                    else
                    {
                        CurrentPosition -= Base.animations[(int)currentType].Length;
                    }
                }
                // The animation object is shared through Base, so it is given this avatar's time
                // before Update.
                Base.animations[(int)currentType].CurrentPosition = CurrentPosition;
                if (AnimationSpeed > 0)
                    Base.animations[(int)currentType].Update(gameTime.ElapsedGameTime, IsLoop);
            }
            LastFrame = Game1.GetGame().SandV3.FrameNumber;

            if (avatarRenderer != null)
            {
                avatarRenderer.View = Base.view;
                // The offset from the scroll point is taken, Y is flipped for the renderer's up
                // direction, then it is scaled down into model space.
                Vector3 AvatarPosition = new Vector3(GPUParticles.Scroll.X, GPUParticles.Scroll.Y,0) - Position - AnimationOffset;
                AvatarPosition.Y *= -1;
                AvatarPosition /= 4098.0f;
                Matrix World = Matrix.Identity;
                // The renderer's basis faces away from AvatarForward, the reverse of
                // GetAvatarHandPosition.
                World.Forward = -AvatarForward;
                World.Right = Vector3.Cross(World.Forward, Vector3.Up);
                World.Right = Vector3.Normalize(World.Right);
                World.Up = Vector3.Cross(World.Right, World.Forward);
                World.Up = Vector3.Normalize(World.Up);
                // The model is scaled by 0.085, oriented, moved into place, and then the whole
                // result is divided by Zoom.
                World = Matrix.CreateScale(0.10f * 0.85f) * World * 
                        Matrix.CreateTranslation(AvatarPosition) * Matrix.CreateScale(1/GPUParticles.Zoom);
                avatarRenderer.World = World; 
            }

            if (avatarRenderer != null)
            {
                // The list is only rebuilt when it is missing or shorter than the current
                // animation needs; otherwise it is reused and overwritten.
                if (Bones == null || Bones.Count < Base.animations[(int)currentType].BoneTransforms.Count)
                {
                    Bones = new List<Matrix>();
                    foreach (Matrix mat in Base.animations[(int)currentType].BoneTransforms)
                    {
                        Bones.Add(mat);
                    }
                }
                int i = 0;
                foreach (Matrix mat in Base.animations[(int)currentType].BoneTransforms)
                {
                    Bones[i] = mat;
                    i++;
                }
                if (IsHolding)
                {
                    Bones[12] = Matrix.Identity;
                    Bones[16] = Matrix.Identity;
                    Bones[33] = Matrix.Identity;
                    Bones[36] = Matrix.Identity;
                    float T = 1.1f;
                    // T is the bend for bones 25 and 28; Jump then replaces bone 25 with its own
                    // value, so its 1.5 only reaches bone 28.
                    if (currentType == AnimationType.Run) T = 1.3f;
                    if (currentType == AnimationType.Jump) T = 1.5f;
                    Bones[20] = Matrix.CreateRotationY(-0.37f) * Matrix.CreateRotationZ(-1.10f);
                    Bones[25] = Matrix.CreateRotationX(0) * Matrix.CreateRotationY(-T);
                    if (currentType == AnimationType.Jump)
                    {
                        // Leg Jump
                        Bones[20] = Matrix.CreateRotationY(-0.83f) * Matrix.CreateRotationZ(-1.67f);
                        Bones[25] = Matrix.CreateRotationX(0) * Matrix.CreateRotationY(-0.86f);
                    }
                    Bones[22] = Matrix.CreateRotationY(0.37f) * Matrix.CreateRotationZ(1.10f);
                    Bones[28] = Matrix.CreateRotationX(0) * Matrix.CreateRotationY(T);
                }
                avatarRenderer.LightDirection = LightDirection;
            }
        }

        public float GetHeight()
        {
            return avatarDescription.Height;
        }

        public void SetAnimationPosition(float Seconds)
        {
            // Whole milliseconds are kept and the rest is truncated, e.g. 1.2345 s becomes 1234
            // ms.
            CurrentPosition = new TimeSpan(0, 0, 0, 0, (int)(Seconds * 1000.0f));
        }

        public void PlayAnimation(AnimationType animation)
        {
            // Every new animation starts from time zero.
            CurrentPosition = TimeSpan.Zero;
            currentType = animation;
        }

        public void PlayRandomIdle()
        {
            // The random value from 0 to 2 is cast straight to the enum, giving one of its first
            // three values.
            PlayAnimation((AnimationType)Base.Game.Rand.Next(3));
        }
    }
}
