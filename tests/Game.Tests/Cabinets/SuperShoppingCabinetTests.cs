/*
 * Builds a Super Shopping cabinet by hand and checks what it draws. SuperShoppingRig creates the
 * cabinet prefab with a screen RawImage, a small sky texture, five colours and a track, and sets
 * the game's private fields through CabinetKit.Set. After CabinetSeat.Place it reads every
 * reference back from the returned root. Its helpers read the game's state fields and classify
 * pixels of the texture the game draws into. The test seats a player, checks the 128×128 frame
 * (road rows below the horizon, sky above), that only the seated player's axis drives, that the
 * second node bends the road, and that distance wraps at the 300-unit end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rewired;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// The Super Shopping cabinet, built as its scene holds it: the cabinet on the seat, the
    /// game (hidden until started) with its screen image, sky texture, colours and track.
    /// </summary>
    public sealed class SuperShoppingRig
    {
        /// <summary>
        /// 4 × 8 gives 32 sky pixels, each told apart by its red channel.
        /// </summary>
        public const int SkyWidth = 4;
        public const int SkyHeight = 8;
        /// <summary>
        /// The first display row (counting from the bottom) that the test expects to show sky.
        /// </summary>
        public const int Horizon = 85;

        /// <summary>
        /// All five colours differ, so Row can tell road, kerb and grass apart exactly.
        /// </summary>
        public static readonly Color32 Road = new Color32(80, 80, 80, 255);
        public static readonly Color32 Grass = new Color32(0, 200, 0, 255);
        // Zero alpha as an inspector colour may have it: the game makes it opaque.
        public static readonly Color32 Grass2 = new Color32(0, 150, 0, 0);
        public static readonly Color32 Kerb = new Color32(255, 0, 0, 255);
        public static readonly Color32 Kerb2 = new Color32(255, 255, 255, 255);

        public GameObject root;
        public ArcadeMachineSuperShopping cabinet;
        public ArcadeMachineSuperShoppingGame game;
        public RawImage screen;
        public Texture2D sky;

        /// <summary>Builds the cabinet with a track of nodes given as (distance, curve).</summary>
        public static SuperShoppingRig Build(params (float distance, float curve)[] track)
        {
            var rig = new SuperShoppingRig();
            rig.root = CabinetSeat.NewCabinetPrefab("ArcadeMachineSuperShopping");
            rig.cabinet = rig.root.AddComponent<ArcadeMachineSuperShopping>();

            rig.screen = CabinetKit.Child(rig.root, "Screen", Vector3.zero).AddComponent<RawImage>();

            // RGBA32 without mipmaps, so GetRawTextureData<Color32> reads exactly one Color32 per
            // pixel.
            rig.sky = new Texture2D(SkyWidth, SkyHeight, TextureFormat.RGBA32, false);
            var skyPixels = new Color32[SkyWidth * SkyHeight];
            for (int i = 0; i < skyPixels.Length; i++)
            {
                // The red channel runs 100 to 131 with no byte overflow, and alpha 7 lets the test
                // see that the game draws the sky opaque.
                skyPixels[i] = new Color32((byte)(100 + i), 150, 250, 7);
            }
            rig.sky.SetPixels32(skyPixels);

            GameObject gameObject = CabinetKit.Child(rig.root, "Game", Vector3.zero);
            rig.game = gameObject.AddComponent<ArcadeMachineSuperShoppingGame>();
            CabinetKit.Set(rig.game, "machineGame", rig.cabinet);
            CabinetKit.Set(rig.game, "gameImage", rig.screen);
            CabinetKit.Set(rig.game, "skyboxRawTexture", rig.sky);
            CabinetKit.Set(rig.game, "roadColor", Road);
            CabinetKit.Set(rig.game, "grassColor", Grass);
            CabinetKit.Set(rig.game, "grassColor2", Grass2);
            CabinetKit.Set(rig.game, "clipColor", Kerb);
            CabinetKit.Set(rig.game, "clipColor2", Kerb2);
            // The node struct is found by name in the game's assembly, and CabinetKit.StructArray
            // fills one struct per (distance, curve) tuple in track order.
            Type nodeType = typeof(ArcadeMachineSuperShoppingGame).Assembly.GetType("SuperShoppingGameTrackNode");
            CabinetKit.Set(rig.game, "trackNodes", CabinetKit.StructArray(nodeType, track.Select(x => new[] { ("distance", (object)x.distance), ("curve", (object)x.curve) }).ToArray()));

            CabinetKit.Set(rig.cabinet, "game", rig.game);

            // From here on the rig reads its references from the root that Place returns rather
            // than from the prefab.
            rig.root = CabinetSeat.Place(rig.root);
            rig.cabinet = rig.root.GetComponent<ArcadeMachineSuperShopping>();
            // Passing true includes inactive objects, and Game stays inactive until a player sits
            // down.
            rig.game = rig.root.GetComponentInChildren<ArcadeMachineSuperShoppingGame>(true);
            rig.screen = rig.root.GetComponentInChildren<RawImage>(true);
            return rig;
        }

        public float Distance
        {
            get => CabinetKit.Get<float>(game, "currentDistance");
            // The setter lets tests jump straight to a distance; the game then reacts to it on the
            // next step.
            set => CabinetKit.Set(game, "currentDistance", value);
        }

        public int Section => CabinetKit.Get<int>(game, "trackSectionIndex");

        public float Curve => CabinetKit.Get<float>(game, "currentCurve");

        /// <summary>
        /// Only valid after the game has drawn at least once since the seat was taken.
        /// </summary>
        public Texture2D Display => (Texture2D)screen.texture;

        public Color32 Pixel(int x, int y)
        {
            NativeArray<Color32> pixels = Display.GetRawTextureData<Color32>();
            // Rows are stored one after another from y 0, so x 3, y 2 on a 128-wide display is
            // index 2 × 128 + 3 = 259.
            return pixels[y * Display.width + x];
        }

        public static bool Same(Color32 a, Color32 b)
        {
            // Compares all four channels, alpha included.
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        public static Color32 Opaque(Color32 c)
        {
            // Grass2 (0,150,0,0) becomes (0,150,0,255), the colour the game actually draws.
            return new Color32(c.r, c.g, c.b, 255);
        }

        /// <summary>
        /// One row below the horizon as runs of G (grass), K (kerb) and R (road), left to right.
        /// </summary>
        public string Row(int y)
        {
            var runs = new StringBuilder();
            for (int x = 0; x < Display.width; x++)
            {
                Color32 c = Pixel(x, y);
                // Any colour outside the five maps to '?', so a stray pixel shows up as an extra
                // run.
                char kind = Same(c, Road) ? 'R' : Same(c, Kerb) || Same(c, Kerb2) ? 'K' : Same(c, Grass) || Same(c, Opaque(Grass2)) ? 'G' : '?';
                // Only a change of kind starts a new run: GGGKKRRRKKGG reads as "GKRKG".
                if (runs.Length == 0 || runs[runs.Length - 1] != kind)
                {
                    runs.Append(kind);
                }
            }
            return runs.ToString();
        }

        /// <summary>The middle of the road on a row, in pixels.</summary>
        public float RoadCentre(int y)
        {
            var road = Enumerable.Range(0, Display.width).Where(x => Same(Pixel(x, y), Road)).ToList();
            // Midpoint of the outermost road pixels: road from 50 to 78 gives 64. A row with no
            // road makes First throw.
            return (road.First() + road.Last()) / 2f;
        }

        public byte[] Snapshot()
        {
            // A byte copy of the frame, used to tell whether two frames differ.
            return Display.GetRawTextureData();
        }
    }

    /// <summary>
    /// Each test runs in a game session of its own (see Isolated).
    /// </summary>
    public class SuperShoppingCabinetTests
    {
        [Fact]
        public void StartedCabinetDrivesAlongTheTrackDrawsTheFrameAndWrapsAtTheEnd()
        {
            Isolated.Run(typeof(SuperShoppingCabinetTests), nameof(StartedCabinetDrivesAlongTheTrackDrawsTheFrameAndWrapsAtTheEndBody));
        }

        private static void StartedCabinetDrivesAlongTheTrackDrawsTheFrameAndWrapsAtTheEndBody()
        {
            List<string> errors = CabinetSeat.BeginSession();
            try
            {
                // Three nodes of 100 each make a 300-unit track: straight, bending one way, then
                // the other.
                SuperShoppingRig rig = SuperShoppingRig.Build((100f, 0f), (100f, 1f), (100f, -1f));
                EngineLoop.Step();
                Assert.False(rig.game.gameObject.activeSelf);

                // A player sits down: the game shows, drawing into the screen's texture.
                Player rewired = CabinetSeat.SitDown(rig.root, 0);
                Assert.Same(rewired, rig.cabinet.GetPlayer());
                Assert.True(rig.game.gameObject.activeSelf);
                // One step so the game draws a frame after the seat is taken.
                EngineLoop.Step();
                Assert.Equal(128, rig.Display.width);
                Assert.Equal(128, rig.Display.height);

                // Below the horizon: kerb and road at the bottom, then grass, kerb, road, kerb, grass.
                Assert.Equal("KRK", rig.Row(0));
                for (int y = 20; y < SuperShoppingRig.Horizon; y++)
                {
                    Assert.Equal("GKRKG", rig.Row(y));
                }
                // On the straight first node the road stays near the middle of 128 columns, 64.
                Assert.InRange(rig.RoadCentre(SuperShoppingRig.Horizon - 1), 62f, 66f);

                // Above it: the sky texture's pixels, opaque.
                var sky = new HashSet<(byte, byte, byte, byte)>();
                // The expected sky colours are the texture's pixels with alpha forced to 255.
                for (int i = 0; i < SuperShoppingRig.SkyWidth * SuperShoppingRig.SkyHeight; i++)
                {
                    Color32 c = rig.sky.GetRawTextureData<Color32>()[i];
                    sky.Add((c.r, c.g, c.b, 255));
                }
                for (int y = SuperShoppingRig.Horizon; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        Color32 c = rig.Pixel(x, y);
                        // Every pixel from the horizon up must match a sky colour exactly, alpha
                        // 255 included.
                        Assert.Contains((c.r, c.g, c.b, c.a), sky);
                    }
                }
                // The texture's first pixel appearing at the horizon's left edge pins the sky's
                // orientation.
                Assert.True(SuperShoppingRig.Same(SuperShoppingRig.Opaque(rig.sky.GetRawTextureData<Color32>()[0]), rig.Pixel(0, SuperShoppingRig.Horizon)));

                // Another player's stick does nothing; the seated player's moves along the track.
                ReInput.players.GetPlayer(1).SetAxisStandIn("Vertical", 1f);
                // Five frames of player 1's full axis leave the distance at 0.
                EngineLoop.Run(5);
                Assert.Equal(0f, rig.Distance);
                byte[] before = rig.Snapshot();
                rewired.SetAxisStandIn("Vertical", 1f);
                EngineLoop.Step();
                // At full axis one frame advances 100 units per second times deltaTime, checked to
                // three decimals.
                Assert.Equal(100f * Time.deltaTime, rig.Distance, 3);
                Assert.NotEqual(before, rig.Snapshot());

                // Into the second section the road bends its way, most towards the horizon.
                Assert.True(EngineLoop.RunUntil(() => rig.Distance > 150f, 200));
                // Sections are counted from 1, so the second node is section 2.
                Assert.Equal(2, rig.Section);
                Assert.True(rig.Curve > 0f);
                // A positive curve pulls the road's centre at the horizon past column 80, while
                // the bottom row stays near 64.
                Assert.True(rig.RoadCentre(SuperShoppingRig.Horizon - 1) > 80f);
                Assert.InRange(rig.RoadCentre(0), 62f, 66f);

                // Past the end the distance wraps to the start.
                float previous = rig.Distance;
                // Stops on the first frame where distance drops, with previous still holding the
                // last distance before the wrap.
                Assert.True(EngineLoop.RunUntil(() =>
                {
                    if (rig.Distance < previous)
                    {
                        return true;
                    }
                    previous = rig.Distance;
                    return false;
                }, 200));
                // The last distance before the wrap lies within one frame's travel of 300.
                Assert.InRange(previous, 300f - 100f * Time.deltaTime, 300f);
                // The wrap resets the distance to exactly 0 rather than carrying the remainder
                // over.
                Assert.Equal(0f, rig.Distance);
                Assert.Equal(1, rig.Section);
                Assert.True(errors.Count == 0, string.Join("\n", errors));
            }
            finally
            {
                // In finally, so the session stops even when an assert throws.
                CabinetSeat.StopSession();
            }
        }
    }
}
