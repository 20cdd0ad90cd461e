/*
 * Covers the Wf builder API. Controls are created by calls made inside a build callback,
 * registered under string names, and read or written with Wf.Get and Wf.Set against whichever
 * screen is current. Most tests go through WfWindow.Show, which builds a window, runs the checks
 * from its Shown event, closes it and rethrows any failure on the test thread. The tests cover
 * titles, each control helper, culture-invariant conversion, containers, menus and status bars,
 * navigation history, and the separate binding contexts of dialogs, extra windows and message
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Wforms;
using Xunit;

namespace WinForms.Tests.Wforms;

public class WfTests
{
    /// <summary>
    /// Row type whose ToString returns Nome, so a combo of these shows the names while Get still
    /// returns the object.
    /// </summary>
    private sealed class Linha
    {
        public string Nome { get; set; } = "";
        public override string ToString() => Nome;
    }

    /// <summary>
    /// Searches depth-first in pre-order: for each child it tries the child itself, then the first
    /// match in that child's subtree. It returns null when nothing matches, despite the
    /// null-forgiving operator.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c as T }.Concat(new[] { Find(c, match) })).FirstOrDefault(c => c != null && (match == null || match(c)))!;

    [Fact]
    public void Run_opens_the_main_window_with_the_app_name_in_its_title()
    {
        // The app name set here prefixes window titles, so "Teste" is shown as "Frota - Teste".
        Wf.InitApp("Frota");
        try
        {
            WfWindow.Show(() => Wf.label("Olá"), form =>
            {
                Assert.True(form.Visible);
                // The size argument sets ClientSize, not the outer window size.
                Assert.Equal(("Frota - Teste", new Size(420, 260)), (form.Text, form.ClientSize));
                Wf.SetWindowTitle("frota: linhas");
                Assert.Equal("frota: linhas", form.Text);
                // An explicit title replaces the whole caption, while a blank one falls back to
                // the app name alone.
                Wf.SetWindowTitle(" ");
                Assert.Equal("Frota", form.Text);
                Assert.Equal("Olá", Find<Label>(form).Text);
            }, size: (420, 260));
        }
        finally
        {
            // The app name is cleared again so later tests see plain "Teste" titles, which the
            // navigation test expects.
            Wf.InitApp("");
        }
    }

    [Fact]
    public void The_control_helpers_build_working_controls()
    {
        int actions = 0, asyncs = 0;
        var picture = Path.Combine(Path.GetTempPath(), "wf-test.png");
        // Writes a 4x4 PNG for the image helpers. The size check below confirms the loaded image
        // keeps 4x4 even when the box is 10x10.
        using (var bmp = new Bitmap(4, 4)) bmp.Save(picture);
        var modal = new Form();
        // The modal closes itself once shown, so clicking "Janela" returns promptly.
        modal.Shown += (s, e) => modal.Close();
        var linhas = new[] { new Linha { Nome = "L1" }, new Linha { Nome = "L2" } };
        ComboBox? cmb = null;
        TextBox? nome = null, t = null, narrow = null;

        WfWindow.Show(() =>
        {
            Wf.label("Rótulo");
            Wf.AddNamedLabel("Nomeado", "lbl");
            t = Wf.AddTextBox("t");
            narrow = Wf.textbox("narrow", x => x.Width = 120);
            nome = Wf.field("Nome", "nome");
            Wf.AddCheckBox("Ativo", true, "chk");
            cmb = Wf.combo(new[] { "Ônibus", "A\u251c\u00ba\u251c\u00fao" }, "cmb");
            Wf.combo(linhas, "linha");
            Wf.date("d");
            // The arguments are min 0, max 10 and value 50; Get later returns 10, so the start
            // value is clamped to the maximum.
            Wf.number(0, 10, 50, "n");
            Wf.progress(30, "p");
            Wf.list(new[] { "x", "y" }, name: "l");
            Wf.rich("texto", "r");
            // Likewise a start value of -5 reads back as 0, the slider's minimum.
            Wf.slider(0, 10, -5, "s");
            Wf.grid("g");
            Wf.image(picture, name: "imgPath");
            Wf.image(Image.FromFile(picture), new Size(10, 10), "img");
            // Index 1 selects "dois". The valued overload below selects by value 2, and Get<int>
            // returns that value rather than the caption.
            Wf.radio(new[] { "um", "dois" }, "rad", 1);
            Wf.radio(new[] { ("Um", 1), ("Dois", 2) }, "radv", 2);
            Wf.link("link", () => actions += 10, "lk");
            Wf.linkUrl("site", "http://127.0.0.1:9/", "lu");
            Wf.AddSeparator();
            // The casts choose the Action and Func<Task> overloads of the button helper.
            Wf.AddButton("Ação", (Action)(() => actions++));
            Wf.button("Assíncrono", (Func<Task>)(async () => { await Task.Yield(); asyncs++; }));
            Wf.button("Janela", modal);
        }, form =>
        {
            Assert.Equal("Nomeado", Wf.Get<string>("lbl"));
            // Get<string> on a combo gives the selected text, which is the first item by default.
            Assert.Equal((true, "Ônibus", 10m, 30, 0), (Wf.Get<bool>("chk"), Wf.Get<string>("cmb"), Wf.Get<decimal>("n"), Wf.Get<ProgressBar>("p")!.Value, Wf.Get<int>("s")));
            // The items come back as "Ônibus" and "Ação", so the combo does not store the escaped
            // second string unchanged.
            Assert.Equal(new[] { "Ônibus", "Ação" }, cmb!.Items.Cast<string>());
            Assert.Same(linhas[0], Wf.Get<Linha>("linha"));
            Assert.Equal(("dois", 2, "texto"), (Wf.Get<string>("rad"), Wf.Get<int>("radv"), Wf.Get<string>("r")));
            Assert.Equal(picture, Wf.Get<PictureBox>("imgPath")!.ImageLocation);
            Assert.Equal((new Size(10, 10), new Size(4, 4)), (Wf.Get<PictureBox>("img")!.Size, Wf.Get<PictureBox>("img")!.Image.Size));
            // A field is a caption label plus a textbox in the same parent, with the label as the
            // first child.
            Assert.Equal(("Nome", ""), (nome!.Parent.Controls[0].Text, Wf.Get<string>("nome")));
            Assert.Equal("", Wf.Get<string>("t"));
            Assert.Equal(120, narrow!.Width);

            Find<Button>(form, b => b.Text == "Ação").PerformClick();
            Find<Button>(form, b => b.Text == "Assíncrono").PerformClick();
            Find<Button>(form, b => b.Text == "Janela").PerformClick();
            // The async handler continues after Task.Yield, so its increment runs only once
            // DoEvents pumps the message loop. The link is never clicked, so actions stays 1
            // instead of 11.
            Application.DoEvents();
            Assert.Equal((1, 1), (actions, asyncs));
            Assert.True(modal.IsDisposed || !modal.Visible);
        });
    }

    [Fact]
    public void Set_and_Get_convert_in_the_invariant_culture_and_ignore_unknown_names()
    {
        var culture = CultureInfo.CurrentCulture;
        // pt-BR uses a decimal comma, so "1.5" parsing to 1.5 and 3.25 becoming "3.25" show that
        // conversion ignores the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            WfWindow.Show(() =>
            {
                Wf.textbox("t");
                Wf.check("c", name: "chk");
                Wf.date("d");
                Wf.number(0, 100, 0, "n");
                Wf.combo(new[] { "A", "B" }, "cmb");
                Wf.slider(0, 10, 0, "s");
                Wf.rich(name: "r");
                Wf.radio(new[] { "um", "dois" }, "rad");
                Wf.radio(new[] { ("Um", 1), ("Dois", 2) }, "radv", 1);
                Wf.grid("g");
                Wf.label("x", "lbl");
            }, form =>
            {
                Wf.Set("t", "1.5");
                Wf.Set("chk", "true");
                Wf.Set("d", new DateTime(2026, 5, 4));
                Wf.Set("n", 12.5);
                Wf.Set("cmb", "B");
                Wf.Set("s", "7");
                Wf.Set("r", 3.25);
                Wf.Set("rad", "dois");
                Wf.Set("radv", 2);
                var rows = new List<Linha> { new Linha { Nome = "L1" } };
                Wf.Set("g", rows);
                Wf.Set("lbl", 2.5);
                // Set on an unknown name is silently ignored.
                Wf.Set("nada", "ignored");

                Assert.Equal((1.5, true, new DateTime(2026, 5, 4), 12.5m), (Wf.Get<double>("t"), Wf.Get<bool>("chk"), Wf.Get<DateTime>("d").Date, Wf.Get<decimal>("n")));
                Assert.Equal(("B", 7, "3.25", "dois", "2.5"), (Wf.Get<string>("cmb"), Wf.Get<int>("s"), Wf.Get<string>("r"), Wf.Get<string>("rad"), Wf.Get<string>("lbl")));
                Assert.Same(rows, Wf.Get<List<Linha>>("g"));
                Assert.Equal(2, Wf.Get<int>("radv"));

                // Setting a combo to a missing item leaves "B" selected.
                Wf.Set("cmb", "Z");
                Assert.Equal("B", Wf.Get<string>("cmb"));
                // An unknown radio value clears the selection, so Get returns null.
                Wf.Set("rad", "três");
                Assert.Null(Wf.Get<string>("rad"));

                // Get on an unknown name returns the type's default.
                Assert.Equal((0, null), (Wf.Get<int>("nada"), Wf.Get<string>("nada")));
                Wf.Set("t", "abc");
                // Text that cannot be converted reads as 0.
                Assert.Equal(0, Wf.Get<int>("t"));
                // 101 is above the maximum of 100, so Set throws instead of clamping.
                Assert.Throws<ArgumentOutOfRangeException>(() => Wf.Set("n", 101));
                Assert.Throws<FormatException>(() => Wf.Set("chk", "talvez"));

                // AllValues maps each name to its current value and adds the form itself under
                // "_Form".
                var all = Wf.AllValues();
                Assert.Equal(("abc", (object)true, 7), (all["t"], all["chk"], all["s"]));
                Assert.Same(form, all["_Form"]);
            });
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Containers_nest_their_content_and_page_needs_a_note()
    {
        var boxes = new Dictionary<string, TextBox>();
        GroupBox? group = null;
        WfWindow.Show(() =>
        {
            // page throws until a note (tab control) has been created.
            Assert.Throws<InvalidOperationException>(() => Wf.page(0, () => { }));
            Wf.vStack(() => boxes["v"] = Wf.textbox());
            Wf.hStack(() => boxes["h"] = Wf.textbox());
            Wf.panel(() => boxes["p"] = Wf.textbox());
            group = Wf.group("Grupo", () => boxes["g"] = Wf.textbox());
            Wf.scroll(() => boxes["sc"] = Wf.textbox());
            Wf.note(new[] { "Um", "Dois" });
            // Page index 1 is the second tab, "Dois"; index 2 below is out of range for two tabs.
            Wf.page(1, () => boxes["pg"] = Wf.textbox());
        }, form =>
        {
            Assert.Equal(FlowDirection.TopDown, ((FlowLayoutPanel)boxes["v"].Parent).FlowDirection);
            Assert.Equal(FlowDirection.LeftToRight, ((FlowLayoutPanel)boxes["h"].Parent).FlowDirection);
            Assert.IsType<FlowLayoutPanel>(boxes["p"].Parent);
            Assert.Same(group, boxes["g"].Parent.Parent);
            // scroll puts its content in an inner container inside an AutoScroll panel.
            Assert.True(((Panel)boxes["sc"].Parent.Parent).AutoScroll);
            Assert.Equal("Dois", boxes["pg"].Parent.Text);
            Assert.Throws<ArgumentOutOfRangeException>(() => Wf.page(2, () => { }));
        });
    }

    [Fact]
    public void Menu_and_status_replace_the_previous_ones_and_menu_errors_become_a_message()
    {
        int opened = 0;
        using var watcher = new FormWatcher();
        WfWindow.Show(() => Wf.label("x"), form =>
        {
            Wf.menu(("Arquivo", new (string, Action)[] { ("Abrir", () => opened++) }));
            // The second menu call replaces the first, leaving exactly one MenuStrip. "-" becomes
            // a separator, and an exception thrown by an item is shown in an "Erro" box instead of
            // propagating.
            Wf.menu(("Arquivo", new (string, Action)[] { ("Abrir", () => opened++), ("-", null!), ("Falhar", () => throw new InvalidOperationException("quebrou")) }));
            var menu = form.Controls.OfType<MenuStrip>().Single();
            Assert.Same(menu, form.MainMenuStrip);
            var items = ((ToolStripMenuItem)menu.Items[0]).DropDownItems;
            Assert.IsType<ToolStripSeparator>(items[1]);
            items[0].PerformClick();
            items[2].PerformClick();
            Assert.Equal(1, opened);
            Assert.Equal(new[] { ("Erro", "quebrou") }, watcher.Boxes);

            Wf.status("Pronto");
            // The second status call also replaces the first; a null colour keeps the default
            // ForeColor.
            Wf.status(("Linha 1", Color.Red), ("Online", null));
            var labels = form.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().ToList();
            Assert.Equal(new[] { "Linha 1", "Online" }, labels.Select(l => l.Text));
            Assert.Equal(Color.Red, labels[0].ForeColor);
            Assert.NotEqual(Color.Red, labels[1].ForeColor);

            // The content host spans from the bottom of the menu to the top of the status strip.
            var host = form.Controls.OfType<Panel>().Single(p => p.Name == "__wf_content_host");
            Assert.Equal((menu.Bottom, form.Controls.OfType<StatusStrip>().Single().Top), (host.Top, host.Bottom));
        });
    }

    [Fact]
    public void Navigate_and_Back_switch_screens_and_their_bindings()
    {
        WfWindow.Show(() => Wf.field("Raiz", "raiz"), form =>
        {
            Assert.False(Wf.CanBack);
            // Back with no history does nothing.
            Wf.Back();
            Wf.menu(("Ir", new (string, Action)[] { ("Detalhe", () => { }) }));
            Wf.Set("raiz", "digitado");
            // Navigate titles the window with the screen title alone and applies its size.
            // Bindings switch to the new screen, so "raiz" is no longer found.
            Wf.Navigate("Detalhe", () => Wf.field("Detalhe", "det"), (300, 200));
            Assert.Equal((true, "Detalhe", new Size(300, 200)), (Wf.CanBack, form.Text, form.ClientSize));
            Assert.Equal((null, ""), (Wf.Get<string>("raiz"), Wf.Get<string>("det")));

            Wf.Back();
            // After Back the root field reads "" rather than "digitado", so the value typed before
            // navigating is not kept.
            Assert.Equal((false, "Teste", ""), (Wf.CanBack, form.Text, Wf.Get<string>("raiz")));
            Assert.Null(Wf.Get<string>("det"));

            Wf.Navigate("Outra", () => Wf.label("x"));
            // SetRoot clears the history, so CanBack is false even after the Navigate.
            Wf.SetRoot("Nova raiz", () => Wf.textbox("nova"));
            Assert.False(Wf.CanBack);
            Assert.Equal("", Wf.Get<string>("nova"));
        });
    }

    [Fact]
    public void Dialogs_windows_and_message_boxes_keep_their_own_context()
    {
        using var watcher = new FormWatcher(title => title == "Pergunta" ? DialogResult.Yes : DialogResult.OK);
        WfWindow.Show(() => Wf.field("Fora", "fora"), form =>
        {
            string? inside = null;
            var dialog = Wf.Dialog("Dentro", () => Wf.field("Dentro", "dentro"), cfg: d => d.Shown += (s, e) =>
            {
                // Inside the dialog "fora" is not visible, so the ?? falls through to "dentro".
                inside = Wf.Get<string>("fora") ?? Wf.Get<string>("dentro");
                d.DialogResult = DialogResult.OK;
            });
            Assert.Equal((DialogResult.OK, ""), (dialog, inside));
            Assert.Equal((null, ""), (Wf.Get<string>("dentro"), Wf.Get<string>("fora")));
            // A build that throws propagates the exception, and the outer screen's bindings are
            // still readable afterwards.
            Assert.Throws<InvalidOperationException>(() => Wf.Dialog("Falha", () => throw new InvalidOperationException("falhou")));
            Assert.Equal("", Wf.Get<string>("fora"));

            int mainThread = Thread.CurrentThread.ManagedThreadId, windowThread = 0;
            ApartmentState apartment = ApartmentState.Unknown;
            // ShowWinForm runs the window on another thread in the STA apartment. Closing it
            // without a result returns Cancel.
            var shown = Wf.ShowWinForm("Janela", () => Wf.label("x"), 200, 100, w => w.Shown += (s, e) =>
            {
                windowThread = Thread.CurrentThread.ManagedThreadId;
                apartment = Thread.CurrentThread.GetApartmentState();
                w.Close();
            });
            Assert.Equal(DialogResult.Cancel, shown);
            Assert.NotEqual(mainThread, windowThread);
            Assert.Equal(ApartmentState.STA, apartment);

            // ShowMessage uses the title "Aviso", which the watcher answers with OK.
            Assert.Equal(DialogResult.OK, Wf.ShowMessage("Salvo"));
            Assert.Equal(DialogResult.Yes, Wf.confirm("Sair?", "Pergunta"));
            Assert.Equal(new[] { ("Aviso", "Salvo"), ("Pergunta", "Sair?") }, watcher.Boxes);
            Wf.Relayout();
        });
    }
}
