/*
 * Tests scene loading and layer movement in TavernScene. The theory changes one fragment of the
 * shipped scene.json per row and expects the load to fail with the earlier scene kept, and the
 * fact traces Position along a three-point path.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace CyvaTor.Tests
{
    public class TavernTests
    {
        [Theory]
        [InlineData("\"width\": 1200", "\"width\": 1000")]
        [InlineData("\"background\": \"background.png\"", "\"background\": \"atlas.png\"")]
        [InlineData("\"background\": \"background.png\"", "\"background\": \"../background.png\"")]
        [InlineData("\"layers\"", "\"layerz\"")]
        [InlineData("\"radius\": 60", "\"radius\": 0")]
        [InlineData("\"width\": 40", "\"width\": 151")]
        [InlineData("\"frameMs\": 200", "\"frameMs\": 10")]
        [InlineData("[32, 0, 32, 32]", "[40, 0, 32, 32]")]
        [InlineData("\"x\": 100", "\"drawWidth\": 10, \"x\": 100")]
        [InlineData("\"travelMs\": 4000", "\"travelMs\": 999")]
        [InlineData("[900, 600]", "[1200, 600]")]
        public void InvalidSceneIsRejectedAndTheLoadedSceneKept(string valid, string invalid)
        {
            string folder = Helpers.CopyScene(Path.Combine(Helpers.Root(""), "scene"));
            Helpers.OnUiThread(() =>
            {
                using (TavernScene scene = new TavernScene())
                {
                    // A good load comes first, so there is a scene object to compare with after
                    // the failed load.
                    scene.LoadScene(folder);
                    object loaded = Helpers.Field<object>(scene, "scene");
                    string json = File.ReadAllText(Path.Combine(folder, "scene.json"));
                    // Checking that the valid fragment is present means a change to the shipped
                    // scene.json fails here, instead of turning Replace into a no-op.
                    Assert.Contains(valid, json);
                    File.WriteAllText(Path.Combine(folder, "scene.json"), json.Replace(valid, invalid));
                    Assert.Throws<InvalidDataException>(() => scene.LoadScene(folder));
                    // The same instance must remain, so a failed load leaves the previous scene in
                    // place.
                    Assert.Same(loaded, Helpers.Field<object>(scene, "scene"));
                }
            });
        }

        [Fact]
        public void PositionFoldsTheRoundTripAndMovesAtConstantSpeed()
        {
            // The segments are 50 and 60 long, 110 in all, and travelMs covers one way: at 3000 ms
            // the layer has come 1000 ms back, half the path, 55 from the start and 5 into the
            // second segment, which is (30, 45); at 4000 ms it is back at the start.
            TavernLayer layer = new TavernLayer { travelMs = 2000, path = new[] { new[] { 0, 0 }, new[] { 30, 40 }, new[] { 30, 100 } } };
            Assert.Equal(new PointF(30, 45), TavernScene.Position(layer, 3000));
            Assert.Equal(new PointF(0, 0), TavernScene.Position(layer, 4000));
        }
    }
}
