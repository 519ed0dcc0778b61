using CollisionDetection;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization;
using Xunit;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Tests;

[CollectionDefinition(nameof(SceneTests), DisableParallelization = true)]
public class SceneTestsCollection { }

/// <summary>
/// The 3D scene without a window: the robot element built from its description file, its external axes
/// and its self-collision, the camera's projection and unprojection, and picking a scene element with the ray under the mouse.
/// </summary>
[Collection(nameof(SceneTests))] // alone: it changes the working directory
public class SceneTests
{
    private static readonly string[] Cube = { "v 0 0 0", "v 100 0 0", "v 100 100 0", "v 0 100 0", "v 0 0 100", "v 100 0 100", "v 100 100 100", "v 0 100 100",
        "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8" };

    /// <summary>
    /// A robot element as SceneManager adds the robot, from a description file in the robots folder holding the given
    /// elements (none: no file), with the named meshes beside it as 100 mm cubes; the files are removed after Init.
    /// </summary>
    private static SceneElementRobot Robot(string? elements, Vector3? offset = null, params string[] meshes)
    {
        string type = "SceneTest" + Guid.NewGuid().ToString("N");
        string dir = Directory.CreateDirectory(Path.Combine(PathSingleton.Instance.RobotBaseDir, type)).FullName;
        if (elements != null)
            File.WriteAllText(Path.Combine(dir, type + ".xml"), $"<?xml version=\"1.0\"?><Robot>{elements}</Robot>");
        foreach (string mesh in meshes)
            File.WriteAllLines(Path.Combine(dir, mesh), Cube);
        var robot = new SceneElementRobot();
        // Vis and Coll read the meshes from the file's path up to its last '\\': with '/' paths, the working directory
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            robot.Init("Robot", type, offset ?? new Vector3(), new Vector3());
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            Directory.Delete(dir, true);
        }
        return robot;
    }

    [Theory]
    [InlineData("ArticulatedArm6Axis", nameof(VisualizationRobotArticulatedArm6Axis), nameof(CollisionObjectRobotArticulatedArm6Axis))]
    [InlineData("StandardSixAxisPlus", nameof(VisualizationRobotArticulatedArm6Axis), nameof(CollisionObjectRobotArticulatedArm6Axis))]
    [InlineData("Cartesian3Axis", nameof(VisualizationRobotCartesian3Axis), nameof(CollisionObjectRobotCartesian3Axis))]
    [InlineData("Cartesian", nameof(VisualizationRobotCartesian3Axis), nameof(CollisionObjectRobotCartesian3Axis))]
    [InlineData("SCARA-LRRR", nameof(VisualizationRobotSCARALRRR), nameof(CollisionObjectRobotSCARALRRR))]
    [InlineData("DeltaLinear", nameof(VisualizationRobotDeltaLinear), nameof(CollisionObjectRobotDeltaLinear))]
    [InlineData("ArticulatedArm3Axis", nameof(VisualizationRobotArticulatedArm3Axis), nameof(CollisionObjectRobotArticulatedArm4Axis))]
    public void Init_BuildsTheVisualizationAndCollisionOfTheKinematicType(string kinematicType, string vis, string coll)
    {
        var offset = new Vector3(100, 200, 300);
        var robot = Robot($"<Kinematic Type=\"{kinematicType}\" />", offset);
        Assert.Equal(vis, robot.Vis.GetType().Name);
        Assert.Equal(coll, robot.Coll.GetType().Name);
        Assert.Equal(offset, robot.Vis.OffsetTrans);
        Assert.Equal(offset, robot.Coll.OffsetTrans);
        robot.Coll.SetPosition(new RobotState());   // from the defaults where the file names no geometry
    }

    [Theory]
    [InlineData("<Kinematic Type=\"Unknown\" />")]
    [InlineData("<Kinematic />")]
    [InlineData("<Hardware Protocol=\"CAN\" />")]
    [InlineData(null)]
    public void Init_WithoutAKnownKinematicType_BuildsNothing(string? elements)
    {
        var robot = Robot(elements);
        Assert.Null(robot.Vis);
        Assert.Null(robot.Coll);
        var ip = new Vector3();
        float dist = float.MaxValue;
        Assert.Equal(-1, robot.TestForSelection(new Vector3(0, 0, 1000), new Vector3(0, 0, -1000), ref ip, ref dist));
    }

    /// <summary>
    /// A camera framed as SceneManager.OnRender frames it (its view matrix, GetViewMatrix, is private
    /// to the WPF part, so it is built here the same way) for a w x h view.
    /// </summary>
    private static ProjectionInfo Frame(Camera camera, double w = 800, double h = 600)
    {
        Vector3 p = camera.Position.ToOpenGL();
        Matrix4 view = Matrix4.CreateTranslation(-p.x, -p.y, -p.z) *
            Matrix4.CreateRotationY(MathHelper.DegreesToRadians((float)camera.OrientationZ)) *
            Matrix4.CreateRotationX(MathHelper.DegreesToRadians((float)camera.OrientationX));
        Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView(
            MathHelper.DegreesToRadians(camera.FieldOfView), (float)(w / h), Camera.ZNear, Camera.ZFar);
        camera.ProjectionInfo.Set(view, projection, w, h, Camera.ZNear, Camera.ZFar);
        return camera.ProjectionInfo;
    }

    /// <summary>Screen position (x, y, depth) of a point in robot coordinates.</summary>
    private static OpenTK.Vector3 ToScreen(ProjectionInfo projection, Vector3 point)
    {
        Vector3 gl = point.ToOpenGL();
        return projection.ToScreenSpace(new Vector4(gl.x, gl.y, gl.z, 1));
    }

    /// <summary>The point at a screen position and depth in robot coordinates, converted as SceneManager.Pick does.</summary>
    private static Vector3 FromScreen(ProjectionInfo projection, double x, double y, double depth)
    {
        Assert.True(projection.FromScreenSpace(x, y, depth, out double gx, out double gy, out double gz));
        return new Vector3(gx, -gz, gy);
    }

    private static void AssertNear(Vector3 expected, Vector3 actual, double tolerance) =>
        Assert.True((expected - actual).Magnitude() < tolerance, $"expected ({expected.x}, {expected.y}, {expected.z}), got ({actual.x}, {actual.y}, {actual.z})");

    [Fact]
    public void Camera_UnprojectsAProjectedPointOntoTheSameRay()
    {
        var camera = new Camera();
        var target = new Vector3(200, -100, 300);
        camera.ResetToPoint(target);
        var points = new[] { target, target + new Vector3(150, -80, 120), target + new Vector3(-300, 400, -200) };
        // the moves of SceneManager's mouse handling: rotate, pan, zoom
        foreach (Action move in new Action[] { () => { }, () => camera.RotateAroundPointInFront(12, -35), () => camera.Pan(0, 0, 120, -80, 800, 600), () => camera.Zoom(400, 300, 150) })
        {
            move();
            ProjectionInfo projection = Frame(camera);
            foreach (Vector3 point in points)
            {
                OpenTK.Vector3 s = ToScreen(projection, point);
                Assert.InRange(s.Z, 0f, 1f);
                AssertNear(point, FromScreen(projection, s.X, s.Y, s.Z), 1.0);
                // the pick ray through that screen position, from the near to the far plane
                Vector3 near = FromScreen(projection, s.X, s.Y, 0), far = FromScreen(projection, s.X, s.Y, 1);
                Vector3 dir = (far - near).Normalized();
                AssertNear(near + Vector3.Dot(point - near, dir) * dir, point, 0.5);
            }
        }
    }

    [Fact]
    public void Camera_KeepsThePointItTurnsAroundInTheMiddle()
    {
        var camera = new Camera();
        var point = new Vector3(400, 250, 120);
        camera.ResetToPoint(point);
        foreach (Action move in new Action[] { () => { }, () => camera.RotateAroundPointInFront(10, 30), () => camera.Zoom(0, 0, 200) })
        {
            move();
            OpenTK.Vector3 s = ToScreen(Frame(camera, 640, 480), point);
            Assert.Equal(320, s.X, 0.5);
            Assert.Equal(240, s.Y, 0.5);
        }
    }

    [Fact]
    public void Camera_InitialView_ShowsTheOrigin()
    {
        // the view SceneManager draws before anyone resets the camera
        OpenTK.Vector3 s = ToScreen(Frame(new Camera()), new Vector3());
        Assert.InRange(s.X, 200, 600);
        Assert.InRange(s.Y, 150, 450);
        Assert.InRange(s.Z, 0f, 1f);
    }

    [Fact]
    public void Camera_BeforeTheFirstFrame_UnprojectsNothing()
    {
        Assert.False(new Camera().ProjectionInfo.FromScreenSpace(10, 10, 0.5, out _, out _, out _));
    }

    /// <summary>Casts the ray through the screen position of aim into the element, as SceneManager.Pick does.</summary>
    private static int Pick(SceneElement element, ProjectionInfo projection, Vector3 aim, out Vector3 ip, out Vector3 start)
    {
        OpenTK.Vector3 s = ToScreen(projection, aim);
        start = FromScreen(projection, s.X, s.Y, 0);
        ip = new Vector3(start);
        float dist = float.MaxValue;
        int part = element.TestForSelection(start, FromScreen(projection, s.X, s.Y, 1), ref ip, ref dist);
        if (part >= 0)
            Assert.Equal((ip - start).Magnitude(), dist, 0.01);
        return part;
    }

    [Fact]
    public void Pick_HitsTheJointUnderTheMouse_AndNothingBesideIt()
    {
        var robot = Robot("<Kinematic Type=\"ArticulatedArm6Axis\" lz0=\"250\" lx1=\"0\" lz1=\"0\" lx2=\"350\" lx3=\"0\" lz3=\"0\" lx4=\"300\" lx6=\"60\" />", new Vector3(500, 0, 0), "Joint0.obj", "Joint1.obj");
        var state = new RobotState { IsValid = true };
        state.axis[0] = 90;
        Blackboard.Instance.SetPose("Robot", robot.Type, state); // as RobotMaster feeds the scene

        var camera = new Camera();
        camera.ResetToPoint(new Vector3(500, 0, 150));
        ProjectionInfo projection = Frame(camera);
        // base at x 500..600, y 0..100, z 0..100; joint 1, turned by axis 1 about the base's z: x 400..500, z 250..350
        bool OnCube(Vector3 p, double x, double z) => p.x > x - 0.5 && p.x < x + 100.5 && p.y > -0.5 && p.y < 100.5 && p.z > z - 0.5 && p.z < z + 100.5;
        Assert.Equal(0, Pick(robot, projection, new Vector3(550, 50, 50), out Vector3 ip, out _));
        Assert.True(OnCube(ip, 500, 0));
        Assert.Equal(1, Pick(robot, projection, new Vector3(450, 50, 300), out ip, out _));
        Assert.True(OnCube(ip, 400, 250));
        Assert.Equal(-1, Pick(robot, projection, new Vector3(550, 50, 300), out ip, out Vector3 start)); // joint 1 unturned
        AssertNear(start, ip, 0.01);
        Assert.Equal(-1, Pick(robot, projection, new Vector3(550, 50, 600), out _, out _));
    }

    [Fact]
    public void ExternalAxes_HandedToTheRobot_CarryIt()
    {
        // as SceneManager hands on the controller's external axes (CONFIG ExternalAxis): one along y, one moving on its own
        var robot = Robot("<Kinematic Type=\"ArticulatedArm6Axis\" lz0=\"250\" lx1=\"0\" lz1=\"0\" lx2=\"350\" lx3=\"0\" lz3=\"0\" lx4=\"300\" lx6=\"60\" />", null, "Joint0.obj");
        new List<ExternalAxis> { new() { MotionMode = ExternalAxis.MotionModeType.LinearY }, new() { MotionMode = ExternalAxis.MotionModeType.Independent } }
            .ForEach(robot.AddLinearAxis);
        var state = new RobotState { IsValid = true };
        state.axis[6] = 400;
        state.axis[7] = 1000;
        Blackboard.Instance.SetPose("Robot", robot.Type, state);
        int Hit(double y)
        {
            var ip = new Vector3();
            float dist = float.MaxValue;
            return robot.TestForSelection(new Vector3(50, y, 1000), new Vector3(50, y, -1000), ref ip, ref dist);
        }
        Assert.Equal(0, Hit(450)); // the base, carried to y 400..500
        Assert.Equal(-1, Hit(50));
    }

    [Theory]
    [InlineData("Cartesian1Axis", "Joint0_8.obj", 250, 0)]  // stretched 3 times along y: x 2..102, y 1.5..301.5
    [InlineData("Cartesian2AxisPlane", "Joint0_8.obj", 250, 0)]
    [InlineData("Cartesian3Axis", "Joint0_8.obj", 250, 0)]
    [InlineData("Cartesian1Axis", "Joint3_2.obj", 50, 3)]   // the z column's middle: x 0..100, y 0..100
    public void CartesianSegments_ArePickedWhereTheyStand(string kinematicType, string mesh, double y, int part)
    {
        // a 2 x 3 base frame of segments (8 between corners x 2, y 0 and x 2, y 3) and a z column of 1; only the named one has a mesh, the cube
        var robot = Robot($"<Kinematic Type=\"{kinematicType}\" xOffset=\"0\" yOffset=\"0\" zOffset=\"0\" /><VariableJoints OffsetX0=\"0\" " +
            "OffsetY0=\"0\" OffsetZ0=\"0\" LengthX0=\"2\" LengthY0=\"3\" OffsetX1=\"0\" OffsetY1=\"0\" OffsetZ1=\"0\" OffsetX3=\"0\" OffsetY3=\"0\" " +
            "OffsetZ3=\"0\" LengthZ3=\"1\" />", null, mesh);
        Blackboard.Instance.SetPose("Robot", robot.Type, new RobotState { IsValid = true });
        int Hit(double x, double y)
        {
            var ip = new Vector3();
            float dist = float.MaxValue;
            return robot.TestForSelection(new Vector3(x, y, 1000), new Vector3(x, y, -1000), ref ip, ref dist);
        }
        Assert.Equal(part, Hit(50, y));
        Assert.Equal(-1, Hit(150, 50));
    }

    [Theory]
    [InlineData(0, true)]       // folded: links 2 and 5 in one place
    [InlineData(500, false)]    // stretched
    public void Robot_CollidingWithItself_IsFlagged(int lx2, bool collides)
    {
        var robot = Robot($"<Kinematic Type=\"ArticulatedArm6Axis\" lz0=\"0\" lx1=\"0\" lz1=\"0\" lx2=\"{lx2}\" lx3=\"0\" lz3=\"0\" lx4=\"0\" lx6=\"0\" />", null, "Joint2.obj", "Joint5.obj");
        Blackboard.Instance.SetPose("Robot", robot.Type, new RobotState { IsValid = true });
        // as SceneManager.DrawScene tests each element: with its number against the whole list, itself included
        robot.CollisionTest(0, new List<SceneElement> { robot });
        Assert.Equal(collides, robot.Coll.primitives.Any(p => p.flagCollisionOccured));
    }

    [Fact]
    public void Robot_TakesItsTrailFromItsDescriptionFile()
    {
        var robot = Robot("<Kinematic Type=\"ArticulatedArm6Axis\" lz0=\"250\" lx1=\"0\" lz1=\"0\" lx2=\"350\" lx3=\"0\" lz3=\"0\" lx4=\"300\" lx6=\"60\" /><Trail Active=\"true\" PointDist=\"5\" LineWidth=\"wide\" DataSource=\"Velocity\" Signal2Type=\"GSig\" Signal2Number=\"7\" />");
        TrailSettings settings = ((VisualizationRobot)robot.Vis).ToolTrail.TrailSettings;
        Assert.True(settings.IsActive);
        Assert.Equal(5f, settings.PointDist);
        Assert.Equal(new TrailSettings().LineWidth, settings.LineWidth); // not a number: kept
        Assert.Equal(TrailSettings.Source.Velocity, settings.DataSource);
        Assert.Equal(TrailSettings.DIOType.GSig, settings.TrailSignals[1].Type);
        Assert.Equal(7, settings.TrailSignals[1].Number);
    }

    [Fact]
    public void Trail_ReportsItsNewLength()
    {
        // SceneManager passes this event on to the view ribbon's slider
        var trail = new Trail();
        var reported = new List<double>();
        trail.LengthChanged += reported.Add;
        trail.TrailLengthPercent = 50;
        trail.TrailLengthPercent = 20;
        trail.TrailLengthPercent = 20;
        Assert.Equal(new[] { 50.0, 20.0 }, reported);
    }

    [Theory]
    [InlineData("Linear", nameof(Visualization.Tool.VisualizationToolLinear))]
    [InlineData("RotationalTwoFinger", nameof(Visualization.Tool.VisualizationToolRotationalTwoFinger))]
    [InlineData("Suction", nameof(Visualization.Tool.VisualizationToolStatic))]
    public void Robot_ShowsTheToolOfItsKinematicType(string motion, string vis)
    {
        // as KinematicsManager does when the controller reports a new tool
        string file = Path.Combine(Directory.CreateTempSubdirectory("tool").FullName, "Tool.xml");
        File.WriteAllText(file, $"<Tool><INTERFACE Protocol=\"None\" /><KINEMATIC Motion=\"{motion}\" /></Tool>");
        var robot = Robot("<Kinematic Type=\"ArticulatedArm6Axis\" />");
        robot.AttachToolElement(Kinematic.Tools.ToolFactory.Load(file));
        Assert.Equal(vis, ((VisualizationRobot)robot.Vis).Tool.GetType().Name);
    }
}
