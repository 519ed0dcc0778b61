/*
 * Manages an off-screen OpenGL render target: a multisampled colour texture and a depth-stencil
 * renderbuffer that the scene is drawn into, plus a single-sample result framebuffer that is
 * created on first use and receives the resolved image for reading back. UpdateSize must run
 * first, because it creates and sizes the multisampled objects. BindFramebuffer then makes it the
 * draw target, and CopyToScreen or CopyToResultBuffer blit the image out. Every public method
 * takes the same write lock, so resizing, binding, copying and Destroy never run at the same time
 * on different threads. All GL calls still need a current context. Destroy frees every object and
 * resets the sizes, so the next UpdateSize rebuilds from scratch.
 */
using System;
using System.Reflection;
using OpenTK.Graphics.OpenGL;
using log4net;
using System.Threading;

namespace RobotControl.Scene
{
    public class MultisampledFramebuffer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Size of the multisampled attachments, set only by UpdateSize. It is also the source and
        /// destination rectangle of both blits.
        /// </summary>
        private int m_width;
        private int m_height;

        /// <summary>
        /// Size the result texture was last allocated for. CopyToResultBuffer compares it with
        /// m_width/m_height to decide whether to reallocate.
        /// </summary>
        private int m_widthResult;
        private int m_heightResult;

        /// <summary>
        /// Zero means "never sized". UpdateSize clamps requests to at least 1, so its first call
        /// can never match this value and always allocates.
        /// </summary>
        private int m_antiAliasingSamples = 0;

        private readonly PixelInternalFormat m_pixelFormat;

        /// <summary>
        /// GL object names use -1 as "not generated". Creation checks `&lt; 0` and deletion checks
        /// `&gt;= 0`.
        /// </summary>
        public int Framebuffer { get; private set; } = -1;
        public int FramebufferResult { get; private set; } = -1;
        private int m_texture = -1;
        private int m_textureResult = -1;
        private int m_renderbuffer = -1;

        /// <summary>
        /// Only the write lock is ever taken, so the lock acts as a plain mutex around all GL work
        /// on these objects.
        /// </summary>
        private readonly ReaderWriterLockSlim m_bufferLock = new ReaderWriterLockSlim();

        public MultisampledFramebuffer(PixelInternalFormat pixelFormat)
        {
            m_pixelFormat = pixelFormat;
        }

