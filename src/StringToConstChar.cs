using System;
using System.Runtime.InteropServices;


namespace OpenGLCanvasBase
{
    /// <summary>
    /// Wraps a string as a null-terminated ANSI buffer in unmanaged memory for native calls that
    /// take const char*. The pointer stays valid only until Dispose.
    /// </summary>
    public class StringToConstChar : IDisposable
    {
        //=========================================================
        // Zuckerklasse, die das Kuddelmuddel im Umgang mit den Marshal-Funktionen verbirgt
        //=========================================================

        //---- F e l d e r ------------------------------------
        private bool empty;
        private IntPtr ptr;

        //---- K o n s t r u k t o r e n ----------------------
        public unsafe StringToConstChar(string str)
        {
            // A null string allocates nothing, so the pointer stays zero and Dispose frees
            // nothing.
            if(str == null)
                empty = true;
            else
                this.ptr = Marshal.StringToHGlobalAnsi(str);
        }

        //---- S o n s t i ges ---------------------------------
        public unsafe static implicit operator char* (StringToConstChar obj)
        {
            // Points into the unmanaged copy, not the managed string.
            return (char*)obj.ptr.ToPointer();
        }

        public unsafe static implicit operator sbyte* (StringToConstChar obj)
        {
            // The ANSI bytes as GL's const GLchar* takes them.
            return (sbyte*)obj.ptr.ToPointer();
        }

        //---- P r i v a t e   M e t h o d s -----------------------------------
        private void DestroyUnmanaged()
        {
            if (!empty) 
                Marshal.FreeHGlobal(ptr);
        }

        //---- D e s t r u k t o r ----------------------------
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) // finalizer
                return;

            DestroyUnmanaged();
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
