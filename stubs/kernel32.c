/*
 * Stand-in, built and loaded off Windows only, for the three kernel32.dll calls that
 * SomDoJogo.CaminhoDoExe makes. A handle is the pid itself while /proc holds that process, and the
 * image name is read from /proc/<pid>/exe and written in UTF-16 with '\' for '/', as Windows writes
 * paths. Vox4u.exe's config (stubs/app.config) maps kernel32.dll onto this libkernel32.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

intptr_t OpenProcess(uint32_t acesso, int herda, int pid)
{
    char caminho[32];
    snprintf(caminho, sizeof caminho, "/proc/%d", pid);
    return pid > 0 && access(caminho, F_OK) == 0 ? pid : 0;
}

int QueryFullProcessImageNameW(intptr_t h, uint32_t flags, uint16_t *nome, uint32_t *tam)
{
    char link[32], exe[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)h);
    ssize_t n = readlink(link, exe, sizeof exe);
    /* the path and its terminating zero must fit in the caller's *tam characters */
    if (n <= 0 || (uint32_t)n >= *tam) return 0;
    for (ssize_t i = 0; i < n; i++) nome[i] = exe[i] == '/' ? '\\' : (unsigned char)exe[i];
    nome[n] = 0;
    *tam = (uint32_t)n;
    return 1;
}

int CloseHandle(intptr_t h) { return h != 0; }