        public void BindFramebuffer()
        {
            m_bufferLock.EnterWriteLock();
            try
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, Framebuffer);
                // Multisampling is enabled only for more than one sample. With the clamped minimum
                // of 1 it is turned off even though the texture is still a multisample texture.
                if (m_antiAliasingSamples > 1) GL.Enable(EnableCap.Multisample);
                else GL.Disable(EnableCap.Multisample);
            }
            finally
            {
                m_bufferLock.ExitWriteLock();
            }
        }

        public void BindFramebufferResult()
        {
            m_bufferLock.EnterWriteLock();
            try
            {
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, FramebufferResult);
            }
            finally
            {
                m_bufferLock.ExitWriteLock();
            }
        }

        public void UpdateSize(int width, int height, int antiAliasingSamples)
        {
            m_bufferLock.EnterWriteLock();
            try
            {
                // Zero or negative requests become 1, so a "no anti-aliasing" setting still
                // produces a valid multisample texture with one sample.
                if (antiAliasingSamples < 1)
                {
                    antiAliasingSamples = 1;
                }

                // This runs after clamping, so 0 and 1 count as equal. For example, calling every
                // frame with 800, 600, 4 reallocates only on the first call or when one of the
                // three values changes.
                if (m_width == width && m_height == height && m_antiAliasingSamples == antiAliasingSamples)
                {
                    return;
                }

                m_width = width;
                m_height = height;
                m_antiAliasingSamples = antiAliasingSamples;

                // Object names are generated once and reused across resizes. Only their storage is
                // re-specified.
                if (Framebuffer < 0)
                {
                    Framebuffer = GL.GenFramebuffer();
                }

                GL.BindFramebuffer(FramebufferTarget.Framebuffer, Framebuffer);

                if (m_texture < 0)
                {
                    m_texture = GL.GenTexture();
                }
                GL.BindTexture(TextureTarget.Texture2DMultisample, m_texture);
                // Storage is re-specified at the new size and sample count on every real change.
                GL.TexImage2DMultisample(TextureTargetMultisample.Texture2DMultisample, m_antiAliasingSamples, m_pixelFormat, width, height, true);
                GL.BindTexture(TextureTarget.Texture2DMultisample, 0);
                GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2DMultisample, m_texture, 0);

                if (m_renderbuffer < 0)
                {
                    m_renderbuffer = GL.GenRenderbuffer();
                }
                GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, m_renderbuffer);
                // Depth-stencil storage uses the same sample count and size as the colour texture,
                // which GL requires for the framebuffer to be complete.
                GL.RenderbufferStorageMultisample(RenderbufferTarget.Renderbuffer, m_antiAliasingSamples, RenderbufferStorage.Depth24Stencil8, m_width, m_height);
                GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);
                GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthStencilAttachment, RenderbufferTarget.Renderbuffer, m_renderbuffer);

                // An incomplete framebuffer is only logged. The method still finishes and unbinds,
                // and drawing into it later will fail in GL.
                var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                if (status != FramebufferErrorCode.FramebufferComplete)
                {
                    log.ErrorFormat("Framebuffer is not complete: {0}", status);
                }

                // Restores the default binding, so callers must use BindFramebuffer before drawing
                // into this buffer.
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            }
            finally
            {
                m_bufferLock.ExitWriteLock();
            }
        }

        public void Destroy()
        {
            m_bufferLock.EnterWriteLock();
            try
            {
                // Deletes only names that were actually generated, so calling Destroy twice, or
                // before UpdateSize, issues no deletes.
                if (Framebuffer >= 0)
                {
                    GL.DeleteFramebuffer(Framebuffer);
                }
                if (FramebufferResult >= 0)
                {
                    GL.DeleteFramebuffer(FramebufferResult);
                }

                if (m_texture >= 0)
                {
                    GL.DeleteTexture(m_texture);
                }
                if (m_textureResult >= 0)
                {
                    GL.DeleteTexture(m_textureResult);
                }

                if (m_renderbuffer >= 0)
                {
                    GL.DeleteRenderbuffer(m_renderbuffer);
                }

                // Resetting names to -1 and samples to 0 forces the next UpdateSize and
                // CopyToResultBuffer to regenerate everything instead of early-returning.
                Framebuffer = FramebufferResult = -1;
                m_texture = m_textureResult = -1;
                m_renderbuffer = -1;
                m_width = m_height = 0;
                m_widthResult = m_heightResult = 0;
                m_antiAliasingSamples = 0;
            }
            finally
            {
                m_bufferLock.ExitWriteLock();
            }
        }

        public void CopyToScreen(int screenFramebuffer)
        {
            m_bufferLock.EnterWriteLock();
            try
            {
                // Returns silently if this buffer was never created or the target is not a
                // framebuffer name. glIsFramebuffer reports false for 0, so a target of 0 returns
                // without copying.
                if (!GL.IsFramebuffer(Framebuffer) || !GL.IsFramebuffer(screenFramebuffer)) return;

                GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, Framebuffer);
                GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, screenFramebuffer);
                // Blitting from the multisampled source resolves the samples into one colour per
                // pixel. Source and destination rectangles are equal, so Nearest does no scaling.
                // The draw binding is left pointing at the screen framebuffer.
                GL.BlitFramebuffer(0, 0, m_width, m_height, 0, 0, m_width, m_height,
                    ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
            }
            finally
            {
                m_bufferLock.ExitWriteLock();
            }
        }

        public void CopyToResultBuffer(PixelInternalFormat pixelInternalFormat, PixelFormat pixelFormat)
        {
            m_bufferLock.EnterWriteLock();
            try
            {
                // The result texture is reallocated only when the size changed. Format arguments
                // passed at an unchanged size are ignored, and the texture keeps the formats it
                // was first created with.
                if (m_widthResult != m_width || m_heightResult != m_height)
                {
                    m_widthResult = m_width;
                    m_heightResult = m_height;

                    if (FramebufferResult < 0)
                    {
                        FramebufferResult = GL.GenFramebuffer();
                    }

                    GL.BindFramebuffer(FramebufferTarget.Framebuffer, FramebufferResult);

                    if (m_textureResult < 0)
                    {
                        m_textureResult = GL.GenTexture();
                    }
                    GL.BindTexture(TextureTarget.Texture2D, m_textureResult);
                    // Create image for colors
                    GL.TexImage2D(TextureTarget.Texture2D, 0, pixelInternalFormat,
                        m_widthResult, m_heightResult, 0, pixelFormat, PixelType.Byte, IntPtr.Zero);
                    GL.BindTexture(TextureTarget.Texture2D, 0);
                    GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                        TextureTarget.Texture2D, m_textureResult, 0);

                    // As with the multisampled buffer, an incomplete result buffer is only logged,
                    // and the blit below still runs.
                    var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
                    if (status != FramebufferErrorCode.FramebufferComplete)
                    {
                        log.ErrorFormat("SceneManager: Read framebuffer is not complete: {0}", status);
                    }
                }

                // Resolves the current multisampled image into the result texture at the same
                // size.
                GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, Framebuffer);
                GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, FramebufferResult);
                GL.BlitFramebuffer(0, 0, m_width, m_height, 0, 0, m_width, m_height,
                    ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
                // Only the read binding is reset, and draw stays on FramebufferResult. Reading
                // pixels needs BindFramebufferResult first, which binds it as both read and draw
                // target.
                GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, 0);
            }
            finally
            {
                m_bufferLock.ExitWriteLock();
            }
        }
    }
}
