using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace Vox4u.Tests;

// What the tests share: Program's private methods, temporary files, a game copy, and a raw
// WebSocket request to SomDoJogo's loopback port.
static class Apoio
{
    public static readonly string Config = Path.Combine(AppContext.BaseDirectory, "4uVox.json");

    public static object? Chamar(string metodo, params object[] args) =>
        typeof(Program).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    public static string Arquivo(string texto)
    {
        string caminho = Path.GetTempFileName();
        File.WriteAllText(caminho, texto);
        return caminho;
    }

    // Two seconds of 48 kHz stereo whose every frame is (3000, -4000): rms 3536.
    public static string Pcm()
    {
        string caminho = Path.GetTempFileName();
        var quadro = new byte[] { 0xB8, 0x0B, 0x60, 0xF0 };
        File.WriteAllBytes(caminho, Enumerable.Range(0, 96000).SelectMany(_ => quadro).ToArray());
        return caminho;
    }

    public static bool Esperar(Func<bool> pronto)
    {
        for (var fim = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < fim; Thread.Sleep(50))
            if (pronto()) return true;
        return false;
    }

    // A harmless long-running program copied to <tmp>/<pasta>/Huntaryon, the name AcharJogo seeks.
    public static Process Jogo(string raiz, string pasta)
    {
        string exe = Path.Combine(raiz, pasta, "Huntaryon");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy("/bin/sleep", exe, true);
        return Process.Start(exe, "60")!;
    }

    // Main as the launcher starts it, on its own thread; returns that thread and the window it opens.
    public static (Thread, JanelaVox) Abrir(string perfil, string token)
    {
        var antes = Application.OpenForms.OfType<JanelaVox>().ToList();
        var fio = new Thread(() => Chamar("Main", (object)new[] { "--perfil", perfil, "--token-arquivo", Arquivo(token) })) { IsBackground = true };
        fio.Start();
        JanelaVox? janela = null;
        Assert.True(Esperar(() => (janela = Application.OpenForms.OfType<JanelaVox>().Except(antes).FirstOrDefault()) is { IsHandleCreated: true }));
        return (fio, janela!);
    }

    public static string Estado(JanelaVox janela) => (string)janela.Invoke(() => janela.Controls[0].Text);

    public static void Fechar(Thread fio, JanelaVox janela)
    {
        janela.BeginInvoke(() => janela.Close());
        Assert.True(fio.Join(10000));
    }

    // Sends a WebSocket upgrade and reads the reply up to its blank line; "" when the server closes.
    public static (NetworkStream, string) Pedir(int porta, string caminho, string origem, string? chave = "dGhlIHNhbXBsZSBub25jZQ==")
    {
        var tcp = new TcpClient("127.0.0.1", porta);
        var net = tcp.GetStream();
        net.ReadTimeout = 5000;
        var pedido = $"GET {caminho} HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nOrigin: {origem}\r\n"
                     + (chave != null ? $"Sec-WebSocket-Key: {chave}\r\n" : "") + "Sec-WebSocket-Version: 13\r\n\r\n";
        net.Write(Encoding.ASCII.GetBytes(pedido), 0, pedido.Length);
        var resposta = new StringBuilder();
        for (int b; !resposta.ToString().EndsWith("\r\n\r\n") && (b = LerByte(net)) >= 0;) resposta.Append((char)b);
        return (net, resposta.ToString());
    }

    static int LerByte(NetworkStream net)
    {
        try { return net.ReadByte(); }
        catch (IOException) { return -1; }
    }

    // Reads one server frame and checks it is a binary 20 ms block: 3840 bytes behind 0x82, 126, 0x0F, 0x00.
    public static void Bloco(NetworkStream net)
    {
        var quadro = new byte[4 + 3840];
        for (int n = 0, k; n < quadro.Length; n += k)
            Assert.True((k = net.Read(quadro, n, quadro.Length - n)) > 0);
        Assert.Equal(new byte[] { 0x82, 126, 0x0F, 0x00 }, quadro.Take(4));
    }
}
