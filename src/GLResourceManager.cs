/*
 * Caches GL resources that outlive single drawing calls: bitmap font display lists keyed by Font,
 * and textures held through reference-counted handles. The single instance is created on first
 * use, and its constructor subscribes to the event raised before the last rendering context goes
 * away; that handler frees the fonts and drops the manager's own texture references. Each
 * CreateOrUpdateTexture overload first sweeps stored textures that no caller holds any more. It
 * then creates a texture when none is passed and uploads the data into it. Textures created
 * without claimed ownership stay in storage and can be found by label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using OpenGL;

namespace OpenGLCanvasBase
{
    public partial class GLResourceManager : IDisposable
    {
        //---- F i e l d s -------------------------
        static GLResourceManager m_instance;

        /// <summary>
        /// Keyed by the Font object; a font seen before returns its cached entry without new GDI or
        /// GL calls.
        /// </summary>
        readonly Dictionary<Font, FontInfo> m_fontStorage;
        /// <summary>
        /// Holds one reference per unclaimed texture; a texture whose count is back to 1 is held
        /// only here, and the next sweep releases it.
        /// </summary>
        readonly List<CountedRef<ManagedTexture>> m_textureStorage;
        //---------------------------------------------
        public static GLResourceManager Instance
        {
            get
            {
                // Created lazily on first access and never reset afterwards.
                if (m_instance == null)
                    m_instance = new GLResourceManager();
                return m_instance;
            }
        }

        /// <summary>
        /// Display lists are generated and filled here, so a GL context must be current on the
        /// calling thread.
        /// </summary>
        public unsafe FontInfo GetFont(IntPtr hdc, Font font)
        {
            FontInfo fi;
            if (m_fontStorage.TryGetValue(font, out fi) == false)
            {
                // The 96 lists cover character codes 32 through 127; list displayListBase + (c -
                // 32) holds the glyph of character c.
                UInt32 displayListBase = OpenGL.glGenLists(96);
                {
                    DeviceContextHandle* dc = (DeviceContextHandle*)hdc.ToPointer();
                    IntPtr pFontName = Marshal.StringToHGlobalUni(font.Name);
                    // FontStyle flags are Bold 1, Italic 2, Underline 4 and Strikeout 8, so each
                    // shift picks one bit. Bold|Underline (5) gives underline 1, italic 0,
                    // strikeout 0 and weight 700.
                    int strikeout = (int)font.Style >> 3 & 0x1;
                    int underline = (int)font.Style >> 2 & 0x1;
                    int italic = (int)font.Style >> 1 & 0x1;
                    int weight = (font.Style & FontStyle.Bold) == 0 ? 400 : 700;

                    // A negative height asks GDI to match the character height rather than the
                    // cell height; the size is truncated to whole units.
                    OpenGL.HFONT__* fnt = OpenGL.CreateFontW(-(int)font.Size, 0, 0, 0, weight, (uint)italic, (uint)underline, (uint)strikeout, 0, (uint)OpenGL.ConstWinGDI.OUT_TT_PRECIS, 0, (uint)OpenGL.ConstWinGDI.ANTIALIASED_QUALITY, 0, (char*)pFontName.ToPointer());
                    // The unmanaged copy of the face name is needed only for the CreateFontW call.
                    Marshal.FreeHGlobal(pFontName);
                    
                    // The font is selected only while the glyph bitmaps are built, and the
                    // previous font is restored afterwards.
                    OpenGL.HFONT__* oldFont = (OpenGL.HFONT__*)OpenGL.SelectObject(dc, fnt);
                    // A failed call is tried once more before throwing.
                    if (OpenGL.wglUseFontBitmapsW(dc, 32, 96, displayListBase) == 0)
                    {
                        if (OpenGL.wglUseFontBitmapsW(dc, 32, 96, displayListBase) == 0)
                        {
                            OpenGLCanvasException.Throw("wglUseFontBitmaps() failed");
                        }
                    }
                    OpenGL.SelectObject(dc, oldFont);
                    fi.GLFontDLs = displayListBase;
                    // The GDI font handle is kept in the cache entry rather than deleted here.
                    fi.FontID = (IntPtr)fnt;
                    m_fontStorage.Add(font, fi);
                }
            }
            return fi;
        }

        public CountedRef<ManagedTexture> CreateOrUpdateTexture(CountedRef<ManagedTexture> textureRef, String label, float[,] floatArray, int numMipmaps,
                                                                bool claimOwnership,
                                                                bool doNotUseImmutableStorage)
        {
            // Returns null without touching storage when float textures are unsupported, so a
            // caller of this overload gets no reference back.
            if (!GLExtensions.IsFloatTextureSupported())
                return null;
            // Every overload sweeps unused textures first, so a texture is freed on the next
            // create or update call, not at the moment a caller disposes its copy.
            ReleaseUnusedTextures();
            textureRef = CreateTextureIfNeeded(textureRef, label, claimOwnership, doNotUseImmutableStorage);
            // The upload goes through the returned reference, which may be a new copy rather than
            // the one passed in.
            UpdateTexturePrivate(textureRef.Value, floatArray, numMipmaps);
            return textureRef;
        }

        public CountedRef<ManagedTexture> CreateOrUpdateTexture(CountedRef<ManagedTexture> textureRef, String label, bool[,] boolArray, int numMipmaps,
                                                                bool claimOwnership,
                                                                bool doNotUseImmutableStorage)
        {
            ReleaseUnusedTextures();
            textureRef = CreateTextureIfNeeded(textureRef, label, claimOwnership, doNotUseImmutableStorage);
            UpdateTexturePrivate(textureRef.Value, boolArray, numMipmaps);
            return textureRef;
        }

        public CountedRef<ManagedTexture> CreateOrUpdateTexture(CountedRef<ManagedTexture> textureRef, String label, byte[] data, int numMipmaps,
                                                                int width, int height, bool isRgb,
                                                                bool hasAlpha, bool useInterpolation,
                                                                bool claimOwnership,
                                                                bool doNotUseImmutableStorage)
        {
            ReleaseUnusedTextures();
            textureRef = CreateTextureIfNeeded(textureRef, label, claimOwnership, doNotUseImmutableStorage);
            UpdateTexturePrivate(textureRef.Value, data, numMipmaps, width, height, isRgb, hasAlpha, useInterpolation);
            return textureRef;
        }

        public CountedRef<ManagedTexture> CreateOrUpdateTexture(CountedRef<ManagedTexture> textureRef, String label, Bitmap bmp, int numMipmaps,
                                                                bool useInterpolation,
                                                                bool only1D,
                                                                bool claimOwnership,
                                                                bool doNotUseImmutableStorage)
        {
            ReleaseUnusedTextures();
            textureRef = CreateTextureIfNeeded(textureRef, label, claimOwnership, doNotUseImmutableStorage);
            UpdateTexturePrivate(textureRef.Value, bmp, numMipmaps, useInterpolation, only1D);
            return textureRef;
        }

        public CountedRef<ManagedTexture> CreateOrUpdateTexture(CountedRef<ManagedTexture> textureRef, String label, byte[] data,
                                                                int width, bool isRgb,
                                                                bool hasAlpha, bool useInterpolation,
                                                                bool claimOwnership,
                                                                bool doNotUseImmutableStorage)
        {
            ReleaseUnusedTextures();
            textureRef = CreateTextureIfNeeded(textureRef, label, claimOwnership, doNotUseImmutableStorage);
            UpdateTexturePrivate(textureRef.Value, data, width, isRgb, hasAlpha, useInterpolation);
            return textureRef;
        }

        //------------------------------------------------------------------------------------


        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1"
            , Justification = "Suppressor")]
        public CountedRef<ManagedTexture> FindTexture(String label)
        {
            // Linear search that returns the first stored match; claimed textures are never stored
            // and so are never found. The stored reference itself comes back, not a copy, so
            // disposing it drops the storage's own count.
            foreach (CountedRef<ManagedTexture> tex in m_textureStorage)
                if (tex.Value.Label == label)
                    return tex;
            return null;
        }

        //------------------------------------------------------------------------------------
        private GLResourceManager()
        {
            m_fontStorage = new Dictionary<Font, FontInfo>();
            m_textureStorage = new List<CountedRef<ManagedTexture>>();
            // The handler is attached once, for the singleton, and is never detached.
            ManagedRenderingContext.DestroyingLastActiveRC += OnDestroyingLastActiveRC;
        }

        //-------------------------------------------------------------------------------------
        private CountedRef<ManagedTexture> CreateTextureIfNeeded(CountedRef<ManagedTexture> textureRef, String label,
                                                   bool claimOwnership,
                                                   bool doNotUseImmutableStorage)
        {
            // A new texture with claimOwnership false is stored, and the caller gets a copy of the
            // stored reference, so the texture lives until the caller disposes that copy. With
            // true, only the caller holds it.
            if (textureRef == null)
            {
                textureRef = new CountedRef<ManagedTexture>(new ManagedTexture(label, doNotUseImmutableStorage));
                if (!claimOwnership)
                {
                    m_textureStorage.Add(textureRef);
                    // Worked count: the new reference starts at 1 and the copy raises it to 2.
                    // After the caller disposes its copy the count is 1, IsLast holds, and the
                    // next sweep disposes the stored reference, which frees the texture.
                    textureRef = textureRef.Copy();
                }
            }
            else if (claimOwnership)
                textureRef = textureRef.Copy();
            // An existing reference with claimOwnership true comes back as a fresh copy one count
            // higher; with false, the same reference is returned.
            return textureRef;
        }

        //------------------------------------------------------------------------------------
        private void ReleaseUnusedTextures()
        {
            // Candidates are gathered first because removing from a List while enumerating it
            // throws.
            List<CountedRef<ManagedTexture>> removableTextures = new List<CountedRef<ManagedTexture>>();

            foreach (CountedRef<ManagedTexture> tex in m_textureStorage)
            {
                // IsLast means the storage's reference is the only one left.
                if (tex.IsLast)
                    removableTextures.Add(tex);
            }
            foreach (CountedRef<ManagedTexture> tex in removableTextures)
            {
                // Disposing drops the count to 0, which disposes the texture itself.
                m_textureStorage.Remove(tex);
                if (tex != null)
                    tex.Dispose();
            }
        }

        /// <summary>
        /// Raised while the last context is still listed as active, so deletions routed through
        /// RunOnAnyContext can still run.
        /// </summary>
        private void OnDestroyingLastActiveRC(object sender, EventArgs e)
        {
            // everything not explicitly claimed to be handled by the calling code is freed here.
            ReleaseAllFontsPrivate(m_fontStorage);

            // Each Dispose drops only the storage's count; a texture still held through a caller's
            // copy survives until that copy is disposed.
            foreach (IDisposable idisp in m_textureStorage)
                if (idisp != null)
                    idisp.Dispose();
            m_textureStorage.Clear();
        }

        //---- I m p l e m e n t a t i o n  o f  I D i s p o s a b l e -------
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
