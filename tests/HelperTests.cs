/*
 * Checks helpers and configuration types that need no server. It covers the scaling, padding and
 * combined sizes of the video resolution helper, the command lines built from push configurations,
 * the reuse rules of the message pool, and the message tags the initializer registers.
 * VideoResolutionHelper.Instance and MessagePool are process-wide, so each test sets its input
 * first, and the pool tests restore the pool with Initialize(null) in finally blocks. The
 * registration test loads the assemblies into a collectible load context, so what it registers
 * stays out of the copies the other tests use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Common.Terminal.LiveVideos;
using Alsaren.vCloud.Protocol.Messages.Login;
using Alsaren.vCloud.Push.Configuration;
using Xunit;

namespace Alsaren.vCloud.Common.Terminal.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ResolutionsFollowTheCommentedExample()
        {
            var helper = VideoResolutionHelper.Instance;
            // Worked example with a 2560x1440 terminal and a 640x480 camera. The 900 height limit
            // gives a rate of 900/1440 = 0.625, so the terminal becomes 1600x900, and the combined
            // size is 1600 + 640 = 2240 wide by 900 high.
            helper.SetOriginalResolutions(2560, 1440, 640, 480, true);

            foreach (var isRtc in new[] { true, false })
            {
                helper.GetTerminalResolution(isRtc, out var width, out var height);
                helper.GetTerminalRate(isRtc, out var widthRate, out var heightRate);
                Assert.Equal((1600, 900, 0.625f, 0.625f), (width, height, widthRate, heightRate));
            }

            helper.GetCombineSize(false, out var combinedWidth, out var combinedHeight);
            Assert.Equal((2240, 900), (combinedWidth, combinedHeight));
        }

        // Height limit 900 with a camera, 1080 without; widths padded to 16; heights kept even.
        [Theory]
        [InlineData(2560, 1440, 640, 480, false, 1920, 1080, 2560, 1080)]
        [InlineData(1920, 1200, 640, 480, true, 1440, 900, 2080, 900)]
        [InlineData(1366, 1000, 640, 480, true, 1232, 900, 1872, 900)]
        [InlineData(1366, 768, 640, 480, true, 1376, 772, 2016, 772)]
        [InlineData(1000, 701, 1280, 720, true, 1008, 706, 2288, 720)]
        public void TerminalIsScaledPaddedAndCombinedWithTheCamera(int tw, int th, int cw, int ch, bool camera,
            int width, int height, int combinedWidth, int combinedHeight)
        {
            // Across the rows, the combined width is terminal width plus camera width, and the
            // combined height is the larger of the two heights. For example, the last row gives
            // 1008 + 1280 = 2288 and max(706, 720) = 720. The third row scales 1366 by 900/1000 to
            // 1229.4 and pads it to 1232. The fourth row is under the height limit, yet padding
            // 1366 to 1376 also raises 768 to 772.
            var helper = VideoResolutionHelper.Instance;
            helper.SetOriginalResolutions(tw, th, cw, ch, camera);

            foreach (var isRtc in new[] { true, false })
            {
                // RTC and non-RTC calls give the same sizes here, and the camera size is passed
                // through unchanged.
                Assert.Equal((width, height), (helper.GetTerminalWidth(isRtc), helper.GetTerminalHeight(isRtc)));
                Assert.Equal((cw, ch), (helper.GetCameraWidth(isRtc), helper.GetCameraHeight(isRtc)));
                helper.GetTerminalRate(isRtc, out var widthRate, out var heightRate);
                // A rate is the scaled size over the original size, compared to 4 decimal places,
                // for example 1232/1366 for the third row.
                Assert.Equal(width * 1f / tw, widthRate, 4);
                Assert.Equal(height * 1f / th, heightRate, 4);
                helper.GetCameraRate(isRtc, out widthRate, out heightRate);
                Assert.Equal((1f, 1f), (widthRate, heightRate));
            }

            helper.GetCombineSize(false, out var w, out var h);
            Assert.Equal((combinedWidth, combinedHeight), (w, h));
            // With true, the combined size is 1920x1080 for every row.
            helper.GetCombineSize(true, out w, out h);
            Assert.Equal((1920, 1080), (w, h));
        }

        [Fact]
        public void PushConfigurationsBuildTheCommandLines()
        {
            // The current process id appears as /p:pid in both expected lines.
            var pid = Environment.ProcessId;
            var screen = new ScreenPushConfiguration(ResolutionMode.P720, "screen 1", "mic 1", "/logs/push", true)
            {
                PushUrl = "rtmp://localhost:9090/live/r1",
                ShouldPushData = true
            };
            // The expected text fixes the order and quoting of every argument. The camera form
            // below differs: /p:irm comes before /p:adp, and there is a double space before
            // /p:pid.
            Assert.Equal($"\"rtmp://localhost:9090/live/r1\" /p:plp=\"/logs/push\" /p:m=Screen /p:vdp=\"screen 1\" /p:adp=\"mic 1\" /p:irm=\"P720\" /p:pid={pid} /p:epi=True /p:spi=False /p:spd=True",
                screen.ToArguments());

            var camera = new CameraPushConfiguration("usb camera", ResolutionMode.P1080) { PushUrl = "rtmp://localhost:9090/live/r2" };
            Assert.Equal($"\"rtmp://localhost:9090/live/r2\" /p:plp=\"\" /p:m=Camera /p:vdp=\"usb camera\" /p:irm=\"P1080\" /p:adp=\"\"  /p:pid={pid} /p:epi=False /p:spi=False /p:spd=False",
                camera.ToArguments());

            // The three constructor values are printed in order, joined by semicolons.
            Assert.Equal("30;1080;1920", new DeviceResolution(30, 1080, 1920).ToString());
        }

        [Fact]
        public void PoolReusesADisposedMessageOnlyUnderAnEnabledConfig()
        {
            try
            {
                var config = new TerminalMessagePoolConfig();
                config.SetEnabled(true);
                config.SetMaximumMessageOfEachType(1);
                // Reuse happens only under an enabled config that allows one message per type. A
                // null config and a disabled config both hand out a new instance.
                Assert.True(ReusesOne(config));
                Assert.False(ReusesOne(null));
                Assert.False(ReusesOne(new TerminalMessagePoolConfig(false, 5, null)));
            }
            finally
            {
                MessagePool.Initialize(null);
            }
        }

        [Fact]
        public void PoolKeepsTheFirstCustomCountOfAType()
        {
            try
            {
                var config = new TerminalMessagePoolConfig(true, 1, null);
                // The second count for the same type does not replace the first, so LogoffResult
                // keeps 2 over the default of 1. Of three disposed messages, exactly two come
                // back.
                config.AddCustomMessageCount(nameof(LogoffResult), 2);
                config.AddCustomMessageCount(nameof(LogoffResult), 0);
                MessagePool.Initialize(config);

                var disposed = Enumerable.Range(0, 3).Select(i => MessagePool.GetMessage<LogoffResult>()).ToList();
                disposed.ForEach(m => m.Dispose());
                var taken = Enumerable.Range(0, 3).Select(i => MessagePool.GetMessage<LogoffResult>()).ToList();
                Assert.Equal(2, taken.Count(disposed.Contains));
            }
            finally
            {
                MessagePool.Initialize(null);
            }
        }

        /// <summary>
        /// Disposes one LoginResult, then takes another and returns whether the same instance came
        /// back. Either way the field set before Dispose must read null again.
        /// </summary>
        private static bool ReusesOne(TerminalMessagePoolConfig config)
        {
            MessagePool.Initialize(config);
            var first = MessagePool.GetMessage<LoginResult>();
            first.AccountSessionId = "session";
            first.Dispose();
            var second = MessagePool.GetMessage<LoginResult>();
            Assert.Null(second.AccountSessionId);
            return ReferenceEquals(first, second);
        }

        // The tags are static and the stand-in registers them all, so this loads a fresh copy.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InitializeRegistersWhatATerminalReceives(bool test)
        {
            var context = new FreshContext();
            try
            {
                // Initialize and MessageTags.Find are both reached by reflection on this context's
                // copies, so the check sees only what this one call registered.
                var library = context.LoadFromAssemblyName(typeof(vCloudTerminalInitializer).Assembly.GetName());
                library.GetType(typeof(vCloudTerminalInitializer).FullName).GetMethod("Initialize").Invoke(null, new object[] { test });
                var find = context.LoadFromAssemblyName(typeof(MessageTags).Assembly.GetName()).GetType(typeof(MessageTags).FullName).GetMethod("Find");
                bool Registered(string tag) => find.Invoke(null, new object[] { tag }) != null;

                Assert.True(Registered("Alsaren.vCloud.Protocol.Messages.Login.LoginResult"));
                Assert.True(Registered("Alsaren.vCloud.Protocol.Messages.Client.Live.StartLiveNotification"));
                Assert.True(Registered("Alsaren.IUS.Common.Network.Transfer.ResultMessage"));
                // The test flag alone decides whether the add-terminal-account request is
                // registered.
                Assert.Equal(test, Registered("Alsaren.vCloud.Protocol.Messages.Client.AssignTerminal.AddTerminalAccountRequest"));
            }
            finally
            {
                // Unloading the collectible context discards the static tag registrations made in
                // it.
                context.Unload();
            }
        }

        /// <summary>
        /// Collectible context that loads from the test output folder only the assemblies whose
        /// names start with the prefix checked in Load. Returning null for any other assembly
        /// defers to the default context, so shared framework types keep one identity.
        /// </summary>
        private sealed class FreshContext : AssemblyLoadContext
        {
            public FreshContext() : base(true)
            {
            }

            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return name.Name.StartsWith("Alsaren.vCloud.", StringComparison.Ordinal) && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
