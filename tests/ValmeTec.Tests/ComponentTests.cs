/*
 * Exercises small components without the app server: Shutdown's timed quit, OrientationHelper's
 * rotation settings, MyPlayerPrefs across a relaunch, the self-and-children component search and
 * the clock's hand speeds. Each test runs player frames with Player.Frame or Player.RunFor, then
 * reads the state left behind.
 */
using System.Linq;
using Assets.ValmeTec;
using Assets.ValmeTec.AugmentedImage;
using ValmeTec.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValmeTec.Tests
{
    public class ComponentTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ShutdownQuitsAfterItsDelayInADevelopmentBuildOnly(bool developmentBuild)
        {
            Play.Start(server: false);
            Debug.isDebugBuild = developmentBuild;
            // 0.005 minutes is 0.3 seconds. Nothing has quit by 0.1 seconds, and in a development
            // build a quit is requested by 0.5 seconds.
            new GameObject("Shutdown").AddComponent<Shutdown>().ShutdownTimeMinutes = 0.005f;

            Player.RunFor(0.1f);
            Assert.False(Player.QuitRequested);
            Player.RunFor(0.4f);
            // Set back to false because the flag is static and would leak into later tests.
            Debug.isDebugBuild = false;

            Assert.Equal(developmentBuild, Player.QuitRequested);
        }

        [Fact]
        public void OrientationHelperLocksTheOrientationThenAutoRotatesAndRemovesItself()
        {
            Play.Start(server: false);
            var helper = new GameObject("Orientation").AddComponent<OrientationHelper>();
            helper.IsPortrait = false;

            Player.Frame();

            Assert.Equal(ScreenOrientation.AutoRotation, Screen.orientation);
            Assert.True(Screen.autorotateToLandscapeLeft && Screen.autorotateToLandscapeRight);
            Assert.False(Screen.autorotateToPortrait || Screen.autorotateToPortraitUpsideDown);
            // Unity's == on objects is true for a destroyed component, so this checks that the
            // helper removed itself.
            Assert.True(helper == null);

            new GameObject("Orientation").AddComponent<OrientationHelper>().IsPortrait = true;
            Player.Frame();

            Assert.True(Screen.autorotateToPortrait && Screen.autorotateToPortraitUpsideDown);
            Assert.False(Screen.autorotateToLandscapeLeft || Screen.autorotateToLandscapeRight);
        }

        [Fact]
        public void MyPlayerPrefsModifyStartsFromANewValueAndLastsAcrossLaunches()
        {
            Play.Start(server: false);
            Assert.Null(MyPlayerPrefs.BookData.Get());

            // Modify on an empty pref starts from a new value whose version map is ready to fill,
            // then stores it.
            MyPlayerPrefs.BookData.Modify(p => p.BookVersions[3] = 7);
            MyPlayerPrefs.BookData.Modify(p => p.SelectedBook = 3);
            Play.Relaunch();

            var data = MyPlayerPrefs.BookData.Get();
            Assert.Equal(3, data.SelectedBook);
            Assert.Equal(7, data.BookVersions[3]);
        }

        [Fact]
        public void ComponentExtensionsSearchSelfThenChildren()
        {
            Play.Start(server: false);
            var root = new GameObject("Root").AddComponent<MeshRenderer>();
            var child = new GameObject("Child").AddComponent<MeshRenderer>();
            child.transform.SetParent(root.transform);
            var bare = new GameObject("Bare").AddComponent<Light>();

            // The root appears twice: once for itself and once from the children search, which
            // includes the object itself. The test pins this order.
            Assert.Equal(new[] { root, root, child }, root.GetComponentsInChildrenAndSelf<MeshRenderer>().ToArray());
            Assert.Same(root, root.GetComponentInChildrenAndSelf<MeshRenderer>());
            Assert.Null(bare.GetComponentInChildrenAndSelf<MeshRenderer>());
        }

        [Fact]
        public void ClockTurnsTheBigHandSixTimesAsFastAsTheSmallOne()
        {
            Play.Start(server: false);
            var clock = Scenes.Bind(new GameObject("Clock").AddComponent<ClockAnimationUIController>());

            Player.RunFor(1);

            float big = clock.Img_HandBig.rectTransform.localEulerAngles.z, small = clock.Img_HandSmall.rectTransform.localEulerAngles.z;
            Assert.InRange(90 - big, 20, 60);
            // After one second the big hand has turned 20 to 60 degrees from 90, six times the
            // small hand's turn to one decimal place.
            Assert.Equal(6, (90 - big) / (90 - small), 1);
        }
    }
}
