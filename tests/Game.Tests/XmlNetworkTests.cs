using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using game;
using misc;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// XmlNetwork.OpenSync, run as the game runs it (a coroutine on NetHelper), against a loopback
	/// listener that answers with a fixed body.
	/// </summary>
	public class XmlNetworkTests : GameTest
	{
		class Receiver : WWWReceiver
		{
			public List<object> replies = new List<object>();
			public List<SvrError> errors = new List<SvrError>();
			public void NetError(SvrError err) { errors.Add(err); }
			public void ReceiveXml(object recv) { replies.Add(recv); }
		}

		static Receiver Open(int port, string body)
		{
			var receiver = new Receiver();
			using (var listener = new HttpListener())
			{
				if (body != null)
				{
					listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
					listener.Start();
					Task.Run(() =>
					{
						var ctx = listener.GetContext();
						var bytes = Encoding.UTF8.GetBytes(body);
						ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
						ctx.Response.Close();
					});
				}
				Singleton<XmlNetwork>.instance.prefix = "http://127.0.0.1:" + port + "/";
				Singleton<XmlNetwork>.instance.OpenASync("game/GameAction.do", MonoSingleton<NetHelper>.instance, typeof(CheckServer), receiver, new WWWForm());
				Host.Run(0.2f);
			}
			return receiver;
		}

		[Fact]
		public void ExpectedReplyReachesReceiveXml()
		{
			var r = Open(FreePort(), "<CheckServer><success>1</success><modeltime>m1</modeltime><open>1</open><notice>hi</notice></CheckServer>");

			var check = Assert.IsType<CheckServer>(Assert.Single(r.replies));
			Assert.Equal(1, check.open);
			Assert.Equal("hi", check.notice);
			Assert.Empty(r.errors);
		}

		[Fact]
		public void SvrErrorReachesNetError()
		{
			var r = Open(FreePort(), "<SvrError><err_msg>low_app_version</err_msg><google>market://x</google></SvrError>");

			var err = Assert.Single(r.errors);
			Assert.Equal("low_app_version", err.err_msg);
			Assert.Equal("market://x", err.google);
			Assert.Empty(r.replies);
		}

		[Fact]
		public void TransportFailureGivesNotConnected()
		{
			var r = Open(FreePort(), null);

			Assert.Equal("not-connected", Assert.Single(r.errors).err_msg);
			Assert.Empty(r.replies);
		}
	}
}
