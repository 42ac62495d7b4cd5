/* Stand-in for the C runtime, MFC, the ATL/STL strings and the Windows loader that the module
   imports. It holds the called members only, each doing the small job its caller relies on. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* This module is a DLL. */
int AfxIsModuleDll(void) { return 1; }

/* A DLL's image base, which survives the module's 32-bit slot. */
void *AfxGetInstanceHandleHelper(void) { return (void *)0x10000000; }

int InternalDllMain(void *instance, unsigned reason, void *reserved) { return 1; }

int RawDllMain(void *instance, unsigned reason, void *reserved) { return 1; }

void _cexit(void) { fflush(NULL); }

static const uintptr_t cookie = (uintptr_t)0x2b992ddfa23249d6ull;

void *_encode_pointer(void *p) { return (void *)((uintptr_t)p ^ cookie); }

void *_decode_pointer(void *p) { return (void *)((uintptr_t)p ^ cookie); }

void *AllocateMemory(unsigned size) { return malloc(size); }

void delete(void *p) { free(p); }

/* Both string blocks start with a pointer to NUL-terminated chars, or null: p gets a copy of t's. */
static void *assign_string(char **p, char *const *t) {
    char *copy = *t ? strdup(*t) : NULL;
    free(*p);
    *p = copy;
    return p;
}

void *AssignStdHandle(char **p, char **t) { return assign_string(p, t); }

void *AssignAtlString(char **p, char **t) { return assign_string(p, t); }
