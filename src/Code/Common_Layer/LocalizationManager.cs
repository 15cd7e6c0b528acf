using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// Excel's object model wants en-US on the calling thread. Switches nest and come from several
    /// threads, so each thread keeps its own stack of the cultures that its switches replaced.
    /// </summary>
    public class LocalizationManager
    {
        #region Fields

        private static readonly CultureInfo _excelCulture = new CultureInfo("en-US");

        [System.ThreadStatic]
        private static Stack<CultureInfo[]> _replaced;

        #endregion

        #region Methods

        public void SwitchThreadLanguage()
        {
            if (_replaced == null)
            {
                _replaced = new Stack<CultureInfo[]>();
            }

            Thread thread = Thread.CurrentThread;
            _replaced.Push(new[] { thread.CurrentCulture, thread.CurrentUICulture });
            thread.CurrentCulture = _excelCulture;
            thread.CurrentUICulture = _excelCulture;
        }

        public void RestoreThreadLanguage()
        {
            // A restore without its switch has nothing to put back.
            if (_replaced == null || _replaced.Count == 0)
            {
                return;
            }

            CultureInfo[] cultures = _replaced.Pop();
            Thread.CurrentThread.CurrentCulture = cultures[0];
            Thread.CurrentThread.CurrentUICulture = cultures[1];
        }

        #endregion
    }
}
