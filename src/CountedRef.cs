using System;
using System.Threading;

namespace OpenGLCanvasBase
{
    //---- Helper Type -------------------------------------
    internal class RefInt
    {
        public int Value;
    }

    //----------------------------------------------------------------------

    public class CountedRef<T> : IDisposable
        where T : class
    {
        //---- F e l d e r ------------------------------------
        private T m_value; // null if disposed!
        /// <summary>
        /// One counter object is shared by every copy of the same value, so all copies count up and
        /// down the same number.
        /// </summary>
        private RefInt m_usageCount;

        //---- P r o p e r t i e s ------------------------
        public T Value
        {
            get
            {
                return m_value;
            }
        }

        /// <summary>
        /// True when this is the only live reference left, e.g. a stored texture entry after every
        /// caller has released its copy.
        /// </summary>
        public bool IsLast
        {
            get
            {
                return m_usageCount.Value == 1;
            }
        }

        //---- K o n s t r u k t o r e n ----------------------
        public CountedRef(T value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            m_value = value;
            m_usageCount = new RefInt() { Value = 1 };
        }

        /// <summary>
        /// Shares the value and the counter of other and raises the count by one, e.g. from 1 to 2.
        /// </summary>
        public CountedRef(CountedRef<T> other)
        {
            if (other == null)
                throw new ArgumentNullException("other");
            if (other.m_value == null)
                throw new ArgumentException("other is already disposed");

            m_value = other.m_value;
            m_usageCount = other.m_usageCount;

            // A result of 1 means the count had already reached 0, so the value was disposed
            // between the null check above and this increment.
            if (Interlocked.Increment(ref m_usageCount.Value) == 1)
                throw new InvalidOperationException("other was disposed meanwhile");
        }

        //---- S o n s t i ges ---------------------------------
        private void DisposeInternal()
        {
            ReleasePrivate();
        }

        /// <summary>
        /// Each copy counts as its own reference and must be disposed on its own.
        /// </summary>
        public CountedRef<T> Copy()
        {
            return new CountedRef<T>(this);
        }

        //---- P r i v a t e   M e t h o d s ---------------------
        private void ReleasePrivate()
        {
            if (m_value == null)
                throw new InvalidOperationException("already disposed");
            // Only the release that brings the count to 0 disposes the value. For example, with a
            // count of 2, the first release leaves 1 and the second disposes.
            if (Interlocked.Decrement(ref m_usageCount.Value) == 0)
            {
                IDisposable disposable = m_value as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
            }
            // Marks this copy as released, so a second Dispose throws InvalidOperationException.
            m_value = null;
        }

        //---- I m p l e m e n t a t i o n  o f  I D i s p o s a b l e -------
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) // finalizer
            {
                DisposeInternal();
                return;
            }

            DisposeInternal();
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
