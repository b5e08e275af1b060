using System;
using System.Linq;
using Xunit;

namespace TorraRel.Tests
{
    public class UiTests
    {
        [Fact]
        public void PanelKeyAndCommandToggleThePanelAndMenuFollows()
        {
            using (Game g = new Game())
            {
                g.Run("key F9");
                Assert.True(Ui.Open);
                Assert.True(Menu.IsVisible());
                Assert.Contains(DateTime.Now.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture), g.Host.Screen);
                g.Run("key F9");
                Assert.False(Menu.IsVisible());
                g.Run("calendar");
                Assert.True(Ui.Open);
                g.Run("cal");
                Assert.False(Ui.Open);
            }
        }

        [Fact]
        public void FormAddSendsAnEventTheServerStores()
        {
            using (Game g = new Game())
            {
                DateTime at = DateTime.Now.AddDays(1);
                g.Run("key F9");
                g.Run("type date " + at.ToString("yyyy-MM-dd"));
                g.Run("type time " + at.ToString("HH:mm"));
                Assert.Contains("give the event a name", g.Run("click Add"));
                g.Run("type title Duel at dawn");
                g.Run("type place Arena");
                Assert.Contains("Added to the calendar: Duel at dawn", g.Run("click Add"));
                CalEvent e = Assert.Single(Client.Events);
                Assert.Equal("Arena", e.Place);
                Assert.Contains("sent 'Duel at dawn'", g.Host.Screen);
            }
        }

        [Fact]
        public void HudLineNamesSeasonAndNextEventAndCanBeHidden()
        {
            using (Game g = new Game())
            {
                g.Run("set Server Holidays");
                g.Run("wait 31");
                DateTime at = DateTime.Now.AddHours(3);
                g.Run("cal add " + Game.Local(at) + " Raid night");
                string hud = g.Host.Screen.Split('\n')[0];
                Assert.StartsWith("Season ", hud);
                Assert.EndsWith("next: Raid night " + Client.Local(at.ToUniversalTime()), hud);
                g.Run("set Client ShowHudLine false");
                Assert.Equal("", g.Host.Screen);
            }
        }
    }
}
