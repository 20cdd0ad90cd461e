using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics;

namespace Wforms
{
    /// <summary>
    /// A fluent helper class for building Windows Forms in a declarative API style similar to SwiftUI.
    /// </summary>
    public static class Wf
    {
        // Funções com sufixos para todos os controlos principais
        #region WinForms Snippet
        // Global defaults to control layout
        /// <summary>
        /// Default width for controls when not specified by user
        /// </summary>
        public static int DefaultWidth { get; set; } = 250;
        
        /// <summary>
        /// Default margin/gap between controls
        /// </summary>
        public static int DefaultGap { get; set; } = 8;
        
        // Context-scoped state (thread-safe with AsyncLocal)
        private static readonly AsyncLocal<WfContext?> _currentContext = new AsyncLocal<WfContext?>();
        private const string __wfRootBuilderKey = "__wf_root_builder";
        private static string _globalAppName = "";
        
        // Helper to get current context or throw if not initialized
        private static WfContext Ctx => _currentContext.Value ?? throw new InvalidOperationException("Nenhum contexto Wf foi iniciado. Use Wf.Run() ou Wf.Dialog().");
        
        // Internal helper that wraps the common Add pattern: context, setup, bindings, margin
        private static T Add<T>(T c, Action<T>? setup = null, string? name = null) where T : Control
        {
            // setup runs before the defaults below, so a width or AutoSize set by the caller is
            // seen and kept: a width that setup changed from the control's own one was set
            // explicitly.
            var ownWidth = c.Width;
            setup?.Invoke(c);
            var widthSet = c.Width != ownWidth;
            
            // Apply sensible defaults only when the control doesn't specify size
            // and only for controls commonly composed into vertical stacks.
            switch (c)
            {
                // A width that setup left as the control's own counts as "not set"; any width the
                // caller gave is left alone.
                case TextBox t when !widthSet:
                    t.Width = DefaultWidth;
                    break;
                case ComboBox cb when !widthSet:
                    cb.Width = DefaultWidth;
                    break;
                case Button b when !b.AutoSize:
                    b.AutoSize = true;
                    break;
                case CheckBox cb when !cb.AutoSize:
                    cb.AutoSize = true;
                    break;
                case Label l when !l.AutoSize:
                    l.AutoSize = true;
                    break;
            }
            
            // Apply default margin if no margin is specified (default Padding is 0,0,0,0)
            if (c.Margin == default(Padding))
            {
                // Default: 0 left/top/right, DefaultGap bottom
                c.Margin = new Padding(0, 0, 0, DefaultGap);
            }

            // If current context is a Panel, ensure controls that should fill
            // the panel (scroll/note/tabcontrol) auto-size to the panel width
            // so scrollbars / note styling can apply. Respect explicit sizes.
            try
            {
                // Only a plain Panel (such as the content host or a scroll panel) gets fill
                // behaviour; flow panels lay out their children themselves.
                if (_context is Panel panel && !(_context is FlowLayoutPanel))
                {
                    // Controls that already dock are left as they are.
                    if (c.Dock == DockStyle.None)
                    {
                        // Nested flow panels dock to the top of the panel
                        if (c is FlowLayoutPanel fsp)
                            fsp.Dock = DockStyle.Top;

                        // For single-line text-input controls, anchor them to the full right edge
                        // so they grow with the window width (only when width not explicitly set)
                        if (c is TextBoxBase || c is ComboBox || c is NumericUpDown || c is DateTimePicker || c is ListBox || c is RichTextBox)
                        {
                            // Anchoring to the right makes the control grow with the panel's width
                            // once it is resized.
                            c.Anchor |= AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                            // compute available width within panel padding and ensure at least DefaultWidth
                            var avail = panel.ClientSize.Width - (panel.Padding.Left + panel.Padding.Right) - (c.Margin.Left + c.Margin.Right);
                            // Only enforce DefaultWidth when user didn't request a specific size
                            // (widthSet tells that setup gave an explicit width)
                            if (avail > 0 && c.Width < avail && c.Width <= DefaultWidth && !widthSet)
                                c.Width = avail; // ignore smaller defaults so controls grow
                            // if avail <= 0 (rare during construction), leave as is
                        }
                    }
                }
            }
            catch
            {
                // swallow any layout adaptation errors to avoid breaking UI creation
            }
            
            // The control goes to whatever container is on top of the context stack; the name is
            // recorded only when it is not blank, and a repeated name replaces the earlier entry.
            _context.Controls.Add(c);
            // A later control with the same name replaces the earlier entry in the bindings map.
            if (!string.IsNullOrWhiteSpace(name)) _bindings[name!] = c;
            return c;
        }
        #endregion

        #region label Wrappers (snippet: AddLabel/label)
        // Recomendado: wrappers simples usadas pelo snippet (AddLabel, AddCheckBox, AddButton, AddTextBox)
        /// <summary>
        /// Cria um Label sem nome (wrapper para label).
        /// </summary>
        public static Label AddLabel(string text, Action<Label>? cfg = null) => label(text, cfg);

        /// <summary>
        /// Cria um Label com nome opcional (wrapper para label).
        /// </summary>
        public static Label AddNamedLabel(string text, string name, Action<Label>? cfg = null) => label(text, name, cfg);
        #endregion

        #region TextBox Wrappers (snippet: AddTextBox / textbox)
        /// <summary>
        /// Cria uma TextBox; se <paramref name="name"/> for informado, registra o binding na Form.
        /// Retorna a instância da TextBox.
        /// </summary>
        public static TextBox AddTextBox(string? name = null, Action<TextBox>? cfg = null) => textbox(name, cfg);
        #endregion

        #region CheckBox Wrappers (snippet: AddCheckBox / check)
        /// <summary>
        /// Cria uma CheckBox e adiciona ao contexto atual (Form ou contêiner). Retorna a instância da CheckBox.
        /// </summary>
        public static CheckBox AddCheckBox(string text, bool val = false, string? name = null, Action<CheckBox>? cfg = null) => check(text, val, name, cfg);
        #endregion

        #region Button Wrappers (snippet: AddButton / button)
        /// <summary>
        /// Cria um Button que executa a <paramref name="act"/> fornecida (Action), Func<Task>, ou abre um Form.
        /// Exemplo: Wf.AddButton("Salvar", () => { /* sync code */ });
        /// Exemplo async: Wf.AddButton("Salvar", async () => { await SaveAsync(); });
        /// Exemplo abrir janela: Wf.AddButton("Cliente", new FormCliente());
        /// </summary>
        public static Button AddButton(string text, object act, Action<Button>? cfg = null) => button(text, act, cfg);
        #endregion

        #region Dialog Helpers
        /// <summary>
        /// Exibe uma mensagem modal sincronizada com a UI thread.
        /// </summary>
        public static DialogResult ShowMessage(string text, string title = "Aviso")
        {
            DialogResult result = DialogResult.None;
            // With no context started, _form throws and RunOnUI swallows the exception, so the
            // message is not shown and None is returned.
            RunOnUI(() => result = MessageBox.Show(_form, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information));
            return result;
        }

