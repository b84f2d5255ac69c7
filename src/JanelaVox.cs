/*
 * The app's one window per Windows user and profile. It holds the launcher's token and owns the
 * SomDoJogo whose allowed origin is the configured server, so only that server's pages may take the
 * game's sound. When first shown it looks for the game and starts capture. One status text shows
 * the server, the token's last four characters and the game's sound: the address a page connects
 * to while capture runs, else that the game was not found, or the error. AbertoDeNovo swaps in a
 * later token in place, brings the window to the front and looks for the game again when no capture
 * runs. Errors are shown, never thrown; closing the window ends the capture.
 */
using System.Diagnostics;

namespace Vox4u;

internal sealed class JanelaVox : Form
{
    readonly Program.Config cfg;
    readonly SomDoJogo som;
    readonly Label estado = new() { Dock = DockStyle.Fill, Padding = new Padding(12) };
    string? token;
    bool capturando;
    string? erroSom;

    public JanelaVox(Program.Config cfg, string? perfil, string? token)
    {
        this.cfg = cfg;
        this.token = token;
        Text = "4uVox" + (perfil != null ? " - perfil " + perfil : "");
        ClientSize = new Size(560, 120);
        Controls.Add(estado);
        // a voz cede a CPU ao jogo, a menos que prioridade_baixa seja false
        if (cfg.PrioridadeBaixa)
            using (var eu = Process.GetCurrentProcess()) eu.PriorityClass = ProcessPriorityClass.BelowNormal;
        som = new SomDoJogo(cfg.Servidor);
        // Erro chega pelo fio de captura: o texto é trocado no fio da janela
        som.Erro += msg => BeginInvoke(() => { capturando = false; erroSom = msg; Atualizar(); });
        Shown += (_, _) => ProcurarJogo();
        FormClosed += (_, _) => som.Dispose();
        Atualizar();
    }

    // "abrir" no launcher com a janela já aberta: troca o token sem recarregar nada
    public void AbertoDeNovo(string? token)
    {
        if (token != null) this.token = token;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        if (capturando) Atualizar();
        else ProcurarJogo();
    }

    async void ProcurarJogo()
    {
        erroSom = null;
        try
        {
            if (SomDoJogo.AcharJogo() is int pid)
            {
                await som.Iniciar(pid);
                capturando = true;
            }
        }
        catch (Exception e) { erroSom = e.Message; }
        Atualizar();
    }

    void Atualizar()
    {
        string fim = token is { Length: > 0 } t ? "termina em " + t.Substring(Math.Max(0, t.Length - 4)) : "nenhum";
        string somDoJogo = capturando ? $"ws://127.0.0.1:{som.Porta}/som?chave={som.Chave}"
                                      : erroSom ?? "jogo não encontrado";
        estado.Text = $"Servidor: {cfg.Servidor}\nToken: {fim}\nSom do jogo: {somDoJogo}";
    }
}
