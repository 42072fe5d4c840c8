/*
 * Stand-in for the Windows shell's shell32.dll, for running the icon overlay part under Mono.
 * It is not the shell: it holds only SHChangeNotify, which IconOverlayBase calls after it
 * registers or unregisters a handler, and it reports the notification it received on stderr.
 * Built into libshell32.so beside the program, where Mono finds it for DllImport("shell32.dll").
 */
#include <stdio.h>
#include <stdint.h>

void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
    fprintf(stderr, "shell32 stand-in: SHChangeNotify event 0x%08X, flags 0x%X, items %p %p\n",
            (unsigned)eventId, (unsigned)flags, item1, item2);
}
