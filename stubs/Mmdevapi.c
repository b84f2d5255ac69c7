/*
 * Stand-in, built and loaded off Windows only, for the Windows audio engine behind Mmdevapi.dll's
 * ActivateAudioInterfaceAsync, as Wasapi.cs and SomDoJogo.Iniciar drive it. Activation completes
 * at once with an IAudioClient whose capture client hands out 10 ms packets of 480 frames (s16le,
 * 48 kHz, stereo), paced by the clock from Start. They come from the raw PCM file named by the
 * environment variable SOM_PCM, played in a loop; with no such file, the packets are flagged
 * silent. COM objects are structs whose first field points at their vtable, methods taking the
 * object first; only the members that Wasapi.cs calls do anything, the other slots fail.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef HRESULT (*Metodo)();

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define SILENT 0x2
#define PACOTE 480
#define TAXA 48000

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IAudioClient = { 0x1CB9AD4C, 0xDBFA, 0x4c32, { 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2 } };
static const GUID IID_IAudioCaptureClient = { 0xC8ADBD64, 0xE71E, 0x48a0, { 0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17 } };
static const GUID IID_Operacao = { 0x72A22D78, 0xCDE4, 0x431D, { 0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D } };

/* One shared state: the client, its capture client and the activation operation count as one
 * object with one reference count. */
typedef struct Som Som;
typedef struct { Metodo *vtbl; Som *som; const GUID *iid; } Objeto;
typedef struct { Metodo *vtbl; } Com; /* a caller's COM object */
struct Som {
    Objeto cliente, captura, operacao;
    long refs;
    uint8_t *pcm; /* the whole file, NULL when silent */
    size_t tamanho, pos;
    int tocando;
    struct timespec inicio;
    uint64_t entregues;
    uint8_t pacote[PACOTE * 4];
};

static HRESULT Falha() { return E_NOTIMPL; }

static uint32_t AddRef(Objeto *o) { return (uint32_t)__atomic_add_fetch(&o->som->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Objeto *o)
{
    Som *s = o->som;
    long r = __atomic_sub_fetch(&s->refs, 1, __ATOMIC_SEQ_CST);
    if (r == 0) { free(s->pcm); free(s); }
    return (uint32_t)r;
}

static HRESULT QueryInterface(Objeto *o, const GUID *iid, void **saida)
{
    if (!saida) return E_POINTER;
    *saida = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, o->iid, sizeof(GUID))) return E_NOINTERFACE;
    AddRef(o);
    *saida = o;
    return S_OK;
}

/* IActivateAudioInterfaceAsyncOperation::GetActivateResult */
static HRESULT GetActivateResult(Objeto *o, HRESULT *hr, void **ativado)
{
    AddRef(&o->som->cliente);
    *ativado = &o->som->cliente;
    *hr = S_OK;
    return S_OK;
}

/* IAudioClient::Initialize: the format asked for is the one this stand-in delivers; a SOM_PCM
   file that cannot be opened is a missing device (AUDCLNT_E_DEVICE_INVALIDATED) */
static HRESULT Initialize(Objeto *o, int modo, uint32_t flags, int64_t duracao, int64_t periodo,
                          const void *formato, const GUID *sessao)
{
    Som *s = o->som;
    const char *nome = getenv("SOM_PCM");
    if (!nome || !*nome) return S_OK;
    FILE *f = fopen(nome, "rb");
    if (!f) return (HRESULT)0x88890004;
    fseek(f, 0, SEEK_END);
    long n = ftell(f) / 4 * 4;
    rewind(f);
    if (n > 0 && (s->pcm = malloc((size_t)n)) && fread(s->pcm, 1, (size_t)n, f) == (size_t)n) s->tamanho = (size_t)n;
    else { free(s->pcm); s->pcm = NULL; }
    fclose(f);
    return S_OK;
}

static HRESULT Start(Objeto *o)
{
    clock_gettime(CLOCK_MONOTONIC, &o->som->inicio);
    o->som->entregues = 0;
    o->som->tocando = 1;
    return S_OK;
}

