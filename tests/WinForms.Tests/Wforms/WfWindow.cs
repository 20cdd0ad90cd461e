using System;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Wforms;

namespace WinForms.Tests.Wforms;

internal static class WfWindow
{
    /// <summary>
    /// Builds a screen with Wf.Run (or Wf.Dialog), runs the checks once it is shown, closes it from
    /// its own Shown event and rethrows what the checks threw.
    /// </summary>
    public static void Show(Action build, Action<Form> whenShown, bool dialog = false, (int w, int h)? size = null)
    {
        Exception? failure = null;
        Action<Form> cfg = form => form.Shown += (s, e) =>
        {
            try { whenShown(form); }
            catch (Exception ex) { failure = ex; }
            finally { form.Close(); }
        };

        if (dialog)
            Wf.Dialog("Teste", build, size, cfg);
        else
            Wf.Run("Teste", build, size, cfg);

        if (failure != null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
