/*
 * Draws the fixed-function OpenGL layers of the robot scene: a cleared gradient background with a
 * logo, a translucent ground plate with a grid, an optional wireframe box from the robot's
 * kinematics, coordinate axes for a pose, and a help button in the bottom-right corner.
 * LoadGraphics sets the two lights, picks the grid spacing and uploads both textures;
 * UnloadGraphics frees them, and both need the same GL context to be current. For each frame,
 * SetUpScene builds the projection and camera from CamRotX, CamRotY and CamTrans, while
 * DrawBackground and DrawHelpButton push and pop their own orthographic matrices. Robot
 * coordinates (x, y, z) are drawn as GL (x, z, -y), so robot z points up and robot y runs into the
 * screen. gridDist is shared state, set by LoadGraphics or InitGrid and read by DrawGrid and
 * DrawVirtualBox.
 */
using log4net;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Scene
{
    /// <summary>
    /// Manages all graphics stuff that is displayed in all (?) SceneTabs/TabViews
    /// </summary>
    public class SceneGraphics
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Edge length of the square help button in pixels. DrawHelpButton and TestHelpButton both
        /// derive their geometry from it.
        /// </summary>
        static readonly float m_HelpButtonSize = 64f;

        /// <summary>
        /// Ground plate max in Browser Coordinate System
        /// </summary>
        public float GroundPlateXMax = 4000f;
        /// <summary>
        /// Ground plate min in Browser Coordinate System
        /// </summary>
        public float GroundPlateXMin = -3000f;
        /// <summary>
        /// Ground plate max in Browser Coordinate System
        /// </summary>
        public float GroundPlateYMax = 10000f;
        /// <summary>
        /// Ground plate min in Browser Coordinate System
        /// </summary>
        public float GroundPlateYMin = -6000f;

        /// <summary>
        /// Grid distance in mm
        /// </summary>
        private float gridDist = 1000f;

        /// <summary>
        /// Filled by SetUpScene only when bStoreTransforms is true; holds column-major GL matrices
        /// and the viewport as x, y, width, height.
        /// </summary>
        public float[] modelview = new float[16];
        public float[] projection = new float[16];
        public int[] viewport = new int[4];
        /// <summary>
        /// Added to every vertex by SetUpScene after the two camera rotations.
        /// </summary>
        public Vector3 CamTrans = new Vector3();
        public Vector3 CamCenter = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// Angles in degrees for GL.Rotate about the X axis and then the Y axis.
        /// </summary>
        public float CamRotX, CamRotY;
        public bool flagRotateCamera;
        /// <summary>
        /// Chooses the highlight colour over the accent colour in DrawHelpButton.
        /// </summary>
        public bool IsHelpButtonHighlighted;
        #region Textures

        /// <summary>
        /// Texture for background.
        /// </summary>
        private int m_BackgroundTexture;

        /// <summary>
        /// Ratio width/height of background texture.
        /// </summary>
        private float m_BackgroundTextureRatio;

        /// <summary>
        /// GL texture name from LoadTexture, or 0 if loading failed.
        /// </summary>
        private int m_HelpTexture;

        /// <summary>
        /// Width divided by height of the help image; 1 after a failed load.
        /// </summary>
        private float m_HelpTextureRatio;

        #endregion Textures

        // constructor
        public SceneGraphics()
        {
        }

        /// <summary>
        /// Loading OpenGL related graphic stuff
        /// </summary>
        public void LoadGraphics()
        {
            // Both lights share these ambient and diffuse colours. A w of 1 makes them positional
            // lights, and GL transforms their positions by whatever modelview is current at this
            // call.
            float[] ambient = { 0.3f, 0.3f, 0.3f, 1.0f };
            float[] diffuse = { 0.8f, 0.8f, 0.8f, 1.0f };
            float[] pos = { -5000f, -5000f, -4000f, 1.0f };
            GL.Light(LightName.Light1, LightParameter.Ambient, ambient);
            GL.Light(LightName.Light1, LightParameter.Diffuse, diffuse);
            GL.Light(LightName.Light1, LightParameter.Position, pos);

            // Placed at the mirror point of Light1, so surfaces facing either diagonal get light.
            float[] pos2 = { 5000f, 5000f, 4000f, 1.0f };
            GL.Light(LightName.Light2, LightParameter.Ambient, ambient);
            GL.Light(LightName.Light2, LightParameter.Diffuse, diffuse);
            GL.Light(LightName.Light2, LightParameter.Position, pos2);

            // With the defaults, dx = 4000 - (-3000) = 7000, which is above 5000, so gridDist
            // becomes 1000.
            float dx = GroundPlateXMax - GroundPlateXMin;
            float dy = GroundPlateYMax - GroundPlateYMin;

            if (dx > 5000)
            {
                this.gridDist = 1000f;
            }
            else if (dx > 2500)
            {
                this.gridDist = 500f;
            }
            else
            {
                this.gridDist = 100f;
            }

            // Failure still returns 0 with a ratio of 1. Binding 0 afterwards then selects no
            // texture, so the parameter calls below do not touch a real texture.
            this.m_BackgroundTexture = LoadTexture(@"pack://application:,,,/RobotControl_GUI;component/Images/Scene/Logo.png", out this.m_BackgroundTextureRatio);
            // much more filtering can be done here
            GL.BindTexture(TextureTarget.Texture2D, this.m_BackgroundTexture);
            // These replace the plain Linear min filter that LoadTexture set. LinearMipmapLinear
            // needs the mip levels that GenerateMipmap builds from level 0; without them the
            // texture would be incomplete.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);

            // LoadTexture sets the loaded flag for every texture it handles, including this help
            // image.
            this.m_HelpTexture = LoadTexture(@"pack://application:,,,/RobotControl_GUI;component/Images/Scene/Help.png", out this.m_HelpTextureRatio);
            // Setting the flag after the second load makes it reflect only whether the logo
            // loaded.
            Blackboard.Instance.flagBackgroundimageLoaded = this.m_BackgroundTexture != 0;
            GL.BindTexture(TextureTarget.Texture2D, this.m_HelpTexture);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
        }

        /// <summary>
        /// GL ignores a name of 0, so this is harmless after a failed load; it must run while the
        /// loading context is current.
        /// </summary>
        public void UnloadGraphics()
        {
            GL.DeleteTexture(this.m_BackgroundTexture);
            GL.DeleteTexture(this.m_HelpTexture);
        }

        /// <summary>
        /// Uses the same spacing thresholds as LoadGraphics. For example, xmin -1000 and xmax 2000
        /// give dx 3000, which falls in the 2500 to 5000 band, so gridDist is 500.
        /// </summary>
        public void InitGrid(float xmin, float xmax, float ymin, float ymax)
        {
            this.GroundPlateXMin = xmin;
            this.GroundPlateXMax = xmax;
            this.GroundPlateYMin = ymin;
            this.GroundPlateYMax = ymax;

            float dx = GroundPlateXMax - GroundPlateXMin;
            float dy = GroundPlateYMax - GroundPlateYMin;

            if (dx > 5000)
            {
                this.gridDist = 1000f;
            }
            else if (dx > 2500)
            {
                this.gridDist = 500f;
            }
            else
            {
                this.gridDist = 100f;
            }
        }


        /// <summary>
        /// Converts a WPF image into a 32-bit ARGB GDI+ bitmap so LoadTexture can lock its memory
        /// and pass the pointer to GL.
        /// </summary>
        private static Bitmap GetBitmap(BitmapSource source)
        {
            Bitmap bmp = new Bitmap(
              source.PixelWidth,
              source.PixelHeight,
              PixelFormat.Format32bppArgb);
            // Locks the whole bitmap for writing so that CopyPixels can fill its buffer directly.
            BitmapData data = bmp.LockBits(
              new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size),
              ImageLockMode.WriteOnly,
              PixelFormat.Format32bppArgb);
            // Int32Rect.Empty copies the full image. The buffer size is height times stride, which
            // is the exact size of the locked area.
            source.CopyPixels(
              Int32Rect.Empty,
              data.Scan0,
              data.Height * data.Stride,
              data.Stride);
            bmp.UnlockBits(data);
            return bmp;
        }

        /// <summary>
        /// Load Texture from file.
        /// </summary>
        /// <param name="filename">Path and filename of texture.</param>
        /// <returns>GLuint texture name.</returns>
        private static int LoadTexture(string filename, out float ratio)
        {
            // Every failure, including a null or empty name, goes to the single catch block below,
            // which logs it and returns 0 with a ratio of 1.
            try
            {
                if (String.IsNullOrEmpty(filename))
                {
                    throw new ArgumentException(filename);
                }

                // create texture
                int texture = GL.GenTexture();
                // Binds first so that the parameter calls and TexImage2D below act on the new
                // texture.
                GL.BindTexture(TextureTarget.Texture2D, texture);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

                // load graphic and convert to openGL format
                using (Bitmap bitmap = GetBitmap(new BitmapImage(new Uri(filename, UriKind.Absolute))))
                {
                    // Format32bppArgb keeps each pixel in memory as the bytes B, G, R, A, which is
                    // why the upload below declares Bgra.
                    BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // set ratio
                        ratio = (float)bitmap.Width / (float)bitmap.Height;

                        // write image to OpenGL
                        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, data.Width, data.Height, 0,
                            OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
                    }
                    finally
                    {
                        // Runs in finally so the bitmap is unlocked even if the upload throws,
                        // before using disposes it.
                        bitmap.UnlockBits(data);
                    }
                }

                // Set for every successful load, whichever file it was; LoadGraphics overwrites it
                // afterwards.
                Blackboard.Instance.flagBackgroundimageLoaded = true;
                return texture;
            }

            catch (Exception e)
            {
                Blackboard.Instance.flagBackgroundimageLoaded = false;

                log.ErrorFormat("ERROR - could not load texture {0}: {1} ", filename, e.Message);
                ratio = 1f;
            }
            return 0;
        }

        /// <summary>
        /// Draws the background.
        /// </summary>
        public void DrawBackground(float ratio, bool bFill)
        {
            // reset modes, very important
            GL.StencilMask(0xff);
            // glClear obeys the write masks. If earlier drawing left DepthMask false or a colour
            // channel masked, the clear below would skip those buffers, so all masks are reset
            // first.
            GL.DepthMask(true);
            GL.ColorMask(true, true, true, true);
            GL.ClearColor(0f, 0f, 0f, 0f);
            GL.ClearDepth(1.0f);
            GL.ClearStencil(0);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);

            // switch to orthogonal projection and disable some flags
            GL.MatrixMode(MatrixMode.Projection);
            // When bFill is false, the method stops after clearing, with the matrix mode left on
            // Projection and nothing pushed.
            if (!bFill)
            {
                return;
            }
            // Replaces the projection with a unit square from (0,0) at bottom-left to (1,1) at
            // top-right, kept on the stack and restored at the end.
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Ortho(0, 1, 0, 1, -1, 1);

            GL.Disable(EnableCap.CullFace);
            GL.Disable(EnableCap.Lighting);
            // Turning depth writes off keeps the full-screen quads from filling the depth buffer
            // that was just cleared. It stays off when the method returns.
            GL.DepthMask(false);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.PolygonMode(MaterialFace.Back, PolygonMode.Fill);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);

            // Both resources must exist in the application dictionary; the casts throw if they are
            // missing or not Colors.
            Color white = (Color)Application.Current.Resources["WhiteColor"];
            Color black = (Color)Application.Current.Resources["BlackColor"];
            float wr = (float)white.R / 255f;
            float wg = (float)white.G / 255f;
            float wb = (float)white.B / 255f;
            float br = (float)black.R / 255f;
            float bg = (float)black.G / 255f;
            float bb = (float)black.B / 255f;
            float a = 0.9f;
            float b = 0.5f;
            // Blends the two theme colours: the weights 0.9 and 0.5 favour white. If white is
            // (255,255,255) and black is (0,0,0), then r1 = 0.9, r2 = 0.5 and the midpoint r =
            // 0.7.
            float r1 = wr * a + br * (1f - a);
            float g1 = wg * a + bg * (1f - a);
            float b1 = wb * a + bb * (1f - a);
            float r2 = wr * b + br * (1f - b);
            float g2 = wg * b + bg * (1f - b);
            float b2 = wb * b + bb * (1f - b);
            float r = (r1 + r2) * 0.5f;
            float g = (g1 + g2) * 0.5f;
            float bl = (b1 + b2) * 0.5f;

            // draw gradient background
            GL.Disable(EnableCap.Texture2D);
            // Top-left gets the lightest colour, bottom-right the darker one, and the other two
            // corners the midpoint, so smooth shading produces a diagonal gradient.
            GL.Begin(PrimitiveType.Quads);
            GL.Color4(r1, g1, b1, 1);
            GL.Vertex2(0, 1);
            GL.Color4(r, g, bl, 1);
            GL.Vertex2(1, 1);
            GL.Color4(r2, g2, b2, 1);
            GL.Vertex2(1, 0);
            GL.Color4(r, g, bl, 1);
            GL.Vertex2(0, 0);
            GL.End();
            GL.Enable(EnableCap.Texture2D);

            // draw world texture
            GL.BindTexture(TextureTarget.Texture2D, this.m_BackgroundTexture);
            // Blending is enabled so the logo's alpha shows the gradient through. It is left
            // enabled for later drawing.
            GL.Enable(EnableCap.Blend);
            GL.Begin(PrimitiveType.Quads);
            float worldSpace = 0.2f;
            // ratio multiplies the x sizes so the logo keeps its aspect in the stretched unit
            // square. For example, a texture ratio of 2 and a ratio of 0.5 give worldWidth 0.2 and
            // marginX 0.0125, so the total of 0.225 fits and factor stays 1.
            float worldMarginX = ratio * 0.025f;
            float worldMarginY = 0.025f;
            float worldWidth = worldSpace * this.m_BackgroundTextureRatio * ratio;
            float factor = 1f;
            // If the logo and its two margins would be wider than the screen, everything is scaled
            // down to fit. For example, a texture ratio of 4 and a ratio of 2 give 1.6 + 0.1 =
            // 1.7, so factor is about 0.588.
            if ((worldWidth + 2f * worldMarginX) > 1f)
            {
                factor /= (worldWidth + 2f * worldMarginX);
            }
            GL.Color3(1.0f, 1.0f, 1.0f);
            // Texture row t = 0 is the first row in memory, which is the top of the image, so it
            // is mapped to the top edge of the quad to keep the logo upright.
            GL.TexCoord2(0, 0);
            GL.Vertex2(factor * (worldMarginX + 0), 1f - factor * worldMarginY);
            GL.TexCoord2(1, 0);
            GL.Vertex2(factor * (worldMarginX + worldWidth), 1f - factor * worldMarginY);
            GL.TexCoord2(1, 1);
            GL.Vertex2(factor * (worldMarginX + worldWidth), 1f - factor * (worldSpace + worldMarginY));
            GL.TexCoord2(0, 1);
            GL.Vertex2(factor * (worldMarginX + 0), 1f - factor * (worldSpace + worldMarginY));
            GL.End();
            GL.Disable(EnableCap.Texture2D);

            // Restores the modelview first and then the projection, in the reverse order of the
            // pushes, ending with the matrix mode on Projection.
            GL.PopMatrix();

            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
        }

        /// <summary>
        /// Hit test for the button drawn by DrawHelpButton, using a circle of radius 32 inscribed
        /// in the 64-pixel square. For example, with w 800 and h 600 the centre is (752, 552), and
        /// a mouse at (760, 560) is about 11.3 px away, so it counts as a hit.
        /// </summary>
        public bool TestHelpButton(int w, int h, int mx, int my)
        {
            // The centre is 48 px from the right and bottom edges, the middle of the drawn
            // square's 16 to 80 px span. This matches only when my counts downward from the top
            // edge.
            float cx = w - (0.75f * m_HelpButtonSize);
            float cy = h - (0.75f * m_HelpButtonSize);

            float dx = cx - mx;
            float dy = cy - my;

            float r = (float)Math.Sqrt(dx * dx + dy * dy);

            if (r < 0.5f * m_HelpButtonSize)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws a pose as three 3-pixel lines from its origin: red along its X axis, green along Y
        /// and blue along Z, each size units long.
        /// </summary>
        public static void DrawPose(float size, Matrix44 pose)
        {
            // Multiplying the pose by the origin and by each axis tip gives the transformed
            // endpoints, which ToOpenGL turns into the drawing frame.
            Vector3 t = (pose * Vector3.Zero).ToOpenGL();
            Vector3 x = (pose * new Vector3(size, 0, 0)).ToOpenGL();
            Vector3 y = (pose * new Vector3(0, size, 0)).ToOpenGL();
            Vector3 z = (pose * new Vector3(0, 0, size)).ToOpenGL();

            // Without lighting, the Color3 calls colour the lines directly. Lighting is not turned
            // back on here.
            GL.Disable(EnableCap.Lighting);
            GL.LineWidth(3);
            GL.Begin(PrimitiveType.LineStrip);

            GL.Color3(1.0f, 0.0f, 0.0f);
            GL.Vertex3(t.x, t.y, t.z);
            GL.Vertex3(x.x, x.y, x.z);
            GL.End();

            GL.Begin(PrimitiveType.LineStrip);
            GL.Color3(0.0f, 1.0f, 0.0f);
            GL.Vertex3(t.x, t.y, t.z);
            GL.Vertex3(y.x, y.y, y.z);
            GL.End();

            GL.Begin(PrimitiveType.LineStrip);
            GL.Color3(0.0f, 0.0f, 1.0f);
            GL.Vertex3(t.x, t.y, t.z);
            GL.Vertex3(z.x, z.y, z.z);
            GL.End();
        }

        public void DrawHelpButton(float width, float height)
        {
            // sx and sy are the button's size as a fraction of the unit square. For example, width
            // 800 gives sx = 0.08, so the quad spans x 0.9 to 0.98, which is pixels 720 to 784,
            // leaving a 16 px margin.
            float sx = m_HelpButtonSize / width;
            float sy = m_HelpButtonSize / height;

            // switch to orthogonal projection and disable some flags
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Ortho(0, 1, 0, 1, -1, 1);

            GL.Disable(EnableCap.CullFace);
            GL.Disable(EnableCap.Lighting);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.PolygonMode(MaterialFace.Back, PolygonMode.Fill);
            GL.DepthMask(false);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);

            // draw world texture
            GL.Enable(EnableCap.Texture2D);
            GL.BindTexture(TextureTarget.Texture2D, this.m_HelpTexture);
            GL.Enable(EnableCap.Blend);
            // Depth and stencil tests are turned off so the button draws on top of the scene
            // whatever is already in those buffers. They stay off afterwards.
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.StencilTest);
            GL.Begin(PrimitiveType.Quads);

            // The colour is set before the first vertex so that all four corners share it and tint
            // the texture.
            if (IsHelpButtonHighlighted)
            {
                SetColor((Color)Application.Current.Resources["Branding_HighlightColor"], 1.0f);
            }
            else
            {
                SetColor((Color)Application.Current.Resources["Fluent.Ribbon.Colors.AccentBaseColor"], 1.0f);
            }

            GL.TexCoord2(0, 0);
            GL.Vertex2(1f - sx - 0.25f * sx, sy + 0.25f * sy);
            GL.TexCoord2(1, 0);
            GL.Vertex2(1f - 0.25f * sx, sy + 0.25f * sy);
            GL.TexCoord2(1, 1);
            GL.Vertex2(1f - 0.25f * sx, 0f + 0.25f * sy);
            GL.TexCoord2(0, 1);
            GL.Vertex2(1f - sx - 0.25f * sx, 0f + 0.25f * sy);
            GL.End();
            GL.Disable(EnableCap.Texture2D);

            GL.PopMatrix();

            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
        }

        /// <summary>
        /// Converts 0–255 channels to GL's 0–1 range. The colour's own alpha is ignored in favour
        /// of the alpha argument.
        /// </summary>
        private static void SetColor(Color color, float alpha)
        {
            GL.Color4((float)color.R / 255f, (float)color.G / 255f, (float)color.B / 255f, alpha);
        }

        /// <summary>
        /// The Virtual Box shall be displayed
        /// </summary>        
        public void DrawVirtualBox()
        {
            // Draws nothing unless the robot, its CYVIREL and an active virtual box all exist; the
            // != true check treats a null anywhere in the chain as inactive.
            RobotMaster Robot = KinematicsManager.Instance.Robot;

            if (Robot?.CYVIREL?.IsVirtualBoxActive != true)
            {
                return;
            }

            // Get Virtual Box corners
            Vector3 min = Robot.CYVIREL.VirtualBoxMin;
            Vector3 max = Robot.CYVIREL.VirtualBoxMax;

            // Get Virtual Box color
            Color colorVB = (Color)Application.Current.FindResource("Branding_HighlightColor");

            // Draw Virtual Box
            Vector3 corner1 = new Vector3(min.x, min.z, -max.y);
            Vector3 corner2 = new Vector3(max.x, min.z, -max.y);
            Vector3 corner3 = new Vector3(min.x, max.z, -max.y);
            Vector3 corner5 = new Vector3(min.x, min.z, -min.y);
            Vector3 corner6 = new Vector3(max.x, max.z, -min.y);
            Vector3 corner7 = new Vector3(min.x, max.z, -min.y);
            Vector3 corner8 = new Vector3(max.x, min.z, -min.y);
            Vector3 corner4 = new Vector3(max.x, max.z, -max.y);

            // Culling is turned off so that both sides of the translucent faces drawn below are
            // visible.
            GL.Disable(EnableCap.CullFace);

            // Quadratic edges
            GL.LineWidth(1);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Line);
            // Draws the box's 12 edges as separate line pairs, three from each of corners 1, 6, 5
            // and 3 with duplicates left out.
            GL.Begin(PrimitiveType.Lines);
            SetColor(colorVB, 1);
            GL.Vertex3(corner1.x, corner1.y, corner1.z);
            GL.Vertex3(corner2.x, corner2.y, corner2.z);

            GL.Vertex3(corner1.x, corner1.y, corner1.z);
            GL.Vertex3(corner3.x, corner3.y, corner3.z);

            GL.Vertex3(corner1.x, corner1.y, corner1.z);
            GL.Vertex3(corner5.x, corner5.y, corner5.z);

            GL.Vertex3(corner6.x, corner6.y, corner6.z);
            GL.Vertex3(corner7.x, corner7.y, corner7.z);

            GL.Vertex3(corner6.x, corner6.y, corner6.z);
            GL.Vertex3(corner8.x, corner8.y, corner8.z);

            GL.Vertex3(corner6.x, corner6.y, corner6.z);
            GL.Vertex3(corner4.x, corner4.y, corner4.z);

            GL.Vertex3(corner5.x, corner5.y, corner5.z);
            GL.Vertex3(corner8.x, corner8.y, corner8.z);

            GL.Vertex3(corner5.x, corner5.y, corner5.z);
            GL.Vertex3(corner7.x, corner7.y, corner7.z);

            GL.Vertex3(corner3.x, corner3.y, corner3.z);
            GL.Vertex3(corner7.x, corner7.y, corner7.z);

            GL.Vertex3(corner3.x, corner3.y, corner3.z);
            GL.Vertex3(corner4.x, corner4.y, corner4.z);

            GL.Vertex3(corner2.x, corner2.y, corner2.z);
            GL.Vertex3(corner8.x, corner8.y, corner8.z);

            GL.Vertex3(corner2.x, corner2.y, corner2.z);
            GL.Vertex3(corner4.x, corner4.y, corner4.z);
            GL.End();

            // Draw some grid for orientation
            GL.LineWidth(0.5f);
            GL.Begin(PrimitiveType.Lines);
            SetColor(colorVB, 1);

            // Ceiling and floor keep the lines inside the box at whole multiples of gridDist. For
            // example, with gridDist 1000, x from -1500 to 2200 gives indices -1 to 2, so lines at
            // -1000, 0, 1000 and 2000. If no multiple falls inside, the loop does not run.
            int StartXindex = (int)Math.Ceiling(corner1.x / this.gridDist);
            int EndXindex = (int)Math.Floor(corner6.x / this.gridDist);

            for (int i = StartXindex; i <= EndXindex; i++)
            {
                // Each plane of constant x is traced around the four faces parallel to the X axis
                // as a rectangle of four segments.
                GL.Vertex3(i * this.gridDist, corner1.y, corner1.z);
                GL.Vertex3(i * this.gridDist, corner6.y, corner1.z);

                GL.Vertex3(i * this.gridDist, corner1.y, corner6.z);
                GL.Vertex3(i * this.gridDist, corner6.y, corner6.z);

                GL.Vertex3(i * this.gridDist, corner6.y, corner1.z);
                GL.Vertex3(i * this.gridDist, corner6.y, corner6.z);

                GL.Vertex3(i * this.gridDist, corner1.y, corner1.z);
                GL.Vertex3(i * this.gridDist, corner1.y, corner6.z);
            }
            GL.End();

            GL.Begin(PrimitiveType.Lines);
            SetColor(colorVB, 1);
            int StartZindex = (int)Math.Ceiling(corner1.z / this.gridDist);
            // EndXindex is reused as the upper index for z, and again below for y.
            EndXindex = (int)Math.Floor(corner6.z / this.gridDist);

            for (int i = StartZindex; i <= EndXindex; i++)
            {
                GL.Vertex3(corner1.x, corner1.y, i * this.gridDist);
                GL.Vertex3(corner1.x, corner6.y, i * this.gridDist);

                GL.Vertex3(corner6.x, corner1.y, i * this.gridDist);
                GL.Vertex3(corner6.x, corner6.y, i * this.gridDist);

                GL.Vertex3(corner1.x, corner1.y, i * this.gridDist);
                GL.Vertex3(corner6.x, corner1.y, i * this.gridDist);

                GL.Vertex3(corner1.x, corner6.y, i * this.gridDist);
                GL.Vertex3(corner6.x, corner6.y, i * this.gridDist);
            }
            GL.End();

            GL.Begin(PrimitiveType.Lines);
            SetColor(colorVB, 1);

            int StartYindex = (int)Math.Ceiling(corner1.y / this.gridDist);
            EndXindex = (int)Math.Floor(corner6.y / this.gridDist);

            // Constant-height rings: each GL y level, which is robot z, is traced around the four
            // side faces.
            for (int i = StartYindex; i <= EndXindex; i++)
            {
                GL.Vertex3(corner1.x, i * this.gridDist, corner1.z);
                GL.Vertex3(corner1.x, i * this.gridDist, corner6.z);

                GL.Vertex3(corner6.x, i * this.gridDist, corner1.z);
                GL.Vertex3(corner6.x, i * this.gridDist, corner6.z);

                GL.Vertex3(corner1.x, i * this.gridDist, corner1.z);
                GL.Vertex3(corner6.x, i * this.gridDist, corner1.z);

                GL.Vertex3(corner1.x, i * this.gridDist, corner6.z);
                GL.Vertex3(corner6.x, i * this.gridDist, corner6.z);
            }
            GL.End();

            // Bounding box faces
            SetColor(colorVB, 0.125f);
            // Fill mode is set for both faces and is left that way for later drawing.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(corner1.x, corner1.y, corner1.z);
            GL.Vertex3(corner2.x, corner2.y, corner2.z);
            GL.Vertex3(corner4.x, corner4.y, corner4.z);
            GL.Vertex3(corner3.x, corner3.y, corner3.z);
            GL.End();

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(corner5.x, corner5.y, corner5.z);
            GL.Vertex3(corner8.x, corner8.y, corner8.z);
            GL.Vertex3(corner6.x, corner6.y, corner6.z);
            GL.Vertex3(corner7.x, corner7.y, corner7.z);
            GL.End();

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(corner1.x, corner1.y, corner1.z);
            GL.Vertex3(corner3.x, corner3.y, corner3.z);
            GL.Vertex3(corner7.x, corner7.y, corner7.z);
            GL.Vertex3(corner5.x, corner5.y, corner5.z);
            GL.End();

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(corner2.x, corner2.y, corner2.z);
            GL.Vertex3(corner4.x, corner4.y, corner4.z);
            GL.Vertex3(corner6.x, corner6.y, corner6.z);
            GL.Vertex3(corner8.x, corner8.y, corner8.z);
            GL.End();

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(corner1.x, corner1.y, corner1.z);
            GL.Vertex3(corner5.x, corner5.y, corner5.z);
            GL.Vertex3(corner8.x, corner8.y, corner8.z);
            GL.Vertex3(corner2.x, corner2.y, corner2.z);
            GL.End();

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(corner3.x, corner3.y, corner3.z);
            GL.Vertex3(corner7.x, corner7.y, corner7.z);
            GL.Vertex3(corner6.x, corner6.y, corner6.z);
            GL.Vertex3(corner4.x, corner4.y, corner4.z);
            GL.End();
        }


        /// <summary>
        /// Draws some ground plate.
        /// </summary>
        public void DrawGrid()
        {
            GL.MatrixMode(MatrixMode.Modelview);
            GL.Disable(EnableCap.CullFace);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Fill);
            GL.PolygonMode(MaterialFace.Back, PolygonMode.Fill);
            GL.Disable(EnableCap.Lighting);

            // The plate lies at GL y = 0, which is robot z = 0, and has robot y mirrored into -z,
            // the same mapping as the virtual box.
            Color color = (Color)Application.Current.Resources["Fluent.Ribbon.Colors.AccentBaseColor"];


            // Half alpha makes the plate semi-transparent, but only if blending is enabled when
            // this runs.
            SetColor(color, 0.5f);

            GL.Begin(PrimitiveType.Quads);
            GL.Vertex3(this.GroundPlateXMax, 0.0f, -this.GroundPlateYMax);
            GL.Vertex3(this.GroundPlateXMax, 0.0f, -this.GroundPlateYMin);
            GL.Vertex3(this.GroundPlateXMin, 0.0f, -this.GroundPlateYMin);
            GL.Vertex3(this.GroundPlateXMin, 0.0f, -this.GroundPlateYMax);
            GL.End();

            // draw the border (workspace, platform)
            GL.LineWidth(2);
            GL.PolygonMode(MaterialFace.Front, PolygonMode.Line);

            // The strip repeats the first corner at the end to close the border.
            GL.Begin(PrimitiveType.LineStrip);
            SetColor(color, 1);
            GL.Vertex3(this.GroundPlateXMax, 0.0f, -this.GroundPlateYMax);
            GL.Vertex3(this.GroundPlateXMin, 0.0f, -this.GroundPlateYMax);
            GL.Vertex3(this.GroundPlateXMin, 0.0f, -this.GroundPlateYMin);
            GL.Vertex3(this.GroundPlateXMax, 0.0f, -this.GroundPlateYMin);
            GL.Vertex3(this.GroundPlateXMax, 0.0f, -this.GroundPlateYMax);
            GL.End();

            // draw some grid for orientation
            SetColor(color, 1);
            GL.LineWidth(1);
            GL.Begin(PrimitiveType.Lines);
            // Lines fall at every multiple of gridDist inside the plate. With the defaults, Y from
            // -6000 to 10000 and gridDist 1000 give indices -6 to 10, which is 17 lines; X from
            // -3000 to 4000 gives 8.
            int StartYindex = (int)Math.Ceiling(this.GroundPlateYMin / this.gridDist);
            int EndYIndex = (int)Math.Floor(this.GroundPlateYMax / this.gridDist);
            for (int i = StartYindex; i <= EndYIndex; i++)
            {
                GL.Vertex3(this.GroundPlateXMin, 0.0f, -i * this.gridDist);
                GL.Vertex3(this.GroundPlateXMax, 0.0f, -i * this.gridDist);
            }
            int StartXindex = (int)Math.Ceiling(this.GroundPlateXMin / this.gridDist);
            int EndXIndex = (int)Math.Floor(this.GroundPlateXMax / this.gridDist);

            for (int i = StartXindex; i <= EndXIndex; i++)
            {
                GL.Vertex3(i * this.gridDist, 0.0f, -this.GroundPlateYMin);
                GL.Vertex3(i * this.gridDist, 0.0f, -this.GroundPlateYMax);
            }
            GL.End();
        }

        /// <summary>
        /// Called each frame before the scene geometry. It replaces both matrices and enables the
        /// two lights, but lighting as a whole is not switched on here.
        /// </summary>
        public void SetUpScene(float ratio, bool bStoreTransforms)
        {
            GL.ShadeModel(ShadingModel.Smooth);
            GL.Hint(HintTarget.PerspectiveCorrectionHint, HintMode.Nicest);
            GL.Enable(EnableCap.Light2);
            GL.Enable(EnableCap.Light1);

            GL.MatrixMode(MatrixMode.Projection);

            // Sets a 45° vertical field of view with aspect 1/ratio and a depth range of 10 to
            // 100000 scene units. A near plane of 10 keeps depth precision usable across the large
            // far distance.
            Matrix4d matrix = Matrix4d.CreatePerspectiveFieldOfView(Math.PI / 4.0, 1f / ratio, 10.0, 100000.0);
            GL.LoadIdentity();
            GL.LoadMatrix(ref matrix);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();

            // In fixed-function GL the last transform listed is applied first, so vertices are
            // translated by CamTrans, then rotated about Y, then about X.
            GL.Rotate(CamRotX, 1, 0, 0);
            GL.Rotate(CamRotY, 0, 1, 0);

            GL.Translate(CamTrans.x, CamTrans.y, CamTrans.z);

            // Copies the matrices just built, plus the current viewport (which is read here, not
            // set), into the public arrays so other code can use them without querying GL.
            if (bStoreTransforms)
            {
                GL.GetFloat(GetPName.ProjectionMatrix, projection);
                GL.GetInteger(GetPName.Viewport, viewport);
                GL.GetFloat(GetPName.ModelviewMatrix, modelview);
            }
        }
    }
}
