/* Stand-in for COM's CoCreateInstance (ole32.dll), loaded by Mono as libole32.so. No licence
   component is registered here: every class is a bare object that answers only IUnknown. */
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned int d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;
typedef struct Unknown Unknown;
typedef struct {
    int (*QueryInterface)(Unknown *self, const GUID *iid, void **out);
    unsigned int (*AddRef)(Unknown *self);
    unsigned int (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; unsigned int refs; };

#define S_OK 0
#define E_NOINTERFACE ((int)0x80004002)
#define E_POINTER ((int)0x80004003)

static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

static unsigned int AddRef(Unknown *self) { return ++self->refs; }

static unsigned int Release(Unknown *self)
{
    unsigned int refs = --self->refs;
    if (refs == 0) free(self);
    return refs;
}

static int QueryInterface(Unknown *self, const GUID *iid, void **out)
{
    if (out == NULL) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0) { *out = NULL; return E_NOINTERFACE; }
    AddRef(self);
    *out = self;
    return S_OK;
}

static const UnknownVtbl vtbl = { QueryInterface, AddRef, Release };

int CoCreateInstance(const GUID *clsid, void *outer, unsigned int context, const GUID *iid, void **out)
{
    Unknown *object;
    (void)clsid; (void)outer; (void)context;
    if (out == NULL) return E_POINTER;
    object = calloc(1, sizeof(Unknown));
    object->vtbl = &vtbl;
    object->refs = 1;
    if (QueryInterface(object, iid, out) != S_OK) { free(object); return E_NOINTERFACE; }
    Release(object);
    return S_OK;
}
