// The stand-in player starts the built game; pointer input read once per frame; damage kinds through Combatant.ApplyDamage.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Bradaza.Tests.Game
{
    [Collection("Game"), TestCaseOrderer("Bradaza.Tests.Game.StepOrderer", "Bradaza.Tests")]
    public sealed partial class GameTests
    {
        readonly GameHost game;
        /// <summary>
        /// The GameHost comes from the "Game" collection fixture, so every test in this class
        /// shares one booted game.
        /// </summary>
        public GameTests(GameHost game) { this.game = game; }

        [Fact, Step(0)]
        public void PlayerStartsTheBuiltGameWithoutException()
        {
            // The output folder ends in bin/<config>/net10.0, so its parent's name is the build
            // configuration. The walk up stops at the folder holding Bradaza.sln.
            var output = new DirectoryInfo(AppContext.BaseDirectory); string config = output.Parent.Name; var root = output;
            while (!File.Exists(Path.Combine(root.FullName, "Bradaza.sln"))) root = root.Parent;
            string bin = Path.Combine("bin", config, "net10.0");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = root.FullName };
            // Runs dotnet on the player assembly, passing it the game assembly built in the same
            // configuration and an 8-second run time.
            foreach (var a in new[] { Path.Combine("stubs", "UnityPlayer", bin, "UnityPlayer.dll"), Path.Combine("001_Assets", bin, "Assembly-CSharp.dll"), "--seconds", "8" }) start.ArgumentList.Add(a);
            using var player = Process.Start(start);
            // Output is read to the end before waiting for exit, so the child process cannot block
            // on a full output pipe.
            string log = player.StandardOutput.ReadToEnd();                                              // the game's log; a failed boot exits 1
            // Gives the player at most 120 000 ms (two minutes) to exit, then requires exit code
            // 0.
            Assert.True(player.WaitForExit(120_000));
            Assert.Equal(0, player.ExitCode);
            // The log must contain no exception, the intro's completion line, and the R34 launcher
            // status line.
            Assert.DoesNotContain("[Exception]", log);
            Assert.Contains("[BRADAZA R76.20.32 INTRO] TALMELIX Games introsu tamamlandı.", log);
            Assert.Contains("[BRADAZA R34] Bu başlatıcı bağlantısı Windows içindir.", log);
        }

        [Fact, Step(15)]
        public void PointerIsReadOncePerFrameWithUiBlockingAndSuppression()
        {
            // The press at (1700, 300) is applied, then one frame is stepped so the utility
            // samples it.
            UnityHostInput.PointerMove(1700, 300); UnityHostInput.PointerButton(0, true); PlayerLoopHost.Step();
            Assert.True(BradazaPointerUtility.PrimaryPressed && BradazaPointerUtility.PrimaryPressed);   // read again in its frame: still seen
            Assert.Equal(new Vector2(1700, 300), BradazaPointerUtility.PrimaryPosition);
            Assert.True(BradazaPointerUtility.TryGetPointer(out var at) && at == new Vector2(1700, 300));
            PlayerLoopHost.Step();
            Assert.False(BradazaPointerUtility.PrimaryPressed);                                          // held, not pressed again
            UnityHostInput.PointerButton(0, false); PlayerLoopHost.Step();

            BradazaPointerUtility.SuppressClicks();                                                      // the click that opened a UI: this and the next frame
            UnityHostInput.PointerButton(0, true); PlayerLoopHost.Step();
            // On the first frame after SuppressClicks, a fresh press is reported as suppressed and
            // not pressed.
            Assert.True(BradazaPointerUtility.InputSuppressed); Assert.False(BradazaPointerUtility.PrimaryPressed);
            UnityHostInput.PointerButton(0, false); PlayerLoopHost.Step();
            // The release frame is the second suppressed frame. The press on the third frame is
            // seen again and suppression has ended.
            UnityHostInput.PointerButton(0, true); PlayerLoopHost.Step();
            Assert.False(BradazaPointerUtility.InputSuppressed); Assert.True(BradazaPointerUtility.PrimaryPressed);
            UnityHostInput.PointerButton(0, false); PlayerLoopHost.Step();

            var canvas = new GameObject("GT_Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            try
            {
                // The very high sorting order keeps this canvas on top of any canvas the game has
                // open.
                canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay; canvas.GetComponent<Canvas>().sortingOrder = 30000;
                var panel = (RectTransform)new GameObject("GT_Panel", typeof(RectTransform)).transform; panel.SetParent(canvas.transform, false);
                // With anchors and pivot at the bottom-left, the panel covers x 1500–1700 and y
                // 700–800. So (1600, 750) is inside it and (1450, 750) lies just to its left.
                panel.anchorMin = panel.anchorMax = panel.pivot = Vector2.zero; panel.anchoredPosition = new Vector2(1500, 700); panel.sizeDelta = new Vector2(200, 100);
                // One frame is stepped so the new Image is in place before raycasts are made.
                var image = panel.gameObject.AddComponent<Image>(); PlayerLoopHost.Step();
                // LastUiBlocker reports the name of the object that blocked the pointer.
                Assert.True(BradazaPointerUtility.IsOverUi(new Vector2(1600, 750))); Assert.Equal("GT_Panel", BradazaPointerUtility.LastUiBlocker);
                Assert.False(BradazaPointerUtility.IsOverUi(new Vector2(1450, 750)));
                // With raycastTarget off, the same point is no longer over UI, so only raycast
                // targets block.
                image.raycastTarget = false;
                Assert.False(BradazaPointerUtility.IsOverUi(new Vector2(1600, 750)));
            }
            finally { UnityEngine.Object.Destroy(canvas); PlayerLoopHost.Step(); }
        }

        [Fact, Step(16)]
        public void DamageKindAliasesLandAsTheirDeclaredKindAgainstEachDefenceClass()
        {
            var body = new GameObject("GT_Target"); var target = body.AddComponent<Combatant>();
            try
            {
                target.SetEquipmentBonusesR36(0, 0, 1000, 0);                                            // 1001 hp, no armour, no source-balance profile (no stats)
                // The handler records the kind each hit arrived as, after any alias was mapped.
                BradazaDamageKind seen = BradazaDamageKind.Auto; target.Damaged += (_, hit) => seen = hit.Kind;
                // Each row gives the defence class, the kind sent, the kind it must land as, and
                // the health lost from a 100-damage hit. For example, Fire against Wood lands as
                // Flame and takes 250, while Fire against Normal takes 100.
                foreach (var (defence, kind, declared, taken) in new[] {
                    (BradazaDefenseClassR11.Wood, BradazaDamageKind.Fire, BradazaDamageKind.Flame, 250f), (BradazaDefenseClassR11.Tree, BradazaDamageKind.Frost, BradazaDamageKind.Ice, 75f),
                    (BradazaDefenseClassR11.Wood, BradazaDamageKind.Physical, BradazaDamageKind.Hero, 80f), (BradazaDefenseClassR11.Wood, BradazaDamageKind.Bow, BradazaDamageKind.HeroRanged, 60f),
                    (BradazaDefenseClassR11.Stone, BradazaDamageKind.Explosion, BradazaDamageKind.Flame, 50f), (BradazaDefenseClassR11.Stone, BradazaDamageKind.AreaSuppression, BradazaDamageKind.Siege, 150f),
                    (BradazaDefenseClassR11.Undead, BradazaDamageKind.PlayerFrost, BradazaDamageKind.Ice, 50f), (BradazaDefenseClassR11.Normal, BradazaDamageKind.Fire, BradazaDamageKind.Flame, 100f) })
                {
                    // Health is restored before every hit, so each row measures its own loss from
                    // full health.
                    target.SetDefenseClass(defence); target.RestoreFullHealth(); float before = target.CurrentHealth;
                    target.ApplyDamage(new DamageInfo(null, 100f, Vector3.zero, kind));
                    Assert.Equal(declared, seen);
                    // Health lost is compared to two decimal places.
                    Assert.Equal(taken, before - target.CurrentHealth, 2);
                }
                target.SetEquipmentBonusesR36(100, 0, 1000, 0); target.ApplyWeakness(.5f, .5f);          // a weakness outlives the body being switched off and on
                // The 100-point attack bonus with a weakness of 0.5 reads as 50.
                Assert.Equal(50f, target.AttackDamage, 2);
                body.SetActive(false); body.SetActive(true); game.Frames(1f);
                // After switching the body off and on and one second of frames, attack damage
                // reads 100 again.
                Assert.Equal(100f, target.AttackDamage, 2);
            }
            finally { UnityEngine.Object.Destroy(body); }
        }
    }
}
