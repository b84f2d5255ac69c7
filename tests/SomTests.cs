/*
 * Covers SomDoJogo and Main's --testar-som mode: what a recording reports, which upgrade requests
 * the WebSocket refuses or accepts, a new client replacing the old one, cleanup after a refused
 * capture, picking the game process by its folder, and finding a process from a window label.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;
using static Vox4u.Tests.Apoio;

namespace Vox4u.Tests;

public class SomTests
{
    [Fact]
    public void TestarSomGravaQuatroSegundosDoSomNumaLinha()
    {
        string saida = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("SOM_PCM", Pcm());
        try
        {
            foreach (var alvo in new[] { "tela", Process.GetCurrentProcess().Id.ToString() })
            {
                Chamar("Main", (object)new[] { "--testar-som", alvo, saida });
                // The rms of every (3000, -4000) frame is sqrt((3000² + 4000²) / 2) ≈ 3535.5,
                // which is written as 3536.
                var m = Regex.Match(File.ReadAllText(saida), @"^ok blocos=(\d+) amostras=(\d+) rms=3536\r?\n$");
                Assert.True(m.Success, File.ReadAllText(saida));
                // Four seconds of 20 ms blocks is 200 blocks, and the range allows for timing
                // slack. Each block holds 960 stereo frames at 48 kHz, so 1920 samples, which is
                // the 3840 bytes Bloco expects at 16 bits.
                Assert.InRange(int.Parse(m.Groups[1].Value), 190, 210);
                Assert.Equal(int.Parse(m.Groups[1].Value) * 1920, int.Parse(m.Groups[2].Value));
            }
        }
        finally { Environment.SetEnvironmentVariable("SOM_PCM", null); }
        // A target that is neither tela nor a number makes Main write the exception to the file
        // instead of throwing it.
        Chamar("Main", (object)new[] { "--testar-som", "jogo", saida });
        Assert.StartsWith("erro System.FormatException", File.ReadAllText(saida));
    }

    [Fact]
    public async Task OWebSocketSoAceitaAChaveEAOrigemCertasEFicaComOUltimoCliente()
    {
        using var som = new SomDoJogo("http://pagina/");
        await som.Iniciar(Process.GetCurrentProcess().Id);
        string caminho = "/som?chave=" + som.Chave;

        // Each refused request is closed with no reply, so Pedir returns "".
        Assert.Equal("", Pedir(som.Porta, "/som?chave=errada", "http://pagina").Item2);
        Assert.Equal("", Pedir(som.Porta, caminho + "&x=1", "http://pagina").Item2);
        Assert.Equal("", Pedir(som.Porta, caminho, "http://outra").Item2);
        Assert.Equal("", Pedir(som.Porta, caminho, "http://pagina", chave: null).Item2);

        var (primeiro, resposta) = Pedir(som.Porta, caminho, "HTTP://Pagina/");
        Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", resposta);
        // This value is the Base64 SHA-1 of Pedir's default key joined to the WebSocket GUID.
        Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", resposta);
        Bloco(primeiro);

        var (segundo, _) = Pedir(som.Porta, caminho, "http://pagina");
        Bloco(segundo);
        // the first connection is closed once the second takes its place
        var resto = new byte[65536];
        // Reading until 0 first drains any blocks that were already sent before the close.
        Assert.True(Esperar(() => primeiro.Read(resto, 0, resto.Length) == 0));

        // a capture the system refuses leaves no listener behind
        Environment.SetEnvironmentVariable("SOM_PCM", "/nenhum/som.raw");
        try { Assert.Contains("0x88890004", (await Assert.ThrowsAsync<Exception>(() => som.Iniciar(Process.GetCurrentProcess().Id))).Message); }
        finally { Environment.SetEnvironmentVariable("SOM_PCM", null); }
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", som.Porta));
    }

    [Fact]
    public void AcharJogoFicaComOExeDaPastaGame()
    {
        string raiz = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        using var launcher = Jogo(raiz, "launcher");
        using var jogo = Jogo(raiz, "game");
        // Both copies are named Huntaryon; only the one in the game folder is chosen.
        try { Assert.Equal(jogo.Id, SomDoJogo.AcharJogo()); }
        finally { launcher.Kill(); jogo.Kill(); }
        jogo.WaitForExit();
        // Once the process has exited, its path comes back as an empty string.
        Assert.Equal("", SomDoJogo.CaminhoDoExe(jogo.Id));
    }

    [Fact]
    public void AcharProcessoDaJanelaPeloRotulo()
    {
        using var form = new Form();
        form.Show();
        Application.DoEvents();
        // DoEvents lets the form show before its handle is looked up. The handle in the label
        // resolves to this process, while a blank label or handle 1 gives null.
        Assert.Equal(Process.GetCurrentProcess().Id, SomDoJogo.AcharProcessoDaJanela($"window:{form.Handle}:x"));
        Assert.Null(SomDoJogo.AcharProcessoDaJanela(" "));
        Assert.Null(SomDoJogo.AcharProcessoDaJanela("window:1:nenhuma janela tem este titulo"));
    }
}
