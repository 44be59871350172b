using System;
using System.Windows.Input;

namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    /// <summary>
    /// Shows the wait cursor over the whole application from its creation until Dispose, which
    /// puts back the cursor that was set before.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private readonly Cursor _previous;

        public WaitCursor()
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previous;
        }
    }
}
