/*
 * Creates an 800×600 window with a docked, auto-scrolling panel filling it, and keeps a stack of
 * container controls whose top is the current context. The stack starts as Form then the panel, so
 * the panel is current at first; Push and Pop adjust it. Named controls are kept in Bindings and
 * routes in NavStack.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Wforms
{
    #region Context

    internal class WfContext
    {
        public Form Form { get; }
        /// <summary>
        /// The constructor leaves two entries and Pop keeps at least one, so this throws only if
        /// ContextStack, which is public, is emptied directly.
        /// </summary>
        public Control CurrentContext => ContextStack.Count == 0 ? throw new InvalidOperationException("Nenhum contexto disponível na pilha.") : ContextStack.Peek();
        public TabControl TabControl { get; set; }
        public StatusStrip StatusBar { get; set; }
        public MenuStrip Menu { get; set; }
        public Panel Overlay { get; set; }
        public Panel ContentHost { get; set; }
        public Stack<Control> ContextStack { get; } = new();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so "Name" and "name" are separate
        /// bindings.
        /// </summary>
        public Dictionary<string, Control> Bindings { get; } = new(StringComparer.Ordinal);
        public Stack<WfRoute> NavStack { get; } = new();

        public WfContext()
        {
            Form = new Form
            {
                Size = new Size(800, 600),
                StartPosition = FormStartPosition.CenterScreen,
                AutoSize = false,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                AutoScaleMode = AutoScaleMode.Font,
                Font = SystemFonts.MessageBoxFont,
            };

            // Pushed first so the Form stays at the bottom, where Pop's count check protects it.
            ContextStack.Push(Form);

            // O "page host" que implementa "rolagem vertical adaptativa"
            ContentHost = new Panel
            {
                Name = "__wf_content_host",
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            Form.Controls.Add(ContentHost);

            // aninha os novos controles dentro do ContentHost
            ContextStack.Push(ContentHost);
        }

        public void Push(Control c)
        {
            if (c is null)
            {
                throw new ArgumentNullException(nameof(c));
            }

            ContextStack.Push(c);
        }

        public Control Pop()
        {
            // With Form and ContentHost on the stack (count 2), ContentHost can be popped, leaving
            // Form current; at count 1 the call throws.
            if (ContextStack.Count <= 1)
            {
                throw new InvalidOperationException("Não é permitido remover o contexto raiz (Form).");
            }

            return ContextStack.Pop();
        }

        internal sealed record WfRoute(string Title, Size? ClientSize, Action Build, Action<Form>? Cfg);
    }
    #endregion
}
