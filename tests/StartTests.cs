using Microsoft.Xna.Framework.Input;
using SandToy;
using Xunit;

namespace Tests
{
	[Collection("game")]
	public class StartTests
	{
		readonly GameFixture F;
		public StartTests(GameFixture Fixture) { F = Fixture; }

		[Fact]
		public void LogoGivesWayToTitleOnA()
		{
			F.Game.ActiveScreen = new LogoScreen("");
			F.Frames(1);
			Assert.True(F.Until(F.Game.HasControl));
			F.Press(Buttons.A);
			// Well before the logo's own 210 frames run out, so an ignored A fails.
			Assert.True(F.Until(() => F.Game.ActiveScreen is TitleScreen, 100));
		}
	}
}
