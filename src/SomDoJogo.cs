/*
 * Runs one capture session at a time. Iniciar opens a loopback TCP listener on a random port,
 * activates per-process capture, and starts a background thread. That thread gathers packets into
 * 20 ms blocks and writes each as a binary WebSocket frame to the single connected client. A
 * hand-rolled handshake accepts a client only when the request path carries the random key and the
 * Origin matches; each new client replaces the previous one. The trava lock guards the client
 * stream, which the capture thread, the handshake tasks and Parar all share. Parar tears
 * everything down, and each Iniciar calls it first; static helpers find the pid from a window
 * label or by executable path.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Vox4u;

// Captura o som de UM processo (o jogo) e o entrega como PCM s16le em WebSocket
// (loopback); ChatSom.cs l· os bytes nus igual ele faz com o microfone. Sem driver:
// È o que a funÁ„o "captura por processo" que o OBS/Discord usam faz por baixo, com o
// WASAPI do Windows.
//
// Modo sÛ-saÌda, em um cliente de ·udio prÛprio (nunca compartilha IAudioClient com o
// microfone): captura os frames do processo j· misturados, em 48 kHz s16 estÈreo, e os
// manda em blocos de 20 ms.
internal sealed class SomDoJogo : IDisposable
{
    const int TAXA = 48000;
    const int CANAIS = 2;
    /// <summary>
    /// 960 frames × 2 channels × 2 bytes = 3840 bytes, and 960 / 48000 s = 20 ms.
    /// </summary>
    const int BLOCO = 960 * CANAIS * 2; // 20 ms (Vox.BLOCO)

    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(uint acesso, bool herda, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(nint h, uint flags, StringBuilder nome, ref uint tam);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    readonly string origemPermitida;
    /// <summary>
    /// 32 hex characters from 16 random bytes, fixed for the object's lifetime and required in the
    /// WebSocket request path.
    /// </summary>
    readonly string _chave = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Guards cliente and tcp, which the capture thread, the handshake tasks and Parar all touch.
    /// </summary>
    readonly object trava = new();
    TcpListener? ouvinte;
    Thread? fioCaptura;
    /// <summary>
    /// Read by the capture and accept loops on other threads; Parar sets it false to stop both.
    /// </summary>
    volatile bool rodando;
    NetworkStream? cliente;
    TcpClient? tcp;

    public int Porta { get; private set; }
    public string Chave => _chave;
    public event Action<string>? Erro;

    /// <summary>
    /// Trailing slashes are removed so the comparison with the Origin header ignores them on both
    /// sides.
    /// </summary>
    public SomDoJogo(string origem) { origemPermitida = origem.TrimEnd('/'); }

    // Quando a aposta È uma janela de verdade (rÛtulo "window:<hwnd>:<tìtulo>", o que o
    // Favoritos entrega): pega o dono dela pelo handle, sem depender de t¡tulo nenhum.
    // SenÃo, o pid do processo cuja janela principal tem o t¡tulo exatamente igual; ou o
    // primeiro cujo t¡tulo contÈm o outro nos dois sentidos.
    public static int? AcharProcessoDaJanela(string? rotulo)
    {
        // E.g. "window:1234:Title" tries handle 1234; if that is not a live window or its owner
        // pid is 0, the whole label falls through to title matching.
        var m = Regex.Match(rotulo ?? "", @"^window:(\d+):");
        if (m.Success && long.TryParse(m.Groups[1].Value, out long hwnd) && IsWindow((nint)hwnd))
        {
            GetWindowThreadProcessId((nint)hwnd, out uint pid);
            if (pid != 0) return (int)pid;
        }
        if (string.IsNullOrWhiteSpace(rotulo)) return null;
        Process? parcial = null;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Skips processes with no main window, and this process itself; errors reading a
                // process are ignored.
                if (p.MainWindowHandle == IntPtr.Zero || p.Id == Environment.ProcessId) continue;
                var t = p.MainWindowTitle;
                // An exact title returns at once; otherwise the first partial match in enumeration
                // order is kept as a fallback, and an empty title never matches.
                if (t == rotulo) return p.Id;
                if (parcial == null && t.Length > 0 && (t.Contains(rotulo) || rotulo.Contains(t))) parcial = p;
            }
            catch { }
        }
        return parcial?.Id;
    }

    // Caminho do .exe de um pid, ou "" se n„o conseguir abrir o processo.
    public static string CaminhoDoExe(int pid)
    {
        // Requests only limited query access, which is all the image-name query needs.
        var h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == IntPtr.Zero) return "";
        try
        {
            var sb = new StringBuilder(1024);
            // tam goes in as the buffer capacity and comes back as the written length; a path that
            // does not fit makes the call fail and yields "".
            uint tam = (uint)sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref tam) ? sb.ToString() : "";
        }
        finally { CloseHandle(h); }
    }

    // Primeiro processo da build do jogo: Huntaryon rodando em game (\game\Huntaryon.exe).
    // Nunca o Huntaryon do launcher (\launcher\Huntaryon.exe), que tambÈm roda na m·quina.
    public static int? AcharJogo()
    {
        foreach (var p in Process.GetProcessesByName("Huntaryon"))
        {
            try
            {
                // The \game\ folder, matched case-insensitively, tells the two same-named
                // executables apart; every enumerated Process is disposed, including the one whose
                // id is returned.
                if (CaminhoDoExe(p.Id).Contains(@"\game\", StringComparison.OrdinalIgnoreCase))
                    return p.Id;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return null;
    }

    // ------------------------------------------------------------ captura do processo

    // Captura o som do processo `pid` e de sua ·rvore de processos; com `excluir` true,
    // captura tudo menos ela (EXCLUDE_TARGET_PROCESS_TREE).
    public async Task Iniciar(int pid, bool excluir = false)
    {
        // Ends any previous session first, so only one listener and one capture thread exist.
        Parar();
        rodando = true;
        // Port 0 lets the OS choose a free port, published through Porta; accepting starts before
        // capture is activated.
        ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        Porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
        _ = Task.Run(AceitarAsync);

        Wasapi.IAudioClient? cli = null;
        Wasapi.IAudioCaptureClient? cap = null;
        AutoResetEvent? evento = null;
        try
        {
            cli = await Wasapi.AtivarParaProcesso(pid, excluir);
            // Requests 16-bit stereo at 48 kHz: block align is 2 channels × 2 bytes = 4, and the
            // average is 48000 × 4 = 192000 bytes per second; AUTOCONVERTPCM lets the engine convert
            // to this format.
            var fmt = new Wasapi.WaveFormatEx
            {
                wFormatTag = 1, nChannels = CANAIS, nSamplesPerSec = TAXA,
                nAvgBytesPerSec = TAXA * 4, nBlockAlign = 4, wBitsPerSample = 16, cbSize = 0
            };
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf<Wasapi.WaveFormatEx>());
            Marshal.StructureToPtr(fmt, p, false);
            // Uses shared mode (0) with a 2,000,000 × 100 ns = 200 ms buffer; event-callback mode
            // needs SetEventHandle before Start.
            int hr = cli.Initialize(0, Wasapi.STREAMFLAGS_LOOPBACK | Wasapi.STREAMFLAGS_SRC_DEFAULT_QUALITY
                                       | Wasapi.STREAMFLAGS_EVENTCALLBACK | Wasapi.STREAMFLAGS_AUTOCONVERTPCM,
                                    2_000_000, 0, p, IntPtr.Zero);
            Marshal.FreeHGlobal(p);
            if (hr < 0) throw new Exception($"O Windows recusou a captura do som do jogo (0x{hr:X8}).");
            evento = new AutoResetEvent(false);
            Marshal.ThrowExceptionForHR(cli.SetEventHandle(evento.SafeWaitHandle.DangerousGetHandle()));
            Marshal.ThrowExceptionForHR(cli.GetService(Wasapi.IID_IAudioCaptureClient, out var svc));
            cap = (Wasapi.IAudioCaptureClient)svc;
            Marshal.ThrowExceptionForHR(cli.Start());
        }
        catch
        {
            // A refused or failed setup releases what it got and stops the listener it started.
            if (cap != null) Marshal.ReleaseComObject(cap);
            if (cli != null) Marshal.ReleaseComObject(cli);
            evento?.Dispose();
            Parar();
            throw;
        }
        // From here the thread owns cli, cap and evento, and releases them when it ends.
        fioCaptura = new Thread(() => LaçoCaptura(cli, cap, evento))
        { IsBackground = true, Name = "4uVox som do jogo" };
        fioCaptura.Start();
    }

    void LaçoCaptura(Wasapi.IAudioClient cli, Wasapi.IAudioCaptureClient cap, AutoResetEvent evento)
    {
        // Starts at eight blocks and grows when one round of packets needs more room; bytes short
        // of a whole block wait for the next round.
        var acum = new byte[BLOCO * 8];
        int n = 0;
        try
        {
            while (rodando)
            {
                // The 50 ms timeout rechecks rodando even without an event, so a stop is noticed
                // within about one wait.
                evento.WaitOne(50);
                while (rodando && cap.GetNextPacketSize(out var frames) >= 0 && frames > 0)
                {
                    if (cap.GetBuffer(out IntPtr data, out uint f, out uint flags, out _, out _) < 0) break;
                    // Frames become bytes in the requested format, 2 channels × 2 bytes each; e.g.
                    // 480 frames = 1920 bytes.
                    int bytes = (int)f * CANAIS * 2;
                    if (n + bytes > acum.Length) Array.Resize(ref acum, n + bytes);
                    // Silent packets are written as zeros, keeping the stream's timing intact.
                    if ((flags & Wasapi.BUFFERFLAGS_SILENT) != 0) Array.Clear(acum, n, bytes);
                    else Marshal.Copy(data, acum, n, bytes);
                    n += bytes;
                    cap.ReleaseBuffer(f);
                }
                int off = 0;
                // Sends every full 3840-byte block, then moves the remainder to the front; e.g. n
                // = 5000 sends one block and keeps 1160 bytes.
                for (; n - off >= BLOCO; off += BLOCO) Enviar(acum, off, BLOCO);
                if (off > 0)
                {
                    Buffer.BlockCopy(acum, off, acum, 0, n - off);
                    n -= off;
                }
            }
        }
        catch (Exception ex) { Erro?.Invoke("Captura do som do jogo parou: " + ex.Message); }
        finally
        {
            try { cli.Stop(); } catch { }
            Marshal.ReleaseComObject(cap);
            Marshal.ReleaseComObject(cli);
            evento.Dispose();
        }
    }

    void Enviar(byte[] buf, int off, int len)
    {
        lock (trava)
        {
            // With no client connected, blocks are dropped, not queued.
            if (cliente == null) return;
            try
            {
                // Server frames are unmasked and 0x82 is FIN plus the binary opcode; lengths of
                // 126 or more use the 16-bit extended length, so 3840 is sent as 126, 0x0F, 0x00.
                byte[] h = len < 126 ? new byte[] { 0x82, (byte)len }
                                     : new byte[] { 0x82, 126, (byte)(len >> 8), (byte)len };
                cliente.Write(h, 0, h.Length);
                cliente.Write(buf, off, len);
            }
            catch { FecharCliente(); }
        }
    }

    // ---------------------------------------------- servidor WebSocket em loopback

    async Task AceitarAsync()
    {
        // Ends when Parar stops the listener, which makes the pending accept throw.
        while (rodando && ouvinte != null)
        {
            TcpClient c;
            try { c = await ouvinte.AcceptTcpClientAsync(); }
            catch { break; }
            _ = Task.Run(() => Aperto(c));
        }
    }

    void Aperto(TcpClient c)
    {
        try
        {
            c.NoDelay = true;
            var net = c.GetStream();
            // The 3-second timeout bounds the wait for headers, which are read until the blank
            // line or 4096 bytes.
            net.ReadTimeout = 3000;
            var buf = new byte[4096];
            int n = 0;
            while (n < buf.Length)
            {
                int k = net.Read(buf, n, buf.Length - n);
                if (k <= 0) break;
                n += k;
                if (Encoding.ASCII.GetString(buf, 0, n).Contains("\r\n\r\n")) break;
            }
            var pedido = Encoding.ASCII.GetString(buf, 0, n);
            var linhas = pedido.Split("\r\n");
            string Cab(string nome) => linhas.FirstOrDefault(l => l.StartsWith(nome + ":",
                StringComparison.OrdinalIgnoreCase))?.Split(':', 2)[1].Trim() ?? "";
            // The request line must be exactly GET /som?chave=<key> followed by a space, so any
            // extra query parameter is rejected.
            bool dono = linhas[0].StartsWith("GET /som?chave=" + Chave + " ", StringComparison.Ordinal);
            // The Origin comparison ignores case and a trailing slash; a missing header gives ""
            // and fails.
            bool origem = Cab("Origin").TrimEnd('/').Equals(origemPermitida, StringComparison.OrdinalIgnoreCase);
            string key = Cab("Sec-WebSocket-Key");
            if (!dono || !origem || key == "") { c.Close(); return; }
            // The accept value is the base64 of the SHA-1 of the client key joined with the fixed
            // GUID of the WebSocket handshake.
            string acc = Convert.ToBase64String(SHA1.HashData(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var resp = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                + acc + "\r\n\r\n");
            net.Write(resp);
            // After the handshake, reads block with no timeout until the peer closes.
            net.ReadTimeout = -1;
            // Closing the previous client under the lock means only the newest connection receives
            // audio.
            lock (trava) { FecharCliente(); tcp = c; cliente = net; }
            try { while (net.Read(buf, 0, buf.Length) > 0) { } } catch { } // drena; nunca chega mensagem do cliente
            // Closes only if this connection is still current, so an older one ending never drops
            // a newer client.
            lock (trava) { if (cliente == net) FecharCliente(); }
        }
        catch { try { c.Close(); } catch { } }
    }

    /// <summary>
    /// Callers hold trava, so the capture thread never writes to a stream being disposed here.
    /// </summary>
    void FecharCliente()
    {
        try { cliente?.Dispose(); } catch { }
        try { tcp?.Close(); } catch { }
        cliente = null;
        tcp = null;
    }

    public void Parar()
    {
        rodando = false;
        try { ouvinte?.Stop(); } catch { }
        ouvinte = null;
        // Waits at most 500 ms; the thread sees rodando false within one 50 ms wait and releases
        // its COM objects itself.
        fioCaptura?.Join(500);
        fioCaptura = null;
        lock (trava) { FecharCliente(); }
    }

    public void Dispose() => Parar();
}