        /// <summary>
        /// Exibe uma confirmação (Sim/Não) sincronizada com a UI thread.
        /// </summary>
        public static DialogResult confirm(string text, string title = "Confirmação")
        {
            DialogResult result = DialogResult.None;
            // Returns None instead of Yes/No when the box could not be shown, so callers should
            // test for Yes rather than for No.
            RunOnUI(() => result = MessageBox.Show(_form, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question));
            return result;
        }
        #endregion

        #region Two-way binding helpers (snippet: Wf.Set / Wf.Get)
        /// <summary>
        /// Envia um valor para o controle registrado com o nome informado no estado do App.
        /// - TextBox: aceita string (usa ToString)
        /// - CheckBox: aceita bool
        /// - DateTimePicker: aceita DateTime
        /// - NumericUpDown: aceita numérico
        /// - ComboBox: aceita string (seleciona se itens contiverem o valor)
        /// - ProgressBar, ListBox, RichTextBox, etc. Deixado como extensível.
        /// </summary>
        public static void Set(string name, string? value) => Set<string>(name, value);

        /// <summary>
        /// Recupera o valor atual do controle registrado com o nome informado no estado do App.
        /// Retorna o valor convertido para o tipo T quando possível, caso contrário retorna default(T) ou null.
        /// </summary>
        public static T? Get<T>(string name)
        {
            // An unknown name yields default(T) instead of throwing.
            if (!_bindings.TryGetValue(name, out var c)) return default;

            // Extrai valor bruto do controle
            object? raw = c switch
            {
                TextBox t => t.Text,
                CheckBox cb => cb.Checked,
                DateTimePicker dtp => dtp.Value,
                NumericUpDown num => num.Value,
                ComboBox cmb => cmb.SelectedItem ?? cmb.Text,
                ListBox l => l.SelectedItem,
                TrackBar tr => tr.Value,
                RichTextBox r => r.Text,
                FlowLayoutPanel flp when string.Equals(flp.Tag as string, "Wf.Radio", StringComparison.Ordinal)
                    => flp.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked)?.Text,
                FlowLayoutPanel flp when string.Equals(flp.Tag as string, "Wf.Radio.Values", StringComparison.Ordinal)
                    => flp.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked)?.Tag,
                DataGridView dg => dg.DataSource,
                _ => typeof(T).IsAssignableFrom(c.GetType()) ? c : c.Text
            };

            // Se o tipo já bate, retorna direto
            if (raw is T tv) return tv;

