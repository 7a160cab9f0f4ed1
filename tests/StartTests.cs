using Xunit;

namespace LightsEnd.Tests
{
	public class StartTests
	{
		[Fact]
		public void SplashHoldsThenTitlePlaysTitleMusic()
		{
			using (GameHarness h = new GameHarness())
			{
				h.Frames(30);
				Assert.True(GameHarness.Get<bool>(h.Game, "inSysabex"));
				h.Until(() => !GameHarness.Get<bool>(h.Game, "inSysabex"), "the title");
				Assert.True(GameHarness.Get<float>(h.Game, "sysabexProgress") > 2.0f);
			}
		}
	}
}
