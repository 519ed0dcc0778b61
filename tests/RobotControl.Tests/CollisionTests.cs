/*
 * Writes a 100 mm cube into a fresh temporary folder as an OBJ file and as an ASCII STL file. It
 * then checks three things: that each reader yields the cube's 12 triangles, that an OBJ takes its
 * materials from the MTL library it names, and that two static collision objects built from these
 * files collide only when their placed meshes overlap. CubeFiles supplies the folder for both the
 * reader test and the collision test. StaticObject loads a mesh and places it, and Collide clears
 * every primitive's flag before testing so a hit from an earlier call cannot show in its result.
 */
using CollisionDetection;
using RobotControl.DataTypes;
using RobotControl.Visualization;
using Xunit;

namespace RobotControl.Tests;

/// <summary>Meshes read from OBJ and STL files, and the collision test between scene objects built from them.</summary>
public class CollisionTests
{
    // a 100 mm cube: 8 corners, 6 quad faces (fan-triangulated to 12 triangles)
    private static readonly float[][] Corners =
    {
        new float[] { 0, 0, 0 }, new float[] { 100, 0, 0 }, new float[] { 100, 100, 0 }, new float[] { 0, 100, 0 },
        new float[] { 0, 0, 100 }, new float[] { 100, 0, 100 }, new float[] { 100, 100, 100 }, new float[] { 0, 100, 100 },
    };
    /// <summary>
    /// Corner indices are 1-based, as OBJ face lines use them, and each quad lists its corners
    /// going round the face, so splitting it into (0,1,2) and (0,2,3) gives two triangles that
    /// cover it.
    /// </summary>
    private static readonly int[][] Faces =
    {
        new[] { 1, 4, 3, 2 }, new[] { 5, 6, 7, 8 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 4, 8, 7 }, new[] { 4, 1, 5, 8 },
    };

    private static string CubeFiles()
    {
        // Each call makes a new uniquely named folder, so the tests that call it get separate
        // copies of the files.
        string dir = Directory.CreateTempSubdirectory("mesh").FullName;
        // FormattableString.Invariant writes the numbers in invariant culture; the OBJ gets 8 v
        // lines followed by 6 f lines holding the quads unsplit.
        var obj = Corners.Select(c => FormattableString.Invariant($"v {c[0]} {c[1]} {c[2]}"))
            .Concat(Faces.Select(f => "f " + string.Join(" ", f)));
        File.WriteAllLines(Path.Combine(dir, "cube.obj"), obj);
        var stl = new List<string> { "solid cube" };
        // STL holds only triangles, so each quad is fan-split here: face {1,4,3,2} gives (1,4,3)
        // and (1,3,2), and 6 faces times 2 make 12 facets.
        foreach (var f in Faces)
            foreach (var t in new[] { (f[0], f[1], f[2]), (f[0], f[2], f[3]) })
            {
                // The normal is written as zeros; the assertions look only at vertex positions.
                stl.Add("facet normal 0 0 0");
                stl.Add("outer loop");
                // i - 1 turns the 1-based face index into a Corners row.
                foreach (int i in new[] { t.Item1, t.Item2, t.Item3 })
                    stl.Add(FormattableString.Invariant($"vertex {Corners[i - 1][0]} {Corners[i - 1][1]} {Corners[i - 1][2]}"));
                stl.Add("endloop");
                stl.Add("endfacet");
            }
        stl.Add("endsolid cube");
        File.WriteAllLines(Path.Combine(dir, "cube.stl"), stl);
        return dir;
    }

    [Theory]
    [InlineData("cube.obj")]
    [InlineData("cube.stl")]
    public void Mesh_IsReadFromFile(string file)
    {
        // The reader is chosen by extension, so the same assertions cover both formats.
        CADReader reader = file.EndsWith(".obj") ? new CADReaderOBJ() : new CADReaderSTL();
        Assert.True(reader.ReadFile(Path.Combine(CubeFiles(), file)));
        var triangles = reader.Patches.SelectMany(p => p.polys).ToList();
        // Both must give 12 triangles: the OBJ reader splits the quads, the STL file holds them
        // already split.
        Assert.Equal(12, triangles.Count);
        // The highest z over all vertices is the cube's top face at 100.
        Assert.Equal(100f, triangles.SelectMany(t => t.Verts).Max(v => v.Pos.z));
    }

    [Fact]
    public void Mesh_TakesItsMaterialsFromTheLibraryBesideIt()
    {
        string dir = Directory.CreateTempSubdirectory("mesh").FullName;
        File.WriteAllLines(Path.Combine(dir, "parts.mtl"), new[] { "newmtl red", "Kd 1 0 0", "Pr 0.2" });
        // One face uses red from the library, the other names a material the library lacks, and
        // each usemtl starts a patch, hence two patches.
        File.WriteAllLines(Path.Combine(dir, "part.obj"), new[] { "mtllib parts.mtl", "v 0 0 0", "v 1 0 0", "v 0 1 0",
            "usemtl red", "f 1 2 3", "usemtl missing", "f 1 3 2" });
        var reader = new CADReaderOBJ();
        Assert.True(reader.ReadFile(Path.Combine(dir, "part.obj")));
        // MaterialManager is a single shared instance, so a lookup by library path and name must
        // give the very object the reader attached.
        var materials = RobotControl.Visualization.Material.MaterialManager.Instance;
        Assert.Equal(2, reader.Patches.Count);
        Assert.Same(materials.GetMaterial(Path.Combine(dir, "parts.mtl"), "red", false), reader.Patches[0].material);
        Assert.False(reader.Patches[0].material.Equals(materials.FallbackMaterial));
        // An unknown material name gets FallbackMaterial and the read still succeeds.
        Assert.Same(materials.FallbackMaterial, reader.Patches[1].material);
    }

    private static CollisionObjectStatic StaticObject(string file, Vector3 offset)
    {
        var obj = new CollisionObjectStatic(file, "StaticObject");
        // LoadFromFile returns the triangle count, 12 for the cube.
        Assert.Equal(12, ((CollisionPrimitiveMesh)obj.primitives[0]).LoadFromFile(file));
        obj.UpdatePosition(offset, new Vector3());
        return obj;
    }

    private static bool Collide(CollisionObject a, CollisionObject b)
    {
        // Flags stay set on the primitives between calls, so both objects are cleared first or a
        // hit from the earlier assertion would show.
        foreach (var p in a.primitives.Concat(b.primitives))
            p.flagCollisionOccured = false;
        a.TestCollision(b);
        return a.primitives.Any(p => p.flagCollisionOccured);
    }

    [Fact]
    public void StaticObjects_CollideOnlyWhenTheyOverlap()
    {
        string dir = CubeFiles();
        var a = StaticObject(Path.Combine(dir, "cube.obj"), new Vector3(0, 0, 0));
        // An offset of 50 on each axis puts the second cube's corner inside the first's 0..100
        // range; at x 300 there is a 200 mm gap.
        Assert.True(Collide(a, StaticObject(Path.Combine(dir, "cube.stl"), new Vector3(50, 50, 50))));
        Assert.False(Collide(a, StaticObject(Path.Combine(dir, "cube.stl"), new Vector3(300, 0, 0))));
    }
}
