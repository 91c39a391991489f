/*
 * Loads the Home scene against the server and checks what it shows for the seeded reader and for a
 * rejected session, and where its profile buttons lead. A scene change is read after one more
 * Player.Frame, since a load takes effect on the next frame.
 */
using System.Linq;
using Assets.ValmeTec;
using Assets.ValmeTec.UIControllers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValmeTec.Tests
{
    public class HomeTests
    {
        [Fact]
        public void HomeShowsTheProfileBooksSnapshotsAndTesterSlidesTheProfileOutAndOpensTheTester()
        {
            Play.Start();
            var home = Play.Load<HomeUIController>(Scene.Home);
            // Waits until both the profile picture and the first snapshot tile have their
            // downloaded textures.
            Play.Until(() => home.Img_ProfilePicture.texture && home.Rect_Screenshots.GetComponentInChildren<RawImage>()?.texture);

            Assert.Equal("Mei Lin", home.Txt_UserName.text);
            Assert.Equal("Mei Lin", home.Txt_UserName2.text);
            // Book entries are named by title; the reader has one book and one snapshot.
            Assert.Equal(new[] { "Farm Friends" }, home.Rect_BookPages.Cast<Transform>().Select(t => t.name));
            Assert.Single(home.Rect_Screenshots.Cast<Transform>());
            Assert.True(home.Btn_Test.gameObject.activeSelf);
            Assert.False(home.Rect_Error.gameObject.activeSelf);

            // The profile panel opens the slide-out and the dim overlay closes it.
            Play.Click("Button_ProfileInfoPanel");
            Assert.True(home.Rect_ProfileSlideout.gameObject.activeSelf);
            Play.Click("Button_DimOverlay");
            Assert.False(home.Rect_ProfileSlideout.gameObject.activeSelf);

            Play.Click("Btn_Test");
            Player.Frame();
            Assert.Equal("SceneTester", Player.LoadedScene);
        }

        [Fact]
        public void HomeShowsTheErrorPanelWithNoValidSession()
        {
            Play.Start(signedIn: false);
            // A key the server rejects, so Home shows the error text and lists no books.
            MyPlayerPrefs.SessionKey.Set("expired");
            var home = Play.Load<HomeUIController>(Scene.Home);
            Play.Until(() => home.Rect_Error.gameObject.activeSelf);

            Assert.Contains("invalid session", home.Txt_ErrorText.text);
            Assert.Empty(home.Rect_BookPages.Cast<Transform>());
        }

        [Theory]
        [InlineData("Btn_About", "About")]
        [InlineData("Btn_Settings", "Settings")]
        public void ProfileButtonsOpenTheirScenes(string button, string scene)
        {
            Play.Start();
            Play.Load<HomeUIController>(Scene.Home);
            Play.Click("Button_ProfileInfoPanel");
            Play.Click(button);
            Player.Frame();

            Assert.Equal(scene, Player.LoadedScene);
            // Only the About scene holds an AboutUIController.
            Assert.Equal(scene == "About", Object.FindObjectOfType<AboutUIController>() != null);
        }

        [Fact]
        public void LogOutRemovesTheSessionAndGoesToLogin()
        {
            Play.Start();
            Play.Load<HomeUIController>(Scene.Home);
            Play.Click("Button_ProfileInfoPanel");
            Play.Click("Btn_Logout");
            Player.Frame();

            Assert.Equal("Login", Player.LoadedScene);
            // Logging out removes the stored session key as well as switching to Login.
            Assert.False(MyPlayerPrefs.SessionKey.HasKey());
        }
    }
}
