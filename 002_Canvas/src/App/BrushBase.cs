using System;

namespace App
{
    /// <summary>
    /// Base class of brushes used for filling shapes.
    /// </summary>
    public abstract class BrushBase : IDisposable
    {
        /// <summary>
        /// Dispose does nothing here, so disposing a shared brush has no effect.
        /// </summary>
        protected BrushBase()
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
