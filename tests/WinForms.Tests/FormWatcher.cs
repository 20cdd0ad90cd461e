using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinForms.Tests;

/// <summary>
/// Answers windows from the test thread's own message loop while a test waits in a modal call:
/// every message box is recorded (title and text) and answered, so no test can hang on one; other
/// forms are handed to a callback once.
/// </summary>
internal sealed class FormWatcher : IDisposable
{
    private static readonly FieldInfo? BoxText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)?.GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly Timer _timer = new Timer { Interval = 50 };
    private readonly HashSet<Form> _seen = new HashSet<Form>();

    public FormWatcher(Func<string, DialogResult>? answerBox = null, Action<Form>? onForm = null)
    {
        _timer.Tick += (s, e) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || !_seen.Add(form))
                    continue;

                if (form.GetType().DeclaringType == typeof(MessageBox))
                {
                    var text = (string?)BoxText?.GetValue(form) ?? "";
                    Boxes.Add((form.Text, text));
                    form.DialogResult = (answerBox ?? (_ => DialogResult.OK))(form.Text);
                }
                else
                {
                    onForm?.Invoke(form);
                }
            }
        };
        _timer.Start();
    }

    public List<(string Title, string Text)> Boxes { get; } = new List<(string, string)>();

    public void Dispose() => _timer.Dispose();
}
