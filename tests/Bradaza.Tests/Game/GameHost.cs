// The game booted once through its own start (PlayerLoopHost.Boot on the test output folder, where the game project brings Resources/ and BuildScenes.txt), shared by
// every game test: one collection run alone, tests in [Step] order (the menu test signs in and enters the world; the save test returns from it).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Bradaza.MainMenu;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Bradaza.Tests.Game
{
    /// <summary>
    /// The game loop and its scenes are shared by the whole process, so this collection never runs
    /// beside other tests.
    /// </summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection : ICollectionFixture<GameHost> { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class StepAttribute : Attribute { public StepAttribute(int order) { } }

    public sealed class StepOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// A test without [Step] gets 0 from FirstOrDefault and sorts with Step(0). OrderBy is
        /// stable, so equal numbers keep their discovery order.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.GetCustomAttributes(typeof(StepAttribute).AssemblyQualifiedName).Select(a => (int)a.GetConstructorArguments().First()).FirstOrDefault());
    }

    public sealed class GameHost : IDisposable
    {
        public const string Api = "https://accounts.example/bradaza_api/", GameServer = "https://game-server.example/bradaza_api/";
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        readonly List<string> log = new List<string>();

        public GameHost()
        {
            // The log event can fire on any thread, so every read and write of the list takes the
            // same lock. It is hooked before Boot so boot messages are kept.
            Application.logMessageReceivedThreaded += (message, stack, type) => { lock (log) log.Add(type + ": " + message); };
            PlayerLoopHost.Boot(typeof(BradazaMainMenuR34).Assembly, AppContext.BaseDirectory);
        }

        public string[] Log { get { lock (log) return log.ToArray(); } }

        /// <summary>
        /// The step count is ceil(seconds / FrameStep): with a step of 0.02, 6 s gives 300 steps.
        /// Zero or negative seconds steps nothing.
        /// </summary>
        public void Frames(float seconds) { for (int i = 0; i < Mathf.CeilToInt(seconds / PlayerLoopHost.FrameStep); i++) PlayerLoopHost.Step(); }

        /// <summary>Runs frames until done() (pacing to the clock while a web request is in flight); false after the time limit.</summary>
        public bool StepUntil(Func<bool> done, double realSeconds = 20)
        {
            var clock = Stopwatch.StartNew();
            // done() is tested before the clock, so a condition already true returns true without
            // a frame. The short sleep while a request is in flight lets real replies arrive
            // instead of frames racing ahead.
            while (!done()) { if (clock.Elapsed.TotalSeconds > realSeconds) return false; PlayerLoopHost.Step(); if (PlayerLoopHost.WaitingOnNetwork) Thread.Sleep(2); }
            return true;
        }

        /// <summary>A new account at the stand-in (unique name per run); returns its session token.</summary>
        public static string Register(out string name)
        {
            // Sixteen hex digits of a new GUID keep the name unique across runs.
            name = "gt_" + Guid.NewGuid().ToString("N").Substring(0, 16);
            return Post(Api + "register.php", new { email = name + "@test.example", username = name, password = "parola123" }).GetProperty("token").GetString();
        }

        /// <summary>A left click by host input at the centre of a screen-space UI rect, then one more frame.</summary>
        public void Click(RectTransform rect)
        {
            // Corners 0 and 2 are opposite corners of the rect, so their midpoint is its centre.
            // In a screen-space overlay, world coordinates are pixels.
            var corners = new Vector3[4]; rect.GetWorldCorners(corners); var centre = (corners[0] + corners[2]) / 2f;
            UnityHostInput.PointerMove(centre.x, centre.y); UnityHostInput.PointerButton(0, true); PlayerLoopHost.Step();
            // Press and release fall in separate frames, so the UI sees a down and then an up.
            UnityHostInput.PointerButton(0, false); PlayerLoopHost.Step();
        }

        public static JsonElement Post(string url, object body, string bearer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
            if (bearer != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            using var reply = http.Send(request);
            // The reply body is parsed whatever its status. Clone detaches the element from the
            // JsonDocument.
            return JsonDocument.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.Clone();
        }

        /// <summary>
        /// Runs once, after every test in the collection.
        /// </summary>
        public void Dispose() => PlayerLoopHost.Shutdown();
    }
}
