/*
 * Inside a Wf.Dialog, Wf.Get reads back what Wf.Set wrote to a field's name. Closing the dialog
 * without setting DialogResult yields Cancel.
 */
using System.Windows.Forms;
using Wforms;
using Xunit;

namespace WinForms.Tests.Wforms;

public class DialogBindingTests
{
    [Fact]
    public void Dialog_field_reads_back_what_Set_wrote()
    {
        string? read = null;
        var result = Wf.Dialog("Teste", () => Wf.field("Nome", "nome"), cfg: f => f.Shown += (s, e) =>
        {
            Wf.Set("nome", "Ana");
            read = Wf.Get<string>("nome");
            f.Close();
        });

        Assert.Equal(DialogResult.Cancel, result);
        Assert.Equal("Ana", read);
    }
}
