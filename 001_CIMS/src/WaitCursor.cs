using System;
using System.Windows.Input;

namespace CIMS
{
    /// <summary>
    /// Shows the wait cursor over the whole application until disposed, then puts back the
    /// cursor that was shown before.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private Cursor m_previous_cursor;

        public WaitCursor()
        {
            m_previous_cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = m_previous_cursor;
        }
    }
}