static HRESULT Stop(Objeto *o) { o->som->tocando = 0; return S_OK; }

/* the event handle is not signalled: the capture loop wakes every 50 ms by itself */
static HRESULT SetEventHandle(Objeto *o, void *evento) { return S_OK; }

static HRESULT GetService(Objeto *o, const GUID *iid, void **servico)
{
    if (memcmp(iid, &IID_IAudioCaptureClient, sizeof(GUID))) { *servico = NULL; return E_NOINTERFACE; }
    AddRef(&o->som->captura);
    *servico = &o->som->captura;
    return S_OK;
}

/* IAudioCaptureClient::GetNextPacketSize: a packet is ready once its 10 ms have passed */
static HRESULT GetNextPacketSize(Objeto *o, uint32_t *frames)
{
    Som *s = o->som;
    struct timespec agora;
    clock_gettime(CLOCK_MONOTONIC, &agora);
    int64_t ns = (int64_t)(agora.tv_sec - s->inicio.tv_sec) * 1000000000 + (agora.tv_nsec - s->inicio.tv_nsec);
    uint64_t passados = (uint64_t)(ns / 1000) * (TAXA / 1000) / 1000;
    *frames = s->tocando && passados >= s->entregues + PACOTE ? PACOTE : 0;
    return S_OK;
}

static HRESULT GetBuffer(Objeto *o, uint8_t **dados, uint32_t *frames, uint32_t *flags,
                         uint64_t *posicao, uint64_t *qpc)
{
    Som *s = o->som;
    for (size_t i = 0; s->pcm && i < sizeof s->pacote; i++, s->pos = (s->pos + 1) % s->tamanho)
        s->pacote[i] = s->pcm[s->pos];
    *dados = s->pacote;
    *frames = PACOTE;
    *flags = s->pcm ? 0 : SILENT;
    if (posicao) *posicao = s->entregues;
    if (qpc) *qpc = 0;
    return S_OK;
}

static HRESULT ReleaseBuffer(Objeto *o, uint32_t frames) { o->som->entregues += frames; return S_OK; }

static Metodo vtblOperacao[] = { (Metodo)QueryInterface, (Metodo)AddRef, (Metodo)Release, (Metodo)GetActivateResult };
static Metodo vtblCliente[] = {
    (Metodo)QueryInterface, (Metodo)AddRef, (Metodo)Release, (Metodo)Initialize, Falha, Falha, Falha, Falha,
    Falha, Falha, (Metodo)Start, (Metodo)Stop, Falha, (Metodo)SetEventHandle, (Metodo)GetService };
static Metodo vtblCaptura[] = {
    (Metodo)QueryInterface, (Metodo)AddRef, (Metodo)Release, (Metodo)GetBuffer, (Metodo)ReleaseBuffer,
    (Metodo)GetNextPacketSize };

/* Completes at once: the handler's ActivateCompleted (slot 3) gets the operation before this
 * returns, and the caller gets it too. */
HRESULT ActivateAudioInterfaceAsync(const uint16_t *caminho, const GUID *riid, const void *parametros,
                                    Com *handler, Objeto **operacao)
{
    if (memcmp(riid, &IID_IAudioClient, sizeof(GUID))) return E_NOINTERFACE;
    Som *s = calloc(1, sizeof(Som));
    if (!s) return (HRESULT)0x8007000E;
    s->cliente = (Objeto){ vtblCliente, s, &IID_IAudioClient };
    s->captura = (Objeto){ vtblCaptura, s, &IID_IAudioCaptureClient };
    s->operacao = (Objeto){ vtblOperacao, s, &IID_Operacao };
    s->refs = 2; /* the caller's operation, and this call's own until the handler returns */
    *operacao = &s->operacao;
    ((HRESULT (*)(Com *, Objeto *))handler->vtbl[3])(handler, &s->operacao);
    Release(&s->operacao);
    return S_OK;
}
