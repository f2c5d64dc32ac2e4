/*
 * Builds the avatar animation table and the camera matrices that other code reads through public
 * fields. LoadContent fills the animations array with the built-in presets first and then the
 * custom clips loaded from the game's content, and sets the world and view matrices. Until
 * LoadContent has run, the array is null and the matrices are default. Update does nothing, so the
 * camera stays where LoadContent placed it.
 */
namespace SandToy
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.GamerServices;

    /// <summary>
    /// A game component which holds the avatar animations and camera matrices.
    /// </summary>
    public class AvatarComponent : DrawableGameComponent
    {
        #region Members

        /// <summary>
        /// Holds the Game1 passed to the constructor; LoadContent uses its Content manager to load
        /// the custom clips.
        /// </summary>
        public Game1 Game;

        /// <summary>
        /// After LoadContent, slots 0–3 hold the presets and slots 4–10 hold Walk, Jump, Kick,
        /// Punch, PickUp, Throw and Run, in that order, so callers index by position.
        /// </summary>
        public IAvatarAnimation[] animations;

        /// <summary>
        /// The number of preset slots, which is also the offset of the first custom clip in the
        /// animations array.
        /// </summary>
        private const int PresetCount = 4;

        private const float CameraDefaultArc = 0;
        private const float CameraDefaultRotation = 0;
        /// <summary>
        /// The distance is applied along negative Z, so the camera starts 4.5 units behind the
        /// origin.
        /// </summary>
        private const float CameraDefaultDistance = 4.5f;

        private float cameraArc = CameraDefaultArc;
        private float cameraRotation = CameraDefaultRotation;
        private float cameraDistance = CameraDefaultDistance;

        public Matrix world;
        public Matrix view;
        public Matrix projection;

        #endregion

        #region Initialization

        /// <summary>
        /// Constructs the component.
        /// </summary>
        public AvatarComponent(Game1 Game)
            : base(Game)
        {
            this.Game = Game;
        }

        /// <summary>
        /// Updates the component.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
        }

        /// <summary>
        /// Load the content for this component.
        /// Creates the avatar animations and the camera view.
        /// </summary>
        protected override void LoadContent()
        {
            ContentManager content = this.Game.Content;
            // Sizes the array to 4 presets plus the 7 custom clips loaded below, giving 11 slots;
            // adding a clip means raising the 7 as well.
            this.animations = new IAvatarAnimation[PresetCount + 7];

            for (int i = 0; i < PresetCount; i++)
            {
                // Casting the loop index to AvatarAnimationPreset takes the enum members with
                // values 0 to 3.
                this.animations[i] = new AvatarAnimation((AvatarAnimationPreset)i);
            }

            this.world = Matrix.Identity;

            // With rotation 0, the Y rotation leaves the point unchanged, so the camera sits at
            // (0, 0, -4.5); a rotation of π/2 would swing it around the Y axis onto the X axis.
            Vector3 cameraPosition = new Vector3(0, 0, -this.cameraDistance);
            cameraPosition = Vector3.Transform(
                cameraPosition,
                Matrix.CreateRotationY(this.cameraRotation));

            // The world matrix is identity, so the camera looks at the origin, with Y as up.
            this.view = Matrix.CreateLookAt(
                cameraPosition,
                this.world.Translation + Vector3.Zero,
                Vector3.Up);

            // Each asset's name, length, keyframes and expression keyframes are passed straight
            // into a player; a missing asset makes Load throw and leaves the later slots empty.
            CustomAvatarAnimation.CustomAvatarAnimationData walkAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\Walk");
            this.animations[PresetCount + 0] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                walkAnim.Name,
                walkAnim.Length,
                walkAnim.Keyframes,
                walkAnim.ExpressionKeyframes);

            CustomAvatarAnimation.CustomAvatarAnimationData jumpAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\Jump");
            this.animations[PresetCount + 1] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                jumpAnim.Name,
                jumpAnim.Length,
                jumpAnim.Keyframes,
                jumpAnim.ExpressionKeyframes);

            CustomAvatarAnimation.CustomAvatarAnimationData kickAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\Kick");
            this.animations[PresetCount + 2] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                kickAnim.Name,
                kickAnim.Length,
                kickAnim.Keyframes,
                kickAnim.ExpressionKeyframes);

            CustomAvatarAnimation.CustomAvatarAnimationData punchAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\Punch");
            this.animations[PresetCount + 3] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                punchAnim.Name,
                punchAnim.Length,
                punchAnim.Keyframes,
                punchAnim.ExpressionKeyframes);

            CustomAvatarAnimation.CustomAvatarAnimationData pickUpAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\PickUp");
            this.animations[PresetCount + 4] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                pickUpAnim.Name,
                pickUpAnim.Length,
                pickUpAnim.Keyframes,
                pickUpAnim.ExpressionKeyframes);

            CustomAvatarAnimation.CustomAvatarAnimationData throwAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\Throw");
            this.animations[PresetCount + 5] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                throwAnim.Name,
                throwAnim.Length,
                throwAnim.Keyframes,
                throwAnim.ExpressionKeyframes);

            CustomAvatarAnimation.CustomAvatarAnimationData runAnim = content.Load<CustomAvatarAnimation.CustomAvatarAnimationData>(@"Animation\Run");
            this.animations[PresetCount + 6] = new CustomAvatarAnimation.CustomAvatarAnimationPlayer(
                runAnim.Name,
                runAnim.Length,
                runAnim.Keyframes,
                runAnim.ExpressionKeyframes);
        }

        #endregion
    }
}
