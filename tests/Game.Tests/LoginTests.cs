using game;
using misc;
using ui;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class LoginTests : GameTest
	{
		[Fact]
		public void NewGuestLogsInAndStartsIntoMain()
		{
			Host.LoadScene("Login");
			Host.Run(3);
			// The server is up: its notice, and the terms to accept.
			Assert.Equal("Welcome to the stand-in server.", TextOf("uiLogin/_txt_notice"));
			Assert.NotNull(Host.Find("uiLogin/_pop_agreements"));

			Type("tap _pop_agreements OnOK", "wait 1");	// terms, then privacy
			Assert.Equal(3, DataHelper.instance.AgreeTerms);
			Assert.NotNull(Host.Find("uiLogin/_pop_agreements"));
			Type("tap _pop_agreements OnOK", "wait 3");	// privacy, then the 22 model tables
			Assert.Equal(3, DataHelper.instance.AgreePrivacy);
			Assert.Null(Host.Find("uiLogin/_pop_agreements"));
			var models = AssetManager.ReadFile<Models>(typeof(uiLogin).FullName);
			Assert.Equal(models.modeltime, DataHelper.instance.ModelTime);
			Assert.NotEmpty(models.values);
			Assert.NotEmpty(models.towers);
			Assert.NotNull(Host.Find("uiLogin/_btn_guest"));
			Assert.NotNull(Host.Find("uiLogin/_btn_google"));

			Type("tap uiLogin OnClickGuest", "wait 2");
			Assert.NotEmpty(DataHelper.deviceCode);
			Assert.NotEmpty(DataHelper.playerCode);
			Assert.True(DataHelper.instance.isLogin);
			Assert.Null(Host.Find("uiLogin/_btn_guest"));
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));

			Type("tap uiLogin OnClickTabToStart", "wait 5");
			Assert.Null(Host.Find("uiLogin"));
			Assert.NotNull(uiMain.instance);
			Assert.Equal(DataHelper.playerAlias, TextOf("uiMain/_txt_alias"));
			Assert.Equal("Lv.1", TextOf("uiMain/_txt_level"));
			// A new castle has no place yet: the player is asked to set it on the map.
			Assert.NotNull(Host.Find("uiMain/_grp_set_castle"));
			Assert.DoesNotContain(Host.TakeLog(), line => line.StartsWith("Exception") || line.StartsWith("Error"));
		}
	}
}
