/*
 * Runs Main the way the launcher does, on a background thread, then checks the window title and
 * status text, how a later token reaches the open window, how LerConfig reads 4uVox.json, and that
 * the game's sound is served to the configured server's origin.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Vox4u.Tests.Apoio;

namespace Vox4u.Tests;

public class JanelaTests
{
    [Fact]
    public void AbreUmaJanelaPorPerfilEReencaixaOTokenDaSegundaAbertura()
    {
        var (fio, janela) = Abrir("reabrir", "primeiro-AAAA");
        Assert.Contains("4uVox", janela.Text);
        Assert.Contains("reabrir", janela.Text);
        // The status shows only the token's last four characters.
        Assert.Contains("Token: termina em AAAA", Estado(janela));

        // a second launch of the same profile forwards its token over the pipe and returns
        Chamar("Main", (object)new[] { "--perfil", "re-abrir", "--token-arquivo", Arquivo("segundo-BBBB") });
        // The second token arrives asynchronously, so the test polls the status for up to 15
        // seconds. Assert.Single then shows that no second JanelaVox was opened.
        Assert.True(Esperar(() => Estado(janela).Contains("Token: termina em BBBB")));
        Assert.Single(Application.OpenForms.OfType<JanelaVox>());

        Fechar(fio, janela);
    }

    [Fact]
    public void LerConfigLeOArquivoAoLadoDoExe()
    {
        try
        {
            // The test expects the server's two trailing slashes to be trimmed and
            // prioridade_baixa false to be kept.
            File.WriteAllText(Config, "{\"servidor\": \"http://127.0.0.1:7890//\", \"prioridade_baixa\": false}");
            Assert.Equal(new Program.Config("http://127.0.0.1:7890", false), Chamar("LerConfig"));
            // a non-boolean flag throws after the server was read: that server stays, the flag keeps its default
            File.WriteAllText(Config, "{\"servidor\": \"http://localhost:7891\", \"prioridade_baixa\": \"nao\"}");
            Assert.Equal(new Program.Config("http://localhost:7891", true), Chamar("LerConfig"));
        }
        finally { File.Delete(Config); }
        // With the file deleted, LerConfig falls back to its built-in server and prioridade_baixa
        // true.
        Assert.Equal(new Program.Config("http://203.0.113.10:7890", true), Chamar("LerConfig"));
    }

    [Fact]
    public void AJanelaServeOSomDoJogoAoServidorConfigurado()
    {
        string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        // SOM_PCM points capture at the file of known frames; the finally block clears it so later
        // tests are not affected.
        Environment.SetEnvironmentVariable("SOM_PCM", Pcm());
        using var jogo = Jogo(raiz, "game");
        File.WriteAllText(Config, "{\"servidor\": \"http://127.0.0.1:7890\"}");
        try
        {
            var (fio, janela) = Abrir("som", "token-CCCC");
            Match m = Match.Empty;
            Assert.True(Esperar(() => (m = Regex.Match(Estado(janela), @"ws://127\.0\.0\.1:(\d+)(/som\?chave=\w+)")).Success), Estado(janela));
            // The Origin equals the configured server, so the upgrade is accepted and one 20 ms
            // block follows.
            var (net, resposta) = Pedir(int.Parse(m.Groups[1].Value), m.Groups[2].Value, "http://127.0.0.1:7890");
            Assert.StartsWith("HTTP/1.1 101", resposta);
            Bloco(net);
            Fechar(fio, janela);
        }
        finally
        {
            jogo.Kill();
            File.Delete(Config);
            Environment.SetEnvironmentVariable("SOM_PCM", null);
        }
    }
}
