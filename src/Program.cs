/*
 * Starts the app once per Windows user and profile. It parses the token and profile arguments,
 * then takes a named mutex. If another instance already holds the mutex, it forwards the token to
 * that instance over a named pipe and exits. Otherwise it builds the window and starts a
 * background pipe listener that feeds later tokens to it. A separate --testar-som mode skips all
 * of that, captures four seconds of sound through SomDoJogo's WebSocket and writes a one-line
 * result to a file. LerConfig supplies the server and the prioridade_baixa setting, falling back
 * to built-in defaults.
 */
using System;
using System.IO;
using System.Linq;
using static System.Text.Encoding;
using System.IO.Pipes;
using System.Text.Json;

namespace Vox4u;

internal static class Program
{
    /// <summary>
    /// Holds the server URL read by LerConfig, kept without a trailing slash, and the
    /// prioridade_baixa flag.
    /// </summary>
    public sealed record Config(string Servidor, bool PrioridadeBaixa);

    [STAThread]
    static void Main(string[] args)
    {
        // Test mode needs a target (a pid, or "tela") and an output file path; it returns before
        // any mutex or window, so it never touches a running instance.
        if (args.Length >= 3 && args[0] == "--testar-som")
        {
            TestarSom(args[1], args[2]).GetAwaiter().GetResult();
            return;
        }

        string? tokenInicial = null;
        string? perfilArg = null;
        for (int i = 0; i < args.Length; i++)
        {
            // A later token flag overwrites an earlier one, so the last source wins; the profile
            // keeps only letters and digits, e.g. "a-b 1" becomes "ab1", and an empty result still
            // adds a "-" suffix to the name.
            if (args[i] == "--token-stdin") tokenInicial = Console.In.ReadLine()?.Trim();
            else if (args[i] == "--token-arquivo" && i + 1 < args.Length) tokenInicial = File.ReadAllText(args[++i]).Trim();
            else if (args[i] == "--perfil" && i + 1 < args.Length)
                perfilArg = new string(args[++i].Where(char.IsLetterOrDigit).ToArray());
        }
        // um 4uVox por usu√°rio do Windows e por perfil: vozes diferentes podem
        // rodar juntas, mas uma segunda inst√¢ncia do mesmo perfil v√™ o mutex e
        // trata como "abriu de novo": reencaixa o token em vez de subir outra.
        string pipeNome = "4uVox" + (perfilArg != null ? "-" + perfilArg : "")
                          + "-" + Environment.UserName;
        // initiallyOwned true plus the out flag tell whether this process created the mutex; the
        // using keeps it held until Main returns, which is after the window closes.
        using var mutex = new System.Threading.Mutex(true, @"Local\" + pipeNome, out bool primeiro);
        if (!primeiro)
        {
            try
            {
                using var cliente = new NamedPipeClientStream(".", pipeNome, PipeDirection.Out);
                // Waits up to 3 seconds for the first instance's listener; any failure is
                // swallowed and this launch simply exits.
                cliente.Connect(3000);
                // An absent token is sent as zero bytes, which the receiver turns into null.
                var payload = UTF8.GetBytes(tokenInicial ?? "");
                cliente.Write(payload, 0, payload.Length);
            }
            catch { }
            return;
        }
        // Config is read before any form exists; ApplicationConfiguration.Initialize must run
        // before the window is created.
        var cfg = LerConfig();
        ApplicationConfiguration.Initialize();
        var janela = new JanelaVox(cfg, perfilArg, tokenInicial);
        // reencaixes do launcher chegam por este pipe enquanto a janela j√° existe
        _ = Task.Run(() => OuvirOutrasAberturas(pipeNome, janela));
        Application.Run(janela);
    }

    static async Task TestarSom(string alvo, string saida)
    {
        var log = new System.Text.StringBuilder();
        try
        {
            bool tela = alvo == "tela";
            // "tela" captures with excluir true on this process's own pid, meaning everything
            // except this process tree; any other value must parse as a pid or the exception goes
            // to the log.
            int pid = tela ? Environment.ProcessId : int.Parse(alvo);
            using var som = new SomDoJogo("http://teste");
            await som.Iniciar(pid, tela);
            using var ws = new System.Net.WebSockets.ClientWebSocket();
            // The Origin header must equal the origin passed to SomDoJogo, or Aperto closes the
            // connection without a handshake.
            ws.Options.SetRequestHeader("Origin", "http://teste");
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{som.Porta}/som?chave={som.Chave}"), CancellationToken.None);
            var buf = new byte[8192];
            long amostras = 0;
            double soma = 0;
            int blocos = 0;
            var fim = DateTime.UtcNow.AddSeconds(4);
            while (DateTime.UtcNow < fim)
            {
                var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                // Each receive races against the time left plus 50 ms; if the timer wins, the loop
                // stops.
                if (await Task.WhenAny(r, Task.Delay(fim - DateTime.UtcNow + TimeSpan.FromMilliseconds(50))) != r)
                    break;
                var res = await r;
                blocos++;
                // Bytes are read as little-endian 16-bit samples and an odd trailing byte is
                // ignored; e.g. samples 3 and -4 give sqrt((9+16)/2) ≈ 3.54, printed as 4.
                for (int i = 0; i + 1 < res.Count; i += 2)
                {
                    double s = BitConverter.ToInt16(buf, i);
                    soma += s * s;
                    amostras++;
                }
            }
            log.AppendLine($"ok blocos={blocos} amostras={amostras} rms={(amostras > 0 ? Math.Sqrt(soma / amostras) : 0):F0}");
        }
        catch (Exception e) { log.AppendLine("erro " + e); }
        // Always written, holding either the ok line or the exception text.
        File.WriteAllText(saida, log.ToString());
    }

    static Config LerConfig()
    {
        // Defaults kept when 4uVox.json is absent, unreadable or lacks a key.
        string servidor = "http://203.0.113.10:7890";
        bool baixa = true;
        try
        {
            string caminho = Path.Combine(AppContext.BaseDirectory, "4uVox.json");
            if (File.Exists(caminho))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(caminho));
                // Only a non-empty string replaces the server, minus trailing slashes; a
                // non-boolean prioridade_baixa throws, and the catch keeps any server already
                // read.
                if (doc.RootElement.TryGetProperty("servidor", out var s) && s.GetString() is { Length: > 0 } v)
                    servidor = v.TrimEnd('/');
                if (doc.RootElement.TryGetProperty("prioridade_baixa", out var b))
                    baixa = b.GetBoolean();
            }
        }
        catch { }
        return new Config(servidor, baixa);
    }

    // recebe os tokens que o launcher entrega quando alguÈm clica em "abrir" e a
    // 4uVox jÌ est· aberta: troca no mesmo processo, sem recarregar a tela
    static void OuvirOutrasAberturas(string pipeNome, JanelaVox janela)
    {
        // Runs for the process's lifetime on a pool thread; one pipe instance at a time is
        // recreated after every connection, and any error pauses 500 ms before retrying.
        while (true)
        {
            try
            {
                string tok;
                using (var server = new NamedPipeServerStream(pipeNome, PipeDirection.In, 1,
                           PipeTransmissionMode.Byte))
                {
                    server.WaitForConnection();
                    using var ms = new MemoryStream();
                    // Reads until the client closes its end, so the whole token arrives as one
                    // message.
                    server.CopyTo(ms);
                    tok = UTF8.GetString(ms.ToArray()).Trim();
                    // BeginInvoke runs the call on the UI thread; a blank token becomes null.
                    janela.BeginInvoke(() => janela.AbertoDeNovo(tok.Length > 0 ? tok : null));
                }
            }
            catch { Thread.Sleep(500); }
        }
    }
}
