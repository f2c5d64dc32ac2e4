// Stands in for the XNA "custom avatar animation" sample library: clip data, its keyframe player and the
// content reader for the Content/Animation/*.xnb clips. Written for this project from the game's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

namespace CustomAvatarAnimation
{
	/// <summary>A bone's transform (relative to its bind pose) from Time on.</summary>
	public class Keyframe
	{
		public int Bone;
		public TimeSpan Time;
		public Matrix Transform;
	}

	public class AvatarExpressionKeyFrame
	{
		public TimeSpan Time;
		public AvatarExpression Expression;
	}

	public class CustomAvatarAnimationData
	{
		public string Name;
		public TimeSpan Length;
		public List<Keyframe> Keyframes;
		public List<AvatarExpressionKeyFrame> ExpressionKeyframes;
	}

	/// <summary>
	/// Reads a clip: name, length (ticks), keyframes (bone, ticks, matrix), expression keyframes (ticks).
	/// </summary>
	public class CustomAvatarAnimationReader : ContentTypeReader<CustomAvatarAnimationData>
	{
		protected override CustomAvatarAnimationData Read(ContentReader input, CustomAvatarAnimationData existingInstance)
		{
			CustomAvatarAnimationData Data = new CustomAvatarAnimationData();
			Data.Name = input.ReadString();
			Data.Length = new TimeSpan(input.ReadInt64());
			int Count = input.ReadInt32();
			Data.Keyframes = new List<Keyframe>(Count);
			for (int i = 0; i < Count; i++)
				Data.Keyframes.Add(new Keyframe { Bone = input.ReadInt32(), Time = new TimeSpan(input.ReadInt64()), Transform = input.ReadMatrix() });
			Count = input.ReadInt32();
			Data.ExpressionKeyframes = new List<AvatarExpressionKeyFrame>(Count);
			for (int i = 0; i < Count; i++)
				Data.ExpressionKeyframes.Add(new AvatarExpressionKeyFrame { Time = new TimeSpan(input.ReadInt64()) });
			return Data;
		}
	}

	/// <summary>
	/// Plays a clip: each bone holds its latest keyframe at CurrentPosition (identity before its first one).
	/// </summary>
	public class CustomAvatarAnimationPlayer : IAvatarAnimation
	{
		TimeSpan Position;
		List<Keyframe> Keyframes;
		List<AvatarExpressionKeyFrame> ExpressionKeyframes;
		Matrix[] Transforms = new Matrix[AvatarRenderer.BoneCount];
		AvatarExpression CurrentExpression;

		public ReadOnlyCollection<Matrix> BoneTransforms { get; private set; }
		public TimeSpan Length { get; private set; }
		public AvatarExpression Expression { get { return CurrentExpression; } }

		public CustomAvatarAnimationPlayer(string name, TimeSpan length, List<Keyframe> keyframes, List<AvatarExpressionKeyFrame> expressionKeyframes)
		{
			Length = length;
			Keyframes = new List<Keyframe>(keyframes);
			Keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
			ExpressionKeyframes = new List<AvatarExpressionKeyFrame>(expressionKeyframes);
			ExpressionKeyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
			BoneTransforms = new ReadOnlyCollection<Matrix>(Transforms);
			CurrentPosition = TimeSpan.Zero;
		}

		public TimeSpan CurrentPosition
		{
			get { return Position; }
			set
			{
				Position = value;
				for (int i = 0; i < Transforms.Length; i++)
					Transforms[i] = Matrix.Identity;
				foreach (Keyframe k in Keyframes)
				{
					if (k.Time > Position)
						break;
					Transforms[k.Bone] = k.Transform;
				}
				CurrentExpression = new AvatarExpression();
				foreach (AvatarExpressionKeyFrame k in ExpressionKeyframes)
				{
					if (k.Time > Position)
						break;
					CurrentExpression = k.Expression;
				}
			}
		}

		public void Update(TimeSpan elapsedAnimationTime, bool loop)
		{
			TimeSpan Time = Position + elapsedAnimationTime;
			if (Time > Length)
				Time = loop && Length > TimeSpan.Zero ? TimeSpan.FromTicks(Time.Ticks % Length.Ticks) : Length;
			CurrentPosition = Time;
		}
	}
}
