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
			F.Frames(5);
			F.Press(Buttons.A);
			Assert.True(F.Until(() => F.Game.ActiveScreen is TitleScreen));
		}
	}
}
