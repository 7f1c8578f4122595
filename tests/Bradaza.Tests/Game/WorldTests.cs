// The hero walks on a Terrain ground as the world scene holds it ("Main Camera" with IsometricCameraController, "Bradaza_Player" with
// CharacterController and PlayerMotor): W held by host input, then a right-click move order on the terrain.
// The 4v4 scoreboard (Tab) on a map object as the editor's map prefab holds it (map, match, practice), started as the 4v4 travel starts it.
using System.Linq;
using Bradaza.CameraSystem;
using Bradaza.Combat;
using Bradaza.Moba.R76;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Bradaza.Tests.Game
{
    public sealed partial class GameTests
    {
        /// <summary>
        /// Builds a 64 by 64 m hill terrain centred on the origin, holds W for one second, then
        /// gives a right-click move order about 6.4 m away. After landing, after walking and after
        /// arriving, the hero's feet must be within 2 cm of the terrain surface.
        /// </summary>
        [Fact, Step(30)]
        public void HeroWalksOnTheTerrainWithWAndToARightClickedPoint()
        {
            // Resolution 65 gives 65 by 65 height samples over 64 m, so one sample per metre;
            // heights are fractions of the 20 m vertical size.
            var data = new TerrainData { heightmapResolution = 65, size = new Vector3(64, 20, 64) }; var heights = new float[65, 65];
            // Base 0.2 is 4 m; the sine adds up to ±0.8 m and the cosine up to ±0.6 m, so the
            // ground lies between about 2.6 and 5.4 m.
            for (int y = 0; y < 65; y++) for (int x = 0; x < 65; x++) heights[y, x] = .2f + .04f * Mathf.Sin(x * .3f) + .03f * Mathf.Cos(y * .25f);
            data.SetHeights(0, 0, heights);
            // The terrain's corner sits at -32, -32, so the origin where the hero starts is the
            // middle of the map.
            var ground = new GameObject("Terrain", typeof(Terrain), typeof(TerrainCollider)); ground.transform.position = new Vector3(-32, 0, -32);
            // The renderer's terrain and the collider share one TerrainData, so SampleHeight and
            // physics contact see the same surface.
            var terrain = ground.GetComponent<Terrain>(); terrain.terrainData = ground.GetComponent<TerrainCollider>().terrainData = data;
            // The MainCamera tag is what lets Camera.main find this camera when the click point is
            // projected.
            var view = new GameObject("Main Camera", typeof(Camera), typeof(IsometricCameraController)) { tag = "MainCamera" };
            // The hero starts 0.5 m above the sampled ground, so the first half second must drop
            // it onto the terrain.
            var hero = new GameObject("Bradaza_Player") { tag = "Player" }; hero.transform.position = new Vector3(0, terrain.SampleHeight(Vector3.zero) + .5f, 0);
            hero.AddComponent<CharacterController>().center = Vector3.up; var motor = hero.AddComponent<PlayerMotor>();
            // Gap between the hero's pivot and the terrain height under it; zero means the hero
            // stands on the ground.
            float AboveGround() => hero.transform.position.y - terrain.SampleHeight(hero.transform.position);
            try
            {
                game.Frames(.5f);                                                                        // lands; the camera takes the player
                // The camera looks down at the scene, so its forward is flattened onto the
                // horizontal plane and normalised before W's progress is measured along it.
                var start = hero.transform.position; var forward = Vector3.ProjectOnPlane(view.transform.forward, Vector3.up).normalized;
                Assert.InRange(AboveGround(), -.02f, .02f);
                // The extra Step after KeyUp lets the release take effect before the position is
                // read.
                UnityHostInput.KeyDown("W"); game.Frames(1f); UnityHostInput.KeyUp("W"); PlayerLoopHost.Step();
                Assert.InRange(Vector3.Dot(hero.transform.position - start, forward), 3.5f, 4.5f);       // 5 m/s x 0.82, over the hills
                Assert.InRange(AboveGround(), -.02f, .02f);

                // The target's height is set to the terrain under it, so its screen point lands on
                // the surface.
                var target = hero.transform.position + new Vector3(5, 0, -4); target.y = terrain.SampleHeight(target);
                var screen = Camera.main.WorldToScreenPoint(target);
                // Button 1 is the right mouse button; press and release each get their own Step so
                // both are handled.
                UnityHostInput.PointerMove(screen.x, screen.y); UnityHostInput.PointerButton(1, true); PlayerLoopHost.Step();
                UnityHostInput.PointerButton(1, false); PlayerLoopHost.Step();
                // On failure the pointer utility's last result is shown.
                Assert.True(motor.HasDestination, Bradaza.Core.BradazaPointerUtility.LastResult);
                // Steps until the motor drops its destination, with a limit of 10.
                Assert.True(game.StepUntil(() => !motor.HasDestination, 10));
                // Only horizontal distance is checked: the end must be within 0.3 m of the target
                // in x and z.
                var end = hero.transform.position; Assert.InRange(new Vector2(end.x - target.x, end.z - target.z).magnitude, 0, .3f);
                Assert.InRange(AboveGround(), -.02f, .02f);
            }
            finally { Object.Destroy(ground); Object.Destroy(view); Object.Destroy(hero); PlayerLoopHost.Step(); }
        }

        /// <summary>
        /// Starts a 4v4 match on a map object, presses Tab, and expects an active "Skorlar" panel
        /// with its heading and no new exception lines in the log.
        /// </summary>
        [Fact, Step(31)]
        public void TabShowsThe4v4Scoreboard()
        {
            var hero = new GameObject("Bradaza_Player", typeof(Combatant)) { tag = "Player" };
            var map = new GameObject("R76_Uc_Koridor_Orman_Haritasi", typeof(BradazaMobaMapR76), typeof(BradazaMobaMatchR765), typeof(BradazaMobaPracticeR768));
            try
            {
                map.GetComponent<BradazaMobaMatchR765>().Initialize(map.GetComponent<BradazaMobaMapR76>(), hero.GetComponent<Combatant>());
                // Log entries already present are skipped at the final check, so only lines
                // written during this test count.
                int logged = game.Log.Length; PlayerLoopHost.Step();
                // Tab is held for a single Step, then half a second of frames lets the panel
                // appear.
                UnityHostInput.KeyDown("Tab"); PlayerLoopHost.Step(); UnityHostInput.KeyUp("Tab"); game.Frames(.5f);
                // Inactive children are included in the search; Single throws unless exactly one
                // child has this name.
                var scores = map.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Skorlar").gameObject;
                Assert.True(scores.activeSelf);
                Assert.Contains(scores.GetComponentsInChildren<Text>(), t => t.text == "4v4 SKOR TABLOSU");
                // Only log lines added since the match started are checked for ones that begin
                // with "Exception".
                Assert.DoesNotContain(game.Log.Skip(logged), l => l.StartsWith("Exception"));
            }
            finally { Object.Destroy(map); Object.Destroy(hero); PlayerLoopHost.Step(); }
        }
    }
}
