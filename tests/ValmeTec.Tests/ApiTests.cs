/*
 * Runs the app's web calls in Api against the in-process server that Play.Start brings up, and
 * checks the sign-up and password flow, session checks, profile and avatar round trips, setting
 * texts, the online check, and a bare Request facing HTML or a plain error word. Each call gets a
 * throwaway component from Play.Context as its caller and is finished with Play.Await, which runs
 * player frames until the task completes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Assets.ValmeTec;
using Assets.ValmeTec.Web;
using Assets.ValmeTec.Web.DataTypes;
using UnityEngine;
using Xunit;

namespace ValmeTec.Tests
{
    public class ApiTests
    {
        [Fact]
        public void AccountCallsRegisterLogInAndSwapSessions()
        {
            // Not signed in, since this test registers and signs in a number of its own.
            Play.Start(signedIn: false);
            var c = Play.Context();
            // The answer carries the SMS code, so the test can pass it on as if it had been read
            // from the phone.
            var sms = Play.Await(Api.Nodejs_VerifySms(c, "13900000002"));
            Assert.True(sms.Success);

            var registered = Play.Await(Api.User_Register(c, "13900000002", "secret", sms.SmsCode));
            Assert.NotNull(registered.sessionKey);

            Assert.NotNull(Play.Await(Api.User_Login(c, "13900000002", "secret")).sessionKey);

            // A fresh code is asked for here, not the one already spent on registering.
            var code = Play.Await(Api.Nodejs_VerifySms(c, "13900000002")).SmsCode;
            var fromSms = Play.Await(Api.User_SessionFromSmsCode(c, "13900000002", code));
            // The change uses the session got from the SMS code; the login after it only succeeds
            // if the new password was stored.
            var updated = Play.Await(Api.User_UpdatePassword(c, fromSms.sessionKey, "newer"));
            Assert.NotNull(updated.sessionKey);
            Assert.NotNull(Play.Await(Api.User_Login(c, "13900000002", "newer")).sessionKey);

            // A number in international form and a password with a quote and a backslash.
            var plusCode = Play.Await(Api.Nodejs_VerifySms(c, "+8613900000003")).SmsCode;
            Assert.NotNull(Play.Await(Api.User_Register(c, "+8613900000003", "say \"hi\" \\", plusCode)).sessionKey);
            Assert.NotNull(Play.Await(Api.User_Login(c, "+8613900000003", "say \"hi\" \\")).sessionKey);
        }

        [Fact]
        public void ValidateSessionKeepsAValidKeyAndRemovesAnInvalidOne()
        {
            Play.Start();
            var c = Play.Context();
            Assert.True(Play.Await(Api.ValidateSession(c)));

            // The server never issued this key, so ValidateSession must answer false and also
            // remove it from the prefs.
            MyPlayerPrefs.SessionKey.Set("expired");
            Assert.False(Play.Await(Api.ValidateSession(c)));
            Assert.False(MyPlayerPrefs.SessionKey.HasKey());
        }

        [Fact]
        public void ProfileIsSavedAndReadBackAndAnAvatarIsUploaded()
        {
            Play.Start();
            var c = Play.Context();
            var info = Play.Await(Api.User_GetInfo(c));
            Assert.Equal(2, info.status);
            info.name = "Mei";
            info.gender = UserInfoData.Gender.Male;
            Assert.Null(Play.Await(Api.User_SaveInfo(c, info)).error);
            var saved = Play.Await(Api.User_GetInfo(c));
            // Saving the name and gender must leave the avatar as it was.
            Assert.Equal(("Mei", UserInfoData.Gender.Male, info.avatar), (saved.name, saved.gender, saved.avatar));

            // An 8 by 6 texture, so the download below can show the picture kept its size through
            // upload and download.
            var avatar = Play.Await(Api.User_AvatarUpload(c, new Texture2D(8, 6)));
            Assert.Equal(1, avatar.status);
            var picture = Play.Await(Api.DownloadImage(c, avatar.image_url));
            Assert.Equal((8, 6), (picture.width, picture.height));
        }

        [Fact]
        public void SettingTextsAnswerTheirKeys()
        {
            Play.Start(signedIn: false);
            var about = Play.Await(Api.System_GetSetting_AboutUs(Play.Context()));
            Assert.Equal("about-us", about.data.key);
            Assert.False(string.IsNullOrEmpty(about.data.value));
            Assert.EndsWith(".png", Play.Await(Api.System_GetSetting_CustomerQr(Play.Context())).data.value);
        }

        [Fact]
        public void CheckOnlineAnswersTrueOnLoopbackAndFalseForAnAddressThatNeverAnswers()
        {
            Play.Start();
            Assert.True(Play.Await(Api.CheckOnline()));
            // An address from the range reserved for documentation, where nothing answers.
            // Play.Start sets BaseUrl again for the next test.
            Api.BaseUrl = "http://198.51.100.1";
            Assert.False(Play.Await(Api.CheckOnline()));
        }

        [Theory]
        [InlineData("<html><body>Bad gateway</body></html>")]
        [InlineData("Error")]
        public void RequestGivesNullForAnHtmlOrErrorAnswer(string answer)
        {
            Play.Start(server: false);
            // Binding to port 0 lets the system pick a free port, and stopping at once frees it
            // for the HttpListener.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url + "/");
                listener.Start();
                // Answers exactly one request with the given body. The listener is disposed when
                // the using block ends.
                Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                // Built by hand against the one-shot listener, since no app server runs in this
                // test.
                var request = new Request<SessionResponse>(Play.Context(), url, "api/app/user/login");
                request.PostData["username"] = Play.Phone;
                Assert.Null(Play.Await(request.Send()));
            }
        }
    }
}
