/* Stand-in for the Windows COM runtime (ole32.dll) and for the one user32.dll call the suite
   makes, so the suite's COM code runs under Mono on Linux. Built as libole32.so, also named
   libOle32.so and libuser32.so, the names Mono looks for. */
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOINTERFACE ((int)0x80004002)
#define E_OUTOFMEMORY ((int)0x8007000E)

typedef struct Unknown Unknown;
typedef struct {
	int (*QueryInterface)(Unknown *self, const unsigned char *iid, void **out);
	unsigned (*AddRef)(Unknown *self);
	unsigned (*Release)(Unknown *self);
} UnknownVtbl;
struct Unknown { const UnknownVtbl *vtbl; unsigned refs; };

static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static unsigned AddRef(Unknown *self) { return __sync_add_and_fetch(&self->refs, 1); }

static unsigned Release(Unknown *self)
{
	unsigned refs = __sync_sub_and_fetch(&self->refs, 1);
	if (refs == 0) free(self);
	return refs;
}

static int QueryInterface(Unknown *self, const unsigned char *iid, void **out)
{
	if (memcmp(iid, IID_IUnknown, 16) != 0) { *out = NULL; return E_NOINTERFACE; }
	AddRef(self);
	*out = self;
	return S_OK;
}

static const UnknownVtbl unknownVtbl = { QueryInterface, AddRef, Release };

/* Every class is served in process by the same plain IUnknown; the managed stand-in class that
   asked for it does the work. */
int CoCreateInstance(const void *clsid, void *outer, unsigned context, const unsigned char *iid, void **out)
{
	Unknown *object = calloc(1, sizeof(Unknown));
	if (object == NULL) return E_OUTOFMEMORY;
	object->vtbl = &unknownVtbl;
	int hr = QueryInterface(object, iid, out);
	if (hr != S_OK) free(object);
	return hr;
}

/* One message filter per thread, as in COM: the new one is kept and the previous one handed back. */
static __thread Unknown *currentFilter;

int CoRegisterMessageFilter(Unknown *filter, Unknown **previous)
{
	if (filter != NULL) filter->vtbl->AddRef(filter);
	if (previous != NULL) *previous = currentFilter;
	else if (currentFilter != NULL) currentFilter->vtbl->Release(currentFilter);
	currentFilter = filter;
	return S_OK;
}

/* A stand-in window's handle is the id of the process that owns it. */
int GetWindowThreadProcessId(int window, int *processId)
{
	if (processId != NULL) *processId = window;
	return window;
}
