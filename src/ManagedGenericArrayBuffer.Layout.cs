using System;

namespace OpenGLCanvasBase
{
    public sealed partial class ManagedGenericArrayBuffer
    {
        public void Activate()
        {
            throw new NotImplementedException();
        }

        public void Deactivate()
        {
            throw new NotImplementedException();
        }
    }
}
