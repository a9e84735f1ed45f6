using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CommonLib.Common
{
    /// <summary>
    /// Wraps work handed to another thread so that its failure is traced; the exception still
    /// reaches the caller.
    /// </summary>
    public static class TaskExceptionHelper
    {
        public static Action ExceptionBoundary(Action action)
        {
            return () =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    throw;
                }
            };
        }

        public static Func<Task> ExceptionBoundary(Func<Task> func)
        {
            return async () =>
            {
                try
                {
                    await func().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                    throw;
                }
            };
        }
    }
}
