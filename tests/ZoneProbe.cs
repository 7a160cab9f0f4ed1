using System;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Xunit.Abstractions;
using static LightsEnd.Tests.ZoneHarness;

namespace LightsEnd.Tests
{
	public class ZoneProbe
	{
		ITestOutputHelper o;
		public ZoneProbe(ITestOutputHelper o) { this.o = o; }
		[Fact]
		public void Probe()
		{
			using (GameHarness h = new GameHarness())
			{
				h.IntroPlayed();
				h.ToCrystal();
			}
			using (GameHarness h = new GameHarness())
			{
				h.NewGame();
				for (int i = 0; i < 60; i++)
				{
					if (DialogManager.Active()) { h.Press(Keys.Q); h.Press(Keys.E); } else h.Frames(1);
					object sc = Field<System.Collections.IList>(h.Zone(), "scenes");
					object we = Field<object>(h.Zone(), "waitEntry");
					o.WriteLine(i + " dlg " + Dialogs().Count + " " + DialogText() + " wait " + we + " flame " + WhiteFlame.Active() + " blur " + Field<float>(h.Zone(), "blur") + " br " + Field<float>(h.Zone(), "brightness"));
				}
			}
		}
	}
}
