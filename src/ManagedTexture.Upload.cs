using System;

namespace OpenGLCanvasBase
{
    public sealed partial class ManagedTexture
    {
        private void DestroyUnmanaged() { throw new NotImplementedException(); }
    }
}
