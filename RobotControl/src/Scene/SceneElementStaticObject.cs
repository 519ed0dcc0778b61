using RobotControl.Visualization;
using System.IO;
using CollisionDetection;
using RobotControl.DataTypes;

namespace RobotControl.Scene
{
  public class SceneElementStaticObject : SceneElement
  {
    public string geoFile = "";
    public Vector3 startPos = new Vector3();
    public Vector3 startOri = new Vector3();

    public void Init(string name, string type, string geometry, Vector3 offsetTrans,
      Vector3 offsetOri)
    {
      // assigns data member gui, name and type
      geoFile = geometry;

      string path;

      // In case geometry contains the relativ path to the file
      if (geometry.Split('\\').Length > 3)
      {
        path = geometry;
      }
      // In case only the files name is stored in geometry
      else
      {
        path = Path.Combine(PathSingleton.Instance.DataDirectory, "Cell", geometry);
      }
      
      Name = name;
      Type = type;

      // Add the scene element to the blackboard
      Blackboard.Instance.AddEntry(Name, Type);

      startPos = new Vector3(offsetTrans);
      startOri = new Vector3(offsetOri);

      VisualizationStaticObject visData = new VisualizationStaticObject(Name, offsetTrans,
      offsetOri, path);

      Vis = visData;
      Vis.FlipMeshes(true);

      // create the collision detection data structure
      CollisionObjectStatic collData = new CollisionObjectStatic(Name, Type);
      Coll = collData;

      int numberMeshes = visData.Model.Patches.Count;
      collData.SetNumberOfMeshes(numberMeshes);

      for (int currMesh = 0; currMesh < numberMeshes; currMesh++)
      {
        CollisionPrimitiveMesh mesh = (CollisionPrimitiveMesh)collData.primitives[currMesh];
        foreach (var poly in visData.Model.Patches[currMesh].polys)
        {
          mesh.trisOriginal.Add(TriangleFromPolygon(poly));
        }
        mesh.InitBoundingBox();
      }
    }

    private static Triangle TriangleFromPolygon(Polygon poly)
    {
      return new Triangle(poly.Verts[0].Pos, poly.Verts[1].Pos, poly.Verts[2].Pos);
    }
  }
}
