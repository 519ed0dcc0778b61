/*
 * Builds an active peripheral scene element from a robot geometry file and a platform geometry
 * file, and registers it with the shared blackboard. Init resolves the file paths, sets Name and
 * Type, then creates the visualisation, which loads the model and is given both offsets and the
 * motion vector. It then builds a static collision object with one mesh per patch of the loaded
 * model, adding one triangle per polygon from that polygon's first three vertices.
 */
using RobotControl.Visualization;
using System.IO;
using CollisionDetection;
using RobotControl.DataTypes;

namespace RobotControl.Scene
{
  public class SceneElementActivePeripheral : SceneElement
  {
    public string geoFile = "";
    public string geoFilePf = "";

    Vector3 offsetPlattform = new Vector3();
    Vector3 motionPlattform = new Vector3();

    public void Init(string name, string type, string geometry, string geometryPlattform, Vector3 offsetTrans,
      Vector3 offsetOri, Vector3 plattformOffset, Vector3 motion)
    {
      // assigns data member gui, name and type
      geoFile = geometry;
      geoFilePf = geometryPlattform;

      string robotPath;
      string plattformPath;

      // In case geometry contains the relativ path to the file
      if (geometry.Split('\\').Length > 3)
      {
        robotPath = geometry;
        plattformPath = geometryPlattform;
      }
      // In case only the files name is stored in geometry
      else
      {
        robotPath = Path.Combine(PathSingleton.Instance.DataDirectory, "Cell", geometry);
        plattformPath = Path.Combine(PathSingleton.Instance.DataDirectory, "Cell", geometryPlattform);
      }

      // Name and Type must be set before the blackboard entry and the visualisation and collision
      // objects that take them.
      Name = name;
      Type = type;

      // Add the scene element to the blackboard
      Blackboard.Instance.AddEntry(Name, Type);

      offsetPlattform = new Vector3(plattformOffset);
      motionPlattform = new Vector3(motion);

      VisualizationActivePeripheral visData = new VisualizationActivePeripheral(Name, offsetTrans,
        offsetOri, plattformOffset, motion, robotPath, plattformPath);
      Vis = visData;

      // create the collision detection data structure
      CollisionObjectStatic collData = new CollisionObjectStatic(Name, Type);
      Coll = collData;

      // The collision mesh count follows the loaded model, so SetNumberOfMeshes must run before
      // the loop indexes primitives, and each primitive is cast to CollisionPrimitiveMesh.
      int numberMeshes = visData.StaticModel.Patches.Count;
      collData.SetNumberOfMeshes(numberMeshes);

      for (int currMesh = 0; currMesh < numberMeshes; currMesh++)
      {
        foreach(var poly in visData.StaticModel.Patches[currMesh].polys)
        {
          ((CollisionPrimitiveMesh)collData.primitives[currMesh]).trisOriginal.Add(TriangleFromPolygon(poly));
        }
      }
    }

    private static Triangle TriangleFromPolygon(Polygon poly)
    {
      return new Triangle(poly.Verts[0].Pos, poly.Verts[1].Pos, poly.Verts[2].Pos);
    }
  }
}
