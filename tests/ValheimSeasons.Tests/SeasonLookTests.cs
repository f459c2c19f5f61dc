/*
 * Tests seasonal looks: warm-painted leaves in fall, whitened ground and moss in winter, and
 * pieces and grey textures left untouched. It also covers the vegetation stage after time skips
 * and repainting past a broken cache file. Painting runs over frames and worker threads, so tests
 * poll with TestHost.Until instead of checking right after a season command.
 * SeasonPainter.SourceOf leads a painted texture back to the texture it was painted from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace ValheimSeasons.Tests
{
    /// <summary>Ground colour and vegetation textures through the seasons.</summary>
    public class SeasonLookTests
    {
        /// <summary>
        /// Painted textures are saved here as .gsc files, named after the source texture and the
        /// season.
        /// </summary>
        private static readonly string Cache = Path.Combine(TestHost.ConfigDir, "ValheimSeasons", "cache");

        // Mean of red minus green over the opaque pixels: above 0 is warm (red over green).
        private static float Warmth(Texture tex) =>
            (float)((Texture2D)tex).GetPixels32().Where(p => p.a > 128).Average(p => p.r - p.g);

        /// <summary>
        /// The tile whose heightmap sits at (0, 35, 0) is the one the test reads; its first vertex
        /// colour stands for its ground.
        /// </summary>
        private static Color32 MeadowsGround() =>
            Heightmap.GetAllHeightmaps().First(h => h.transform.position == new Vector3(0, 35, 0)).m_colors[0];

        // Sets fall and returns beech_leaf's texture once the fall one (painted from the original) is on.
        private static Texture PaintedForFall()
        {
            Material leaf = TestHost.Mat("beech_leaf");
            Texture original = SeasonPainter.SourceOf(leaf.mainTexture);
            TestHost.Type("season set fall");
            TestHost.Until(() => leaf.mainTexture.name.ToLowerInvariant().EndsWith("_fall"));
            // The fall texture is painted from the same source as before, not from a texture
            // already painted.
            Assert.Same(original, SeasonPainter.SourceOf(leaf.mainTexture));
            return leaf.mainTexture;
        }

        [Fact]
        public void FallPaintsTheLeavesWarmAndClosingTheWorldPutsThemBack()
        {
            TestHost.NewWorld();
            Texture original = SeasonPainter.SourceOf(TestHost.Mat("beech_leaf").mainTexture);
            Assert.True(Warmth(original) < 0);
            Assert.True(Warmth(PaintedForFall()) > 0);
            Material leaf = TestHost.Mat("beech_leaf");
            Host.StopWorld();
            // Stopping the world puts the very source texture object back on the material.
            Assert.Same(original, leaf.mainTexture);
        }

        [Fact]
        public void WinterWhitensTheGroundAndTheMossUnlessSeasonalTerrainIsOff()
        {
            TestHost.NewWorld();
            TestHost.Type("season set winter");
            Color32 mountain = Heightmap.GetBiomeColor(Heightmap.Biome.Mountain);
            // In winter, meadow ground takes the Mountain biome's colour.
            TestHost.Until(() => MeadowsGround().Equals(mountain));
            TestHost.Until(() => SeasonPainter.IsSnowTile(TestHost.Mat("rock1_moss").GetTexture("_MossTex")));
            Plugin.SeasonalTerrain.Value = false;
            try
            {
                // With seasonal terrain off, the ground goes back to the plain meadow colour the
                // test expects.
                TestHost.Until(() => MeadowsGround().Equals(new Color32(90, 140, 50, 255)));
            }
            finally { Plugin.SeasonalTerrain.Value = true; }
        }

        [Fact]
        public void PiecesAndGreyTexturesAreLeftAsTheyAre()
        {
            TestHost.NewWorld();
            // The piece's material, put on the list with a leaf texture, would be painted but for its protection.
            Material wall = TestHost.Mat("woodwall");
            Texture green = SeasonPainter.SourceOf(TestHost.Mat("beech_leaf").mainTexture);
            // The wall gets the green leaf source texture, so only its protection as a piece keeps
            // it from being painted.
            wall.mainTexture = green;
            // A flat grey 64 x 64 texture on a leaf-named vegetation material checks that grey
            // textures are not painted.
            var grey = new Texture2D(64, 64) { name = "grey_leaf_d" };
            grey.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 128, 255), 64 * 64).ToArray());
            var greyLeaf = new Material(Shader.Find("Custom/Vegetation")) { name = "beech_leaf_small", mainTexture = grey };
            string list = Plugin.Materials.Value;
            Plugin.Materials.Value = list + ", woodwall";
            TextWriter was = System.Console.Out;
            var log = new StringWriter();
            try
            {
                // Console output is captured because the test waits for the plugin's log lines and
                // counts them.
                System.Console.SetOut(log);
                TestHost.Type("season set fall");
                // The pass has looked at every material once the plugin logs the world's season.
                TestHost.Until(() => log.ToString().Contains("Mundo em Fall"));
                Assert.True(TestHost.Mat("beech_leaf").mainTexture.name.ToLowerInvariant().EndsWith("_fall"));
                Assert.Same(grey, greyLeaf.mainTexture);
                Assert.Same(green, wall.mainTexture);
                // The one mossy rock material counts once.
                Assert.Contains("1 pedra(s) com musgo trocado", log.ToString());
                // The piece's colour is left white, not tinted.
                Assert.Equal(Color.white, wall.color);
            }
            finally
            {
                // The console and the material list are restored even if an assertion fails.
                System.Console.SetOut(was);
                Plugin.Materials.Value = list;
                UnityEngine.Object.Destroy(greyLeaf);
            }
        }

        [Fact]
        public void AfterATimeSkipTheNewStageComesByDayButAnOrdinaryOneWaitsForNight()
        {
            TestHost.NewWorld();
            TestHost.Type("devcommands");
            TestHost.Type("tod 0.5");
            TestHost.Type("skiptime 12600", 6f);
            // Skipping 12600 s at midday brings the new stage 2 in daylight.
            Assert.Equal(2, SeasonPhase.WantedVegStage);
            // Back to stage 1 at once, then a step of under 120 s into stage 2 by day waits.
            TestHost.Type("tod 0.45", 6f);
            Assert.Equal(1, SeasonPhase.WantedVegStage);
            TestHost.Type("skiptime 100", 6f);
            // A 100 s step, under 120 s, does not move to stage 2 by day; it stays at 1.
            Assert.Equal(1, SeasonPhase.WantedVegStage);
        }

        [Fact]
        public void ABrokenCacheFileIsPaintedAgain()
        {
            TestHost.NewWorld();
            PaintedForFall();
            // Writing the cache file happens in the background, so the test waits until one
            // exists.
            TestHost.Until(() => Directory.GetFiles(Cache, "beech_leaf_d_Fall_*.gsc").Length > 0);
            string file = Directory.GetFiles(Cache, "beech_leaf_d_Fall_*.gsc")[0];
            // The file is overwritten with text that is not a texture.
            File.WriteAllText(file, "not a texture, not a texture, not a texture");
            TestHost.NewWorld();
            // The next world reads the broken file, paints again, and the leaves still come out
            // warm.
            Assert.True(Warmth(PaintedForFall()) > 0);
        }
    }
}