            // Caso contrário, tenta converter para T
            if (raw is null) return default;
            // Conversion uses invariant culture, so "1.5" parses as one and a half whatever the
            // machine's locale.
            try
            {
                // ChangeType only works for IConvertible values; other types, such as a grid
                // DataSource, fall through to default.
                return (T?)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                // Falha de conversão -> retorna default para o tipo
                return default;
            }
        }

        /// <summary>
        /// Defines value in control using Set API.
        /// </summary>
        public static void Set<T>(string name, T value)
        {
            // An unknown name is ignored silently.
            if (!_bindings.TryGetValue(name, out var c)) return;
            switch (c)
            {
                // Values are formatted with invariant culture so a later Get with the same culture
                // can read them back.
                case TextBox t:
                    t.Text = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    break;
                case CheckBox cb:
                    // These conversions can throw, for example when a non-boolean string is given,
                    // and the exception reaches the caller.
                    cb.Checked = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    break;
                case DateTimePicker dtp:
                    // These conversions can throw, for example when a value is not a date, and the
                    // exception reaches the caller.
                    dtp.Value = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    break;
                case NumericUpDown num:
                    // A value outside Minimum..Maximum makes the NumericUpDown throw, so Set does
                    // not clamp the way number() does.
                    num.Value = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    break;
                case ComboBox cmb:
                    // An exact item match selects it; otherwise Text is set, which does nothing to
                    // the selection of a DropDownList combo.
                    if (cmb.Items.Contains(value))
                        cmb.SelectedItem = value;
                    else cmb.Text = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    break;
                case TrackBar tb:
                    // A value outside the TrackBar range throws; only slider() clamps.
                    tb.Value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case RichTextBox r:
                    r.Text = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    break;
                // Groups made by the string overload of radio() match by text; a text not among
                // the options clears every button.
                case FlowLayoutPanel flp when string.Equals(flp.Tag as string, "Wf.Radio", StringComparison.Ordinal):
                    var txt = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    foreach (var rb in flp.Controls.OfType<RadioButton>())
                        rb.Checked = string.Equals(rb.Text, txt, StringComparison.Ordinal);
                    break;
                // Value-tagged groups match by value, as radio<T>() checks its selected value.
                case FlowLayoutPanel flp when string.Equals(flp.Tag as string, "Wf.Radio.Values", StringComparison.Ordinal):
                    foreach (var rb in flp.Controls.OfType<RadioButton>())
                        rb.Checked = object.Equals(rb.Tag, value);
                    break;
                case DataGridView dg:
                    dg.DataSource = value;
                    break;
                default:
                    // The Text property is checked by reflection to decide whether to write it;
                    // every Control exposes Text, so this write always happens.
                    if (c.GetType().GetProperty("Text") != null) c.Text = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                    break;
            }
        }

        /// <summary>
        /// Devolve um dicionário com todos os bindings registrados e seus valores atuais.
        /// Ótimo para debug, logs ou serialização simples do formulário.
        /// </summary>
        public static Dictionary<string, object?> AllValues()
        {
            // Ordinal comparison matches the bindings map; this snapshot also holds the reserved
            // root-builder entry and "_Form".
            var result = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var kvp in _bindings)
            {
                // reuse Get<object>() to obtain a normalized value
                result[kvp.Key] = Get<object>(kvp.Key);
            }
            return result;
        }

        #endregion

        #region Display & Input Helpers (label/field/check/choose/date/number/progress/list/rich)
        // Helper to fix common mojibake (encoding misinterpretation) in combo strings
        private static string? FixMojibake(string? s)
        {
            // Null comes back as an empty string, so callers always get a non-null result.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            
            // Quick check: if no mojibake pattern detected, return as-is
            if (s.IndexOf('├') < 0 && s.IndexOf('Ã') < 0 && s.IndexOf(' ') < 0)
                return s;
            
            // Pattern recognized: attempt round-trip encoding recovery
            string TryFix(string enc)
            {
                // The text is re-encoded through the legacy code page and the bytes read as UTF-8;
                // this reverses text that was UTF-8 but decoded with that code page.
                try
                {
                    // Assume text was incorrectly decoded; re-encode and decode correctly
                    var bytes = System.Text.Encoding.GetEncoding(enc).GetBytes(s);
                    return System.Text.Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    // On any encoding error the text is returned unchanged.
                    return s;
                }
            }
            
            // Try common codepages that produce box-drawing garbage
            var fixed850 = TryFix("cp850");
            // A repair is accepted only when no marker character remains; otherwise the next code
            // page is tried.
            if (fixed850.IndexOf('├') < 0 && fixed850.IndexOf('Ã') < 0 && fixed850.IndexOf(' ') < 0)
                return fixed850;
            
            var fixed437 = TryFix("cp437");
            if (fixed437.IndexOf('├') < 0 && fixed437.IndexOf('Ã') < 0 && fixed437.IndexOf(' ') < 0)
                return fixed437;
            
            // If no fix took effect, return original
            return s;
        }

        // Helper to install mojibake-safe owner-draw for ComboBox
        private static void EnableMojibakeSafeOwnerDraw(ComboBox cb, string[] cachedTexts)
        {
            // Owner-draw makes the list paint the cached repaired text instead of the DataSource
            // item's own ToString.
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            cb.DrawItem += (_, e) =>
            {
                e.DrawBackground();
                if (e.Index >= 0)
                {
                    // Get text from cache or fallback to items
                    string txt = e.Index < cachedTexts.Length ? cachedTexts[e.Index] : FixMojibake(cb.Items[e.Index]?.ToString()) ?? string.Empty;
                    TextRenderer.DrawText(e.Graphics, txt, e.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter);
                }
                e.DrawFocusRectangle();
            };
        }
        
        /// <summary>
        /// Cria um Label e adiciona ao contexto atual (Form ou contêiner).
        /// Retorna a instância do Label para customização adicional.
        /// </summary>
        public static Label label(string text, Action<Label>? cfg = null) => Add(new Label { Text = text, AutoSize = true }, cfg);
        
        /// <summary>
        /// Cria um Label com um nome (binding) que pode ser usado por Set/Get.
        /// Retorna a instância do Label.
        /// </summary>
        public static Label label(string text, string name, Action<Label>? cfg = null) => Add(new Label { Text = text, AutoSize = true }, cfg, name);
        
        /// <summary>
        /// Cria um Label "separador" (linha visual) e o adiciona ao contexto atual.
        /// Retorna a instância do Label separador.
        /// </summary>
        public static Label AddSeparator() => Add(new Label
            {
                BorderStyle = BorderStyle.Fixed3D,
                Height = 2,
                Width = DefaultWidth,
                AutoSize = false
            }
        );
        
        /// <summary>
        /// Cria um Button sem nome (wrapper).
        /// </summary>
        public static Button button(string text, object actionOrForm, Action<Button>? cfg = null)
        {
            // Clicks are routed by the runtime type of actionOrForm; only Func<Task>, Action and
            // Form are accepted.
            var b = new Button { Text = text, AutoSize = true };
            b.Click += async (s, e) =>
            {
                // Async case: Func<Task>
                if (actionOrForm is Func<System.Threading.Tasks.Task> asyncAct)
                {
                    // The button is disabled while the task runs, so a second click cannot start
                    // it again; finally re-enables it even when the task throws.
                    b.Enabled = false;
                    try
                    {
                        // Não queremos bloquear a UI thread — aguardar no contexto da UI
                        await asyncAct();
                    }
                    finally
                    {
                        // Ensure re-enable happens on UI thread
                        b.Enabled = true;
                    }
                }
                // Sync case: Action
                else if (actionOrForm is Action act)
                {
                    // The re-enable is posted rather than done directly, so clicks already queued
                    // while act() ran reach a disabled button.
                    b.Enabled = false;
                    try
                    {
                        // Execute synchronously
                        act();
                    }
                    finally
                    {
                        // Re-enable on UI thread
                        if (!b.IsDisposed && b.IsHandleCreated)
                            b.BeginInvoke(new Action(() => { if (!b.IsDisposed) b.Enabled = true; }));
                    }
                }
                else if (actionOrForm is Form f)
                {
                    // The same Form instance is shown on every click, so closing it with the X
                    // button disposes it and the next click fails.
                    f.ShowDialog();
                }
                else
                {
                    // The type is checked only at click time, so a wrong argument surfaces when
                    // the button is pressed, not when it is created.
                    throw new ArgumentException($"Ação inválida para botão: {actionOrForm?.GetType().Name}. Use Action, Func<Task> ou Form.", nameof(actionOrForm));
                }
            };
            // Unlike the other helpers, no name is passed here, so buttons cannot be reached
            // through Get/Set.
            return Add(b, cfg);
        }

        /// <summary>
        /// Cria um TextBox sem nome (wrapper).
        /// </summary>
        public static TextBox textbox(string? name = null, Action<TextBox>? cfg = null) => Add(new TextBox(), cfg, name);

        /// <summary>
        /// Cria um par Label+TextBox na mesma linha (HStack), registra o nome do TextBox.
        /// Retorna o TextBox criado.
        /// </summary>
        public static TextBox field(string labelText, string name, Action<TextBox>? cfg = null)
        {
            // The label and text box sit side by side in an hStack; the text box is then looked up
            // by name to return it.
            hStack(() =>
            {
                label(labelText);
                textbox(name, cfg);
            });
            // A blank name is never registered, so the lookup misses and null is returned.
            return _bindings.TryGetValue(name, out var c) ? (TextBox)c : null!;
        }

        /// <summary>
        /// Cria um CheckBox, define texto e estado inicial, e o adiciona ao contexto.
        /// </summary>
        public static CheckBox check(string text, bool val = false, string? name = null, Action<CheckBox>? cfg = null)
            => Add(new CheckBox { Text = text, Checked = val, AutoSize = true }, cfg, name);

        // ComboBox com correção de mojibake nas strings dos itens
        /// <summary>
        /// Cria um ComboBox com itens (array de strings ou enumerable).
        /// Aplica automaticamente correção de codificação (mojibake) dos itens.
        /// </summary>
        public static ComboBox combo(string[] items, string? name = null, Action<ComboBox>? cfg = null)
        {
            // A DropDownList only accepts values from its items, so free text set through Set is
            // not kept.
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = DefaultWidth };
            cb.Items.AddRange(items.Select(FixMojibake).ToArray());
            // The first item is preselected so Get never sees an empty selection on a non-empty
            // list.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
            return Add(cb, cfg, name);
        }

        // combo<T>: cache clean item texts, install owner-draw drawer once
        /// <summary>
        /// Cria um ComboBox a partir de um IEnumerable<T> mantendo o DataSource para acesso ao item.
        /// Usa owner-draw para manter texto decodificado de forma segura.
        /// </summary>
        public static ComboBox combo<T>(IEnumerable<T> items, string? name = null, Action<ComboBox>? cfg = null)
        {
            // Caching: clean item texts at creation
            var itemList = items.ToList();
            // The texts are repaired once, up front, so painting does not repeat the encoding work
            // for each item.
            var cachedTexts = new string[itemList.Count];
            for (int i = 0; i < itemList.Count; i++)
                cachedTexts[i] = FixMojibake(itemList[i]?.ToString()) ?? string.Empty;

            // DataSource keeps the original objects, so Get returns the item of type T rather than
            // the repaired string.
            var cb = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = DefaultWidth,
                    DataSource = itemList
                }
                ;

            // Install owner-draw drawer once (using cached texts)
            EnableMojibakeSafeOwnerDraw(cb, cachedTexts);
            
            return Add(cb, cfg, name);
        }


        /// <summary>
        /// Cria um DateTimePicker para seleção de data/hora.
        /// </summary>
        public static DateTimePicker date(string? name = null, Action<DateTimePicker>? cfg = null)
            => Add(new DateTimePicker(), cfg, name);

        /// <summary>
        /// Cria um NumericUpDown com mínimo, máximo e valor inicial. Aplica defaults de largura quando não specified.
        /// </summary>
        public static NumericUpDown number(decimal min = 0, decimal max = 100, decimal val = 0, string? name = null, Action<NumericUpDown>? cfg = null)
            => Add(new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, val)), Width = DefaultWidth }, cfg, name);

        /// <summary>
        /// Cria uma ProgressBar com valor inicial e largura padrão.
        /// </summary>
        public static ProgressBar progress(int val = 0, string? name = null, Action<ProgressBar>? cfg = null)
            => Add(new ProgressBar { Value = val, Width = DefaultWidth }, cfg, name);

        /// <summary>
        /// Cria um ListBox, popula itens e configura seleção simples ou múltipla.
        /// Por padrão cria ListBox com altura de 120px e largura DefaultWidth.
        /// </summary>
        public static ListBox list(string[]? items = null, bool multi = false, string? name = null, Action<ListBox>? cfg = null)
        {
            // ListBox creation with sensible defaults
            var lb = new ListBox
            {
                SelectionMode = multi ? SelectionMode.MultiSimple : SelectionMode.One,
                Width = DefaultWidth,
                Height = 120
            };
            // The items are added as given; unlike combo, they are not passed through the encoding
            // repair.
            if (items != null) lb.Items.AddRange(items);
            return Add(lb, cfg, name);
        }

        /// <summary>
        /// Cria um RichTextBox (área de texto formatada) com texto inicial e tamanho adaptado ao padrão.
        /// </summary>
        public static RichTextBox rich(string? text = null, string? name = null, Action<RichTextBox>? cfg = null)
            => Add(new RichTextBox { Text = text ?? "", Width = DefaultWidth, Height = 120 }, cfg, name);


        #endregion

        // Container & Layout Functions
        #region Container Helpers (vstack/hstack/panel/group/scroll/note)

        /// <summary>
        /// Cria um painel genérico (FlowLayoutPanel) e executa a build delegate dentro dele.
        /// Retorna o Panel criado.
        /// </summary>
        public static Panel panel(Action build, Action<Panel>? cfg = null)
        {
            // Despite the Panel return type this is a flow panel, so Add's fill rule for plain
            // panels does not apply to its children.
            var p = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown
            };
            // Push and pop are not in try/finally, so an exception in build leaves this panel on
            // the context stack.
            _contextStack.Push(p);
            build();
            _contextStack.Pop();
            return Add(p, cfg);
        }
        
        /// <summary>
        /// Cria um GroupBox com título e executa a build delegate dentro dele.
        /// Retorna o GroupBox criado.
        /// </summary>
        public static GroupBox group(string title, Action build, Action<GroupBox>? cfg = null, string? name = null)
        {
            var box = new GroupBox
            {
                Text = title,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(5, 20, 5, 5)
            };
            // Controls built inside go into the inner flow panel, not straight into the GroupBox.
            var flp = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown };
            box.Controls.Add(flp);
            _contextStack.Push(flp);
            build();
            _contextStack.Pop();
            return Add(box, cfg, name);
        }


        
        /// <summary>
        /// Inicializa o nome da aplicação em WfApp visível globalmente (sem contexto).
        /// </summary>
        // Initializes global app name (no context yet)
        public static void InitApp(string appName)
        {
            // The app name is static and shared by all contexts and threads.
            _globalAppName = appName;
        }
        #endregion

        #region Manipulação de UI (menus, tooltip, status, radio, link)
        private static Form _form => Ctx.Form;
        
        /// <summary>
        /// Contexto de controles atual (thread-safe, per-invocation context scope)
        /// </summary>
        private static Stack<Control> _contextStack => Ctx.ContextStack; // inicializa com o Form
        
        /// <summary>
        /// Expõe os controles criados como parte do estado do App
        /// </summary>
        private static Dictionary<string, Control> _bindings => Ctx.Bindings; // bindings thread-safe por contexto

        // Navegação
        private static Stack<WfContext.WfRoute> _navStack => Ctx.NavStack;

        /// <summary>
        /// Reference to the TabControl for note() (used with page())
        /// </summary>
        // Referências auxiliares
        public static TabControl? _tabControl
        {
            get => Ctx.TabControl;
            set => Ctx.TabControl = value;
        }

        private static Control? _context => Ctx.CurrentContext;


        /// <summary>
        /// Executes an action on the UI thread (with simple marshalling).
        /// Useful for updating controls from background threads.
        /// </summary>
        private static void RunOnUI(Action? action, bool async = false)
        {
            // A null action is ignored.
            if (action == null) return;
            // Every exception, including those thrown by the action, is swallowed here, so callers
            // cannot tell whether it ran.
            try
            {
                // Ensure form and handle exist
                if (_form.IsDisposed) return;
                if (_form.InvokeRequired)
                {
                    // async = true posts the action and returns at once; the default waits for the
                    // UI thread to finish it.
                    if (async) _form.BeginInvoke(action);
                    else _form.Invoke(action);
                }
                else
                {
                    action();
                }
            }
            catch
            {
                // swallow to avoid crashing background threads
            }
        }

        /// <summary>
        /// Defines the form title (ensures application name is present at start).
        /// </summary>
        public static void SetWindowTitle(string title)
        {
            // With no app name set, the title is used as given.
            if (string.IsNullOrWhiteSpace(_globalAppName))
            {
                _form.Text = title;
                return;
            }
            // An empty title falls back to the app name alone.
            if (string.IsNullOrWhiteSpace(title))
            {
                _form.Text = _globalAppName;
                return;
            }
            // If title already begins with app name, keep it as-is (avoids duplicates)
            if (title.StartsWith(_globalAppName, StringComparison.OrdinalIgnoreCase))
            {
                _form.Text = title;
                return;
            }
            // Otherwise prepend app name
            _form.Text = _globalAppName + " - " + title;
        }

        /// <summary>
        /// Creates a form image from a path with an optional size.
        /// </summary>
        public static PictureBox image(string path, Size? size = null, string? name = null, Action<PictureBox>? cfg = null)
        {
            var pb = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = size ?? new Size(120, 120),
                ImageLocation = path,
                BorderStyle = BorderStyle.None
            };
            return Add(pb, cfg, name);
        }

        /// <summary>
        /// Creates a image for display a image using source.
        /// </summary>
        public static PictureBox image(Image imgSrc, Size? size = null, string? name = null, Action<PictureBox>? cfg = null)
        {
            var pb = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = size ?? new Size(120, 120),
                Image = imgSrc,
                BorderStyle = BorderStyle.None
            };
            return Add(pb, cfg, name);
        }

        /// <summary>
        /// Creates and replaces the form's main menu using the passed definitions
        /// </summary>
        /// <param name="menus">Menu array in format ("Title", [("Item", action), ...])<br></br>
        /// Ex: Wf.menu(("File", [("Exit", () => Close())]))</param>
        public static void menu(params (string Title, (string Item, Action Action)[] Items)[] menus)
        {
            RunOnUI(() =>
            {
                // Remove previous menu
                if (Ctx.Menu != null)
                {
                    // The previous menu is disposed before the new one is built, so only one menu
                    // strip is ever attached.
                    // Mono's MainMenuStrip setter clears the field and then throws on null, so
                    // that assignment sits inside the try.
                    try { _form.Controls.Remove(Ctx.Menu); Ctx.Menu.Dispose(); _form.MainMenuStrip = null; } catch { }
                    Ctx.Menu = null;
                }
                var ms = new MenuStrip { Dock = DockStyle.Top };
                foreach (var (title, items) in menus)
                {
                    var top = new ToolStripMenuItem(title);
                    foreach (var (item, act) in items)
                    {
                        // An item text of exactly "-" becomes a separator; its action is never
                        // called.
                        if (string.Equals(item, "-", StringComparison.Ordinal))
                            top.DropDownItems.Add(new ToolStripSeparator());
                        else
                        {
                            var mi = new ToolStripMenuItem(item);
                            mi.Click += (_, __) =>
                            {
                                try
                                {
                                    act();
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions from menu actions are shown as a message so one
                                    // bad action does not end the message loop.
                                    try { MessageBox.Show(_form, ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
                                }
                            };
                            top.DropDownItems.Add(mi);
                        }
                    }
                    ms.Items.Add(top);
                }
                _form.MainMenuStrip = ms;
                _form.Controls.Add(ms);
                // Docking runs from the back of the z-order to the front, so the Fill host is
                // brought to the front after the menu: it is docked last and does not cover it.
                ms.BringToFront();
                try { EnsureContentHost().BringToFront(); } catch { }
                Ctx.Menu = ms;
            });
        }



        /// <summary>
        /// Creates a status bar (StatusStrip) containing a single message.
        /// Replaces the previous one if it exists.
        /// </summary>
        public static void status(string text)
        {
            // The new strip replaces any existing status bar; it is also removed on the next
            // screen render.
            var strip = new StatusStrip();
            strip.Items.Add(new ToolStripStatusLabel(text));
            AttachStatusStrip(strip);
        }

        /// <summary>
        /// Creates a status bar with multiple highlighted items.
        /// Items format: (Text, Color?) in left-to-right order.
        /// </summary>
        public static void status(params (string Text, Color? Highlight)[] items)
        {
            var strip = new StatusStrip();
            foreach (var (t, c) in items)
            {
                var label = new ToolStripStatusLabel(t);
                // A null colour keeps the label's default colour.
                if (c.HasValue) label.ForeColor = c.Value;
                strip.Items.Add(label);
            }
            AttachStatusStrip(strip);
        }

        // StatusStrip and attach helper to per-context model
        private static void AttachStatusStrip(StatusStrip s) => RunOnUI(() =>
        {
            if (Ctx.StatusBar != null)
            {
                // The previous status bar is removed and disposed first, so only one is ever
                // attached.
                try { _form.Controls.Remove(Ctx.StatusBar); Ctx.StatusBar.Dispose(); } catch { }
                Ctx.StatusBar = null;
            }
            s.Dock = DockStyle.Bottom;
            _form.Controls.Add(s);
            s.BringToFront();
            try { EnsureContentHost().BringToFront(); } catch { }
            Ctx.StatusBar = s;
        });

        /// <summary>
        /// Adds a RadioButton group to the current context
        /// </summary>
        /// <param name="options">List of texts for each option</param>
        /// <param name="name">Name to fetch value from later <br></br>
        /// Use Wf.Get&lt;string&gt;("admin") to get the selected option.</param>
        public static void radio(string[] options, string name, int selectedIndex = 0, Action<FlowLayoutPanel>? cfg = null)
        {
            var flp = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Tag = "Wf.Radio" // marca o painel
            };
            for (int i = 0; i < options.Length; i++)
            {
                // An index outside the options leaves every button unchecked.
                var rb = new RadioButton { Text = options[i], Checked = i == selectedIndex, AutoSize = true };
                flp.Controls.Add(rb);
            }
            Add(flp, cfg, name);
        }

        /// <summary>
        /// radio() overload that preserves value tags on each radio button.
        /// Keeps all radiobuttons in a single FlowLayoutPanel but stores typed value in the .Tag property.
        /// </summary>
        public static void radio<T>(IEnumerable<(string Text, T Value)> options, string name, T selectedValue, Action<FlowLayoutPanel>? cfg = null)
        {
            var flp = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Tag = "Wf.Radio.Values"  // Marker for value-tagged radio groups
            };

            foreach (var (text, value) in options)
            {
                // A button is checked when its value equals the selected value; with duplicate
                // values every matching button starts checked and WinForms keeps only the last.
                var rb = new RadioButton { Text = text, Tag = value, AutoSize = true, Checked = object.Equals(value, selectedValue) };
                flp.Controls.Add(rb);
            }

            Add(flp, cfg, name);
        }

        /// <summary>
        /// Adds a LinkLabel that executes the action when clicked
        /// </summary>
        public static LinkLabel link(string text, Action onClick, string? name = null, Action<LinkLabel>? cfg = null)
        {
            var link = new LinkLabel { Text = text, AutoSize = true };
            // Exceptions from onClick are not caught here and reach the WinForms event loop.
            link.LinkClicked += (s, e) => onClick();
            return Add(link, cfg, name);
        }

        /// <summary>
        /// Adds a LinkLabel that opens a URL
        /// </summary>
        public static LinkLabel linkUrl(string text, string url, string? name = null, Action<LinkLabel>? cfg = null)
        {
            var link = new LinkLabel { Text = text, AutoSize = true };
            link.LinkClicked += (s, e) =>
            {
                try
                {
                    // UseShellExecute lets the shell open the URL with the default handler;
                    // failures are ignored.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch { }
            };
            return Add(link, cfg, name);
        }

        /// <summary>
        /// Adds a TrackBar (slider) with specified range and value
        /// </summary>
        public static TrackBar slider(int min = 0, int max = 100, int val = 0, string? name = null, Action<TrackBar>? cfg = null)
            => Add(new TrackBar { Minimum = min, Maximum = max, Value = Math.Min(Math.Max(val, min), max), TickStyle = TickStyle.None, Width = DefaultWidth }, cfg, name);

        /// <summary>
        /// Adds a DataGridView for displaying tabular data
        /// </summary>
        public static DataGridView grid(string? name = null, Action<DataGridView>? cfg = null)
            => Add(new DataGridView
            {
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                ReadOnly = false,
                Height = 200,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            }, cfg, name);

        /// <summary>
        /// Forces a relayout of the given target control (or the content host if omitted).
        /// This nudges layout to account for dynamically added controls like the status bar.
        /// </summary>
        public static void Relayout(Control? target = null)
        {
            RunOnUI(() =>
            {
                try
                {
                    // With no target the content host is used; EnsureContentHost creates it if it
                    // does not exist.
                    var t = target ?? EnsureContentHost();
                    if (t == null) return;

                    // Suspend/resume layout on target and its parents to trigger reflow
                    for (Control? cur = t; cur != null; cur = cur.Parent)
                    {
                        try
                        {
                            // Each ancestor up to the form gets a layout pass, so a size change in
                            // a nested control reaches every parent.
                            cur.SuspendLayout();
                            cur.ResumeLayout(performLayout: true);
                            cur.PerformLayout();
                            cur.Refresh();
                        }
                        catch { }
                    }

                    try
                    {
                        _form.PerformLayout();
                        _form.Refresh();
                    }
                    catch { }
                }
                catch { }
            });
        }

        /// <summary>
        /// Chooses the start-focus control: the highest-scoring visible, enabled, tab-stop control,
        /// with ties going to the first found in child order.
        /// </summary>
        private static Control? FindFirstFocusable(Control? root)
        {
            Control? best = null;
            // Starting below any possible score means the first candidate always wins, so null
            // comes back only when nothing is focusable.
            int bestScore = int.MinValue;

            void Visit(Control parent)
            {
                foreach (Control child in parent.Controls)
                {
                    if (child is null)
                        continue;

                    // Hidden or disabled controls are skipped, but their children are still
                    // visited.
                    if (!child.Visible || !child.Enabled)
                    {
                        Visit(child);
                        continue;
                    }

                    // Ignorar controlos de estrutura/navegacao no criterio de foco inicial.
                    if (child is MenuStrip || child is StatusStrip)
                    {
                        // Menu and status strips are skipped together with their children.
                        continue;
                    }

                    bool isContainer = child is Panel || child is FlowLayoutPanel || child is GroupBox || child is TabControl || child is TabPage;

                    // Candidatos de primeiro foco: entrada de dados/acao principal.
                    if (child.CanSelect && child.TabStop && child is not Label)
                    {
                        // Text inputs rank highest and buttons low, so a form opens with the
                        // cursor in its first input rather than on a button.
                        int score = 0;

                        if (child is TextBoxBase)
                            score += 1000;
                        else if (child is ComboBox)
                            score += 900;
                        else if (child is NumericUpDown)
                            score += 850;
                        else if (child is DateTimePicker)
                            score += 820;
                        else if (child is ListBox)
                            score += 800;
                        else if (child is DataGridView)
                            score += 700;
                        else if (child is Button)
                            score += 100;
                        else
                            score += 10;

                        // Evita focar o admin-box no topo em vez do conteudo principal.
                        if (isContainer)
                            score -= 500;

                        // Strict greater-than keeps the first of equal-scoring controls, so tab
                        // order within a type follows child order.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = child;
                        }
                    }

                    // Children of a candidate are visited too, so a nested input can win over its
                    // container.
                    Visit(child);
                }
            }

            // A null root makes foreach over its Controls throw; callers pass the host or the
            // form.
            Visit(root);
            return best;
        }

        /// <summary>
        /// Creates a vertical stack (FlowLayoutPanel top->down) and sets the current context
        /// so that the controls created inside the delegate are added sequentially within that panel,
        /// respecting padding and margin.<br></br>
        /// Ex: Wf.vStack(() => { Wf.label("Info"); Wf.textbox("nome"); });
        /// </summary>
        public static void vStack(Action content, Action<FlowLayoutPanel>? cfg = null, string? name = null)
        {
            var stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, DefaultGap)
            };
            // The flow break on the stack itself marks it so the parent flow panel starts a new
            // line after it.
            stack.SetFlowBreak(stack, true);
            // Push and pop are not in try/finally, so an exception in content leaves this stack on
            // the context stack.
            _contextStack.Push(stack);
            content();
            _contextStack.Pop();
            // The stack is attached only after its content is built, so Add's fill rule measures
            // the outer panel, not this one.
            Add(stack, cfg, name);
        }

        /// <summary>
        /// Creates a horizontal stack (FlowLayoutPanel left->right) and sets the context.
        /// Preserves padding/margin when added.
        /// </summary>
        public static void hStack(Action content, Action<FlowLayoutPanel>? cfg = null, string? name = null)
        {
            var stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, DefaultGap)
            };
            stack.SetFlowBreak(stack, true);
            _contextStack.Push(stack);
            content();
            _contextStack.Pop();
            Add(stack, cfg, name);
        }

        /// <summary>
        /// Creates a scrollable vertical stack (useful for large amounts of content).
        /// </summary>
        public static void scroll(Action content, Action<Panel>? cfg = null, string? name = null)
        {
            // The inner flow panel is not docked, so it takes its own natural size and the outer
            // panel scrolls when the content grows past it.
            var scrollPanel = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            scrollPanel.Controls.Add(stack);
            _contextStack.Push(stack);
            content();
            _contextStack.Pop();
            Add(scrollPanel, cfg, name);
        }

        /// <summary>
        /// Creates the TabControl that will be populated by page(i, ...). Must be called before using page().
        /// </summary>
        public static void note(string[] tabs)
        {
            // Only the latest TabControl is kept, so page() always targets the most recent note()
            // on this screen.
            _tabControl = new TabControl { Dock = DockStyle.Fill };
            foreach (var title in tabs)
                _tabControl.TabPages.Add(new TabPage(title));
            Add(_tabControl);
        }

        /// <summary>
        /// Defines the content of a specific page (TabPage) in the TabControl created via note().
        /// Switches the context to the chosen page for control additions.
        /// </summary>
        public static void page(int i, Action content)
        {
            if (_tabControl == null) throw new InvalidOperationException("Wf.note() deve ser chamado antes de Wf.page().");
            // An index outside the tab count throws ArgumentOutOfRangeException.
            var tab = _tabControl.TabPages[i];
            // Push and pop are not in try/finally, so an exception in content leaves the page on
            // the context stack.
            _contextStack.Push(tab);
            content();
            _contextStack.Pop();
        }
        #endregion

        #region Nav
        /// <summary>
        /// Returns whether navigation back is possible via Navigate.
        /// </summary>
        public static bool CanBack => _navStack.Count > 0;

        /// <summary>
        /// Defines the initial root of the app form, clears navigation history and renders the given screen.<br></br>
        /// Compatible with menu() and status() (which are anchored to the form, not content).<br></br>
        /// Also compatible with vStack/hStack/panel/group/scroll/note.
        /// </summary>
        public static void SetRoot(string title, Action build, (int w, int h)? size = null, Action<Form>? cfg = null)
        {
            // Clearing history here means Back after SetRoot is a no-op until the next Navigate
            // pushes a route.
            _navStack.Clear();
            RenderIntoCurrentForm(title, build, size, cfg);
        }

        /// <summary>
        /// Navigates to another screen: replaces the current content of the form and remembers the previous screen for Back.
        /// Note: menus (menu) and status bar (status) remain at the form level. <br></br>
        /// Use after SetRoot. Also compatible with vStack/hStack/panel/containers.
        /// Ex: Wf.Navigate("Details", () => Wf.vStack(() => Wf.label("hi")));
        /// </summary>
        public static void Navigate(string title, Action build, (int w, int h)? size = null, Action<Form>? cfg = null)
        {
            // Stores the current root (remembering the builder and cfg, if available)
            if (_bindings.TryGetValue(__wfRootBuilderKey, out var holder) && holder is WfBuilderHolder bh)
            {
                // The route keeps the builder and cfg of the screen being left, so Back re-runs
                // the whole build rather than restoring the old controls, which DisposeAndClear
                // has already disposed.
                _navStack.Push(new WfContext.WfRoute(_form.Text, _form.ClientSize, bh.Build, bh.Cfg));
            }
            // else → no valid root to remember

            RenderIntoCurrentForm(title, build, size, cfg);
        }

        /// <summary>
        /// Returns to the previous screen pushed by Navigate.
        /// </summary>
        public static void Back()
        {
            // With an empty history, Back does nothing.
            if (_navStack.Count == 0) return;
            var route = _navStack.Pop();
            (int w, int h)? size = route.ClientSize?.Width is int w && route.ClientSize?.Height is int h ? (w, h) : null;
            // Back does not push the screen being left, so navigation is strictly one-way down the
            // stack: Navigate A, Navigate B, Back, Back returns to the root and a third Back does
            // nothing.
            RenderIntoCurrentForm(route.Title, route.Build, size, route.Cfg);
        }
        #endregion

        #region Navegação (CTX,SetRoot,Navigate,Back,RenderIntoCurrentForm/...)

        private sealed class WfBuilderHolder : Control
        {
            public Action Build { get; }
            public Action<Form>? Cfg { get; }
            public WfBuilderHolder(Action build, Action<Form>? cfg) { Build = build; Cfg = cfg; }
        }

        /// <summary>
        /// Define a raiz do formulário do app e substitui completamente o conteúdo existente.
        /// Se algo der errado dentro da tua UI, MostraErro em vez de crashar.
        /// </summary>
        private static void RenderIntoCurrentForm(string? title, Action build, (int w, int h)? size, Action<Form>? cfg)
        {
            RunOnUI(() =>
            {
                // Smooth out layout/paint to avoid flicker when rerendering
                _form.SuspendLayout();
                // Layout stays suspended for the whole rebuild and is resumed once in finally,
                // even when build throws.
                try
                {
                    SetWindowTitle(title);

                    // reset de navegação de conteúdo (mantém Menu/StatusBar no Form)
                    _tabControl = null;
                    // Tab and overlay references belong to the previous content and are reset so
                    // page() cannot reach a disposed TabControl.
                    Ctx.Overlay = null;

                    // remove menu do contexto, se houver
                    if (Ctx.Menu != null)
                    {
                        try { _form.Controls.Remove(Ctx.Menu); Ctx.Menu.Dispose(); _form.MainMenuStrip = null; } catch { }
                        Ctx.Menu = null;
                    }
                    // remove status bar do contexto, se houver
                    if (Ctx.StatusBar != null)
                    {
                        try { _form.Controls.Remove(Ctx.StatusBar); Ctx.StatusBar.Dispose(); } catch { }
                        Ctx.StatusBar = null;
                    }

                    // host de conteúdo preservando margem para status/menu
                    var host = EnsureContentHost();

                    // Old content is disposed before the new build runs, so any control reference
                    // held from the previous screen is dead after a render.
                    DisposeAndClear(host);

                    // contexto: Form depois o host (único pai para os controles do conteúdo)
                    _contextStack.Clear();
                    _contextStack.Push(_form);
                    _contextStack.Push(host);

                    // Bindings are cleared on every render, so Get and Set only see names created
                    // by the screen currently shown.
                    _bindings.Clear();
                    // "_Form" is re-registered after the clear so Get/Set can still reach the
                    // window itself through the default Text branch.
                    _bindings["_Form"] = _form;
                    // The root builder is stored in the bindings map under a reserved key so
                    // Navigate can find it; it lives in the same map as user names, so a user
                    // binding with this name would replace it.
                    _bindings[__wfRootBuilderKey] = new WfBuilderHolder(build, cfg);

                    // The size is applied before cfg runs, so a cfg that sets its own ClientSize
                    // wins over the size argument.
                    if (size is var (_w, _h))
                    {
                        try
                        {
                            _form.AutoSize = false;
                            _form.ClientSize = new Size(_w, _h);
                        }
                        catch { }
                    }

                    // Errors from cfg are swallowed so a faulty form setup does not stop the
                    // screen from being built.
                    try { cfg?.Invoke(_form); } catch { }

                    // Host fica DockStyle.Fill; menu/status ficam anexados ao Form
                    try
                    {
                        // The host is brought to the front so the docked menu and status strips
                        // are laid out first and the Fill host takes only the space left between
                        // them.
                        host.Dock = DockStyle.Fill;
                        host.BringToFront();
                        if (Ctx.Menu != null) Ctx.Menu.BringToFront();
                        if (Ctx.StatusBar != null) Ctx.StatusBar.BringToFront();
                    }
                    catch { }

                    // Errors thrown by the user build are shown as a message with the first
                    // stack-trace line instead of propagating, so a broken screen leaves a partly
                    // built form rather than ending the message loop.
                    try
                    {
                        build();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            string msg = ex.Message;
                            var st = ex.StackTrace;
                            if (!string.IsNullOrWhiteSpace(st))
                            {
                                var first = st.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                                if (!string.IsNullOrWhiteSpace(first)) msg = msg + "\n\n" + first;
                            }
                            MessageBox.Show(_form, msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        catch { }
                    }

                    // Ensure initial focus is placed on the most relevant content control
                    // (avoid letting WinForms default focus to the menu or another random control).
                    try
                    {
                        // Focus can only be set once the window handle exists; when it does not
                        // yet exist, the same work is deferred to the first HandleCreated.
                        if (_form.IsHandleCreated)
                        {
                            // BeginInvoke runs the focus step after the current layout pass
                            // finishes, so the newly built controls are laid out and selectable.
                            _form.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    if (!_form.IsDisposed)
                                    {
                                        _form.Activate();
                                        _form.BringToFront();

                                        // Prefer focus inside current content host; fallback to full form.
                                        var focusTarget = FindFirstFocusable(host) ?? FindFirstFocusable(_form);
                                        if (focusTarget != null)
                                        {
                                            try { focusTarget.Focus(); }
                                            catch { }
                                        }
                                    }
                                }
                                catch { }
                            }));
                        }
                        else
                        {
                            EventHandler? onHandle = null;
                            onHandle = (_, __) =>
                            {
                                // The handler removes itself first so it fires only once, even if
                                // the handle is recreated later.
                                _form.HandleCreated -= onHandle!;
                                try
                                {
                                    _form.BeginInvoke(new Action(() =>
                                    {
                                        try
                                        {
                                            if (!_form.IsDisposed)
                                            {
                                                _form.Activate();
                                                _form.BringToFront();

                                                var focusTarget = FindFirstFocusable(host) ?? FindFirstFocusable(_form);
                                                if (focusTarget != null)
                                                {
                                                    try { focusTarget.Focus(); }
                                                    catch { }
                                                }
                                            }
                                        }
                                        catch { }
                                    }));
                                }
                                catch { }
                            };
                            _form.HandleCreated += onHandle;
                        }
                    }
                    catch { }
                }
                finally
                {
                    // Resume layout once after all modifications
                    _form.ResumeLayout(performLayout: true);
                }
            });
        }

        private static Panel EnsureContentHost()
        {
            // The cached host is reused only while it is still a child of the current form;
            // otherwise a new one is created and cached.
            if (Ctx.ContentHost != null && Ctx.ContentHost.Parent == _form)
            {
                Ctx.ContentHost.Dock = DockStyle.Fill;
                return Ctx.ContentHost;
            }
            var host = new Panel { Name = "__wf_content_host", Dock = DockStyle.Fill, AutoScroll = true };
            _form.Controls.Add(host);
            // Bringing the host to the front of the z-order makes the docking engine place it last,
            // so it fills what menu and status leave free.
            host.BringToFront();
            Ctx.ContentHost = host;
            return host;
        }

        /// <summary>
        /// Disposes every child control of parent and removes it; parent itself stays alive.
        /// </summary>
        private static void DisposeAndClear(Control parent)
        {
            // Dispose recursively and aggressively to avoid GDI handle leaks
            var n = parent.Controls.Count;
            if (n == 0) return;
            // Children are copied first because removing them while iterating Controls would
            // change the collection during enumeration.
            var children = new Control[n];
            parent.Controls.CopyTo(children, 0);
            parent.SuspendLayout();
            try
            {
                foreach (var c in children)
                {
                    try
                    {
                        // Detach data bindings first
                        try { c.DataBindings?.Clear(); } catch { }

                        // Clear images on pictures and detach datasources on grids
                        if (c is PictureBox pb)
                        {
                            // The Image is detached before Dispose so the control does not dispose
                            // a caller-owned Image.
                            try { pb.Image = null; } catch { }
                        }
                        else if (c is DataGridView dg)
                        {
                            try { dg.DataSource = null; } catch { }
                        }

                        // Each control is removed from parent before being disposed; errors are
                        // swallowed per control so one failure does not stop the rest.
                        parent.Controls.Remove(c);
                        c.Dispose();
                    }
                    catch { }
                }
            }
            finally
            {
                // Layout resumes without a layout pass; the caller performs layout once after the
                // new content is built.
                parent.ResumeLayout(false);
            }
        }

        // Ponto de entrada app: abre a janela principal
        /// <summary>
        /// Ponto de entrada do aplicativo; inicia o ciclo da aplicação e abre a Form principal.
        /// </summary>
        /// <summary>
        /// Inicia a aplicação WinForm com uma cena raiz. Sempre cria um novo contexto isolado.
        /// Vários Wf.Run() podem rodar em paralelo sem interferência.
        /// </summary>
        public static void Run(string title, Action build, (int w, int h)? size = null, Action<Form>? cfg = null)
        {
            // These application-wide settings must be set before the first window is created,
            // which is why they come before SetRoot.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);

            // Always create fresh context for this Run() call (isolated)
            _currentContext.Value = new WfContext();

            // Run installs a fresh context on the calling thread, so it must run on the thread
            // that owns the message loop.
            SetRoot(title, build, size, cfg);
            // Application.Run blocks until the main form closes.
            Application.Run(_form);
        }

        // Dialog com contexto isolado: sempre cria novo contexto, restaura anterior quando fecha
        /// <summary>
        /// Exibe um diálogo modal com contexto isolado. Sempre cria um novo contexto para o diálogo,
        /// que é automaticamente restaurado quando fecha.
        /// </summary>
        public static DialogResult Dialog(string title, Action build, (int w, int h)? size = null, Action<Form>? cfg = null)
        {
            // Save current context (may be null if none yet)
            var previousContext = _currentContext.Value;
            
            // Always create fresh context for dialog (isolated scope)
            _currentContext.Value = new WfContext();
            
            // Initialize the new context
            SetWindowTitle(title);
            // The dialog does not go through SetRoot, so there is no content host: controls are
            // added straight to the form and Navigate/Back do not apply.
            _bindings["_Form"] = _form;
            // Cancel is the preset result, so closing the window without setting DialogResult
            // reports Cancel.
            _form.DialogResult = DialogResult.Cancel;

            // With an explicit size the form only grows; without one it sizes itself to its
            // content in both directions.
            if (size is var (_w, _h))
            {
                _form.AutoSize = false;
                _form.AutoSizeMode = AutoSizeMode.GrowOnly;
                _form.Size = new Size(_w, _h);
            }
            else
            {
                _form.AutoSize = true;
                _form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            }

            DialogResult result;
            try
            {
                cfg?.Invoke(_form);
                build();

                // Show dialog with proper parent
                // The previous context's form becomes the owner so the dialog stays in front of the
                // window that opened it.
                if (previousContext?.Form != null)
                {
                    result = _form.ShowDialog(previousContext.Form);
                }
                else
                {
                    result = _form.ShowDialog();
                }
            }
            finally
            {
                // The closed dialog's form is disposed, and the previous context (or null if the
                // dialog created the first context) is restored, also when cfg or build throws.
                _form.Dispose();
                _currentContext.Value = previousContext;
            }
            return result;
        }

        /// <summary>
        /// Mostra janela WinForms bloqueando a thread atual até fechamento
        /// </summary>
        ///
        public static DialogResult ShowWinForm(string title, Action build, int width, int height, Action<Form>? cfg = null)
        {
            var result = DialogResult.Cancel;

            // Marshal to STA thread explicitly
            var staThread = new Thread(() =>
            {
                try
                {
                    // The new context is set on the worker thread, so it is isolated from the
                    // caller's context and the window has no owner.
                    _currentContext.Value = new WfContext();
                    SetWindowTitle(title);

                    // The size is applied only when both width and height are positive; otherwise
                    // the form keeps its default size.
                    if (width > 0 && height > 0)
                    {
                        _form.AutoSize = false;
                        _form.AutoSizeMode = AutoSizeMode.GrowOnly;
                        _form.Size = new Size(width, height);
                    }

                    cfg?.Invoke(_form);
                    _bindings["_Form"] = _form;

                    build();

                    result = _form.ShowDialog();
                    _form.Dispose();
                }
                catch (Exception ex)
                {
                    // Any error while building or showing the window is reported in a box and
                    // result stays Cancel.
                    MessageBox.Show("Error opening window: " + ex.Message, "Error");
                }
            });

            // Windows Forms controls need a single-threaded apartment, so the thread is marked STA
            // before it starts.
            staThread.SetApartmentState(ApartmentState.STA);
            staThread.Start();
            // Join blocks the caller until the window closes; called from a UI thread, that
            // thread's window stops responding meanwhile.
            staThread.Join();

            return result;
        }
        #endregion
    }
}
