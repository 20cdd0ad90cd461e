// Wforms example: a main window with a menu, a status bar and a form of fields; buttons show the
// values, navigate to a second screen and back, and open a dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Wforms;

internal static class Program
{
    private sealed class Parada
    {
        public string Nome { get; set; } = "";
        public int Minutos { get; set; }
    }

    [STAThread]
    private static void Main()
    {
        Wf.InitApp("Frota Demo");
        Wf.Run("Cadastro", MainScreen, (560, 720));
    }

    private static void MainScreen()
    {
        Wf.menu(
            ("Arquivo", new (string, Action)[] { ("Mostrar valores", ShowValues), ("-", null!), ("Sair", Application.Exit) }),
            ("Ajuda", new (string, Action)[] { ("Sobre", () => Wf.ShowMessage("Exemplo do Wforms", "Sobre")) }));
        Wf.status(("Pronto", null), ("Linha 12", Color.DarkGreen));

        Wf.scroll(() =>
        {
            Wf.field("Motorista", "motorista");
            Wf.check("Em serviço", true, "ativo");
            Wf.combo(new[] { "Urbano", "Rodoviário", "Articulado" }, "tipo");
            Wf.date("inicio");
            Wf.number(1, 12, 2, "eixos");
            Wf.radio(new[] { ("Diesel", 1), ("Elétrico", 9) }, "energia", 1);
            Wf.slider(0, 100, 40, "lotacao");
            Wf.grid("paradas");
            Wf.Set("paradas", new List<Parada> { new Parada { Nome = "Centro", Minutos = 0 }, new Parada { Nome = "Rodoviária", Minutos = 12 } });

            Wf.hStack(() =>
            {
                Wf.button("Mostrar valores", (Action)ShowValues);
                Wf.button("Detalhes", (Action)(() => Wf.Navigate("Detalhes", DetailScreen)));
                Wf.button("Diálogo", (Action)OpenDialog);
            });
        });
    }

    private static void ShowValues()
    {
        var lines = Wf.AllValues()
            .Where(kv => !kv.Key.StartsWith("_", StringComparison.Ordinal))
            .Select(kv => kv.Key + " = " + (kv.Value is IEnumerable<Parada> rows ? string.Join(", ", rows.Select(r => r.Nome)) : kv.Value));
        Wf.ShowMessage(string.Join(Environment.NewLine, lines), "Valores");
    }

    private static void DetailScreen()
    {
        Wf.vStack(() =>
        {
            Wf.label("Segunda tela: os campos da tela anterior não existem aqui.");
            Wf.label("Motorista lido aqui: " + (Wf.Get<string>("motorista") ?? "(sem campo)"));
            Wf.button("Voltar", (Action)Wf.Back);
        });
    }

    private static void OpenDialog()
    {
        string? nome = null;
        var result = Wf.Dialog("Novo passageiro", () => Wf.vStack(() =>
        {
            Wf.field("Nome", "nome");
            Wf.button("OK", (Action)(() =>
            {
                nome = Wf.Get<string>("nome");
                Wf.Get<Form>("_Form")!.DialogResult = DialogResult.OK;
            }));
        }), (320, 150));
        Wf.status(("Diálogo: " + result + (string.IsNullOrEmpty(nome) ? "" : " (" + nome + ")"), null));
    }
}
