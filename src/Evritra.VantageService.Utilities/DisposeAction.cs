/*
 * Runs the given action on the first Dispose only; later calls do nothing because the action is
 * cleared.
 */
using System;

namespace Evritra.VantageService.Utilities
{
    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action?.Invoke();
            _action = null;
        }
    }
}
