/*
 * Stores the camera's view and projection matrices, clip planes and screen size from the last
 * rendered frame, and converts points between world space and screen space with them. Set writes
 * everything under a write lock and copies the matrices into flat float arrays and the size into a
 * viewport array, which is the form Glu.UnProject takes. FromScreenSpace and ToScreenSpace take a
 * read lock, so a caller on another thread sees a whole frame's matrices rather than a mix of two.
 * FromScreenSpace returns false with zeroed outputs until Set has been called once.
 */
using OpenTK;
using System.Threading;
using System.Windows;

namespace RobotControl.Scene
{
    /// <summary>
    /// Contains the 3d projection information from the last frame.
    /// Used for coordinate transformations
    /// (e.g. screen space to world space and world space to screen space)
    /// </summary>
    public class ProjectionInfo
    {
      public Matrix4 View = new Matrix4();
      public Matrix4 Projection = new Matrix4();

      public float ClipNear;
      public float ClipFar;

      public int ScreenWidth { get { return m_viewportLast[2]; } }
      public int ScreenHeight { get { return m_viewportLast[3]; } }

      public bool IsSet { get; private set; }

      /// <summary>
      /// Flat copies of the matrices taken in Set, laid out for Glu.UnProject.
      /// </summary>
      private readonly float[] m_modelViewTrafoLast = new float[16];
      private readonly float[] m_projectionTrafoLast = new float[16];
      /// <summary>
      /// Viewport as x, y, width, height; Set writes only width and height, so the x and y offsets
      /// stay 0.
      /// </summary>
      private readonly int[] m_viewportLast = new int[4];

      private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

      public ProjectionInfo()
      {
        for (int i = 0; i < m_modelViewTrafoLast.Length; ++i)
        {
          m_modelViewTrafoLast[i] = 0;
          m_projectionTrafoLast[i] = 0;
        }
        for (int i = 0; i < m_viewportLast.Length; ++i)
        {
          m_viewportLast[i] = 0;
        }
      }

      /// <summary>
      /// Fractional sizes are truncated to whole pixels. IsSet is set last, so readers under the
      /// lock never see it true with old arrays.
      /// </summary>
      public void Set(Matrix4 viewTrafo, Matrix4 projectionTrafo, double screenWidth, double screenHeight, float clipNear, float clipFar)
      {
        m_lock.EnterWriteLock();
        try
        {
          View = viewTrafo;
          Projection = projectionTrafo;

          ClipNear = clipNear;
          ClipFar = clipFar;

          for (int c = 0; c < 4; ++c)
          {
            for (int r = 0; r < 4; ++r)
            {
              // Element [c, r] goes to index c * 4 + r, so each group of four holds one value of
              // the first index; for example [1, 2] lands at index 6.
              m_modelViewTrafoLast[c * 4 + r] = viewTrafo[c, r];
              m_projectionTrafoLast[c * 4 + r] = projectionTrafo[c, r];
            }
          }

          m_viewportLast[2] = (int)screenWidth;
          m_viewportLast[3] = (int)screenHeight;

          IsSet = true;
        }
        finally
        {
          m_lock.ExitWriteLock();
        }
      }

      /// <summary>
      /// Maps the given view-space depth to [0, 1]
      /// </summary>
      public float ToZDepth(float worldSpaceDepth)
      {
        // Takes no lock. Depths outside the clip range are clamped; with near 1 and far 11, a
        // depth of 6 gives (6 - 1) / 10 = 0.5.
        if (worldSpaceDepth < ClipNear) return 0;
        if (worldSpaceDepth > ClipFar) return 1;

        return (worldSpaceDepth - ClipNear) / (ClipFar - ClipNear);
      }

      /// <summary>
      /// Unprojects the given 2D screen position with a depth value in [0, 1] to world space
      /// </summary>
      public bool FromScreenSpace(double winX, double winY, double winZ, out double objX, out double objY, out double objZ)
      {
        m_lock.EnterReadLock();
        try
        {
          objX = objY = objZ = 0;
          // Before the first Set the matrices are all zero, so unprojecting would give no usable
          // point.
          if (!IsSet) return false;

          // The screen origin is at the top, while the viewport counts rows from the bottom, so Y
          // is mirrored; with height 600, winY 100 becomes 500.
          winY = ScreenHeight - winY;

          // Glu.UnProject returns 1 on success and 0 when the combined matrix cannot be inverted.
          bool success = Glu.UnProject(winX, winY, winZ,
            m_modelViewTrafoLast,
            m_projectionTrafoLast,
            m_viewportLast,
            ref objX, ref objY, ref objZ) == 1;

          return success;
        }
        finally
        {
          m_lock.ExitReadLock();
        }
      }

      /// <summary>
      /// Transforms the given vertex to screen space
      /// </summary>
      public Vector3 ToScreenSpace(Vector4 worldSpacePos)
      {
        Matrix4 trans;
        m_lock.EnterReadLock();
        try
        {
          // Only the matrix product is taken under the lock; the rest of the math works on this
          // local copy.
          trans = View * Projection;
        }
        finally
        {
          m_lock.ExitReadLock();
        }

        Vector4 vector = worldSpacePos * trans;
        // Perspective divide into normalised device coordinates in [-1, 1] for points inside the
        // view volume.
        double x = vector.X / vector.W;
        double y = vector.Y / vector.W;
        double z = vector.Z / vector.W;

        // Maps [-1, 1] to [0, 1]; with width 800, an x of 0 ends up at pixel 400.
        double normalisedX = (x * 0.5d) + 0.5d;
        double normalisedY = (y * 0.5d) + 0.5d;
        double normalisedZ = (z * 0.5d) + 0.5d;

        //flip y
        normalisedY = 1 - normalisedY;

        double finalX = (normalisedX * m_viewportLast[2]) + m_viewportLast[0];
        double finalY = (normalisedY * m_viewportLast[3]) + m_viewportLast[1];
        
        return new Vector3((float)finalX, (float)finalY, (float)normalisedZ);
      }

      public void GetCameraSpace(out Vector3 look, out Vector3 pitch, out Vector3 up)
      {
        // Reads the first three columns of View as the camera's axes.
        pitch = new Vector3(View.Column0);
        look = new Vector3(View.Column2);
        up = new Vector3(View.Column1);
      }
    }
}
