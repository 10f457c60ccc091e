/* Stand-in for Windows' ole32.dll: StgOpenStorageEx, IStorage.OpenStream and IStream.Read over compound files, read by Debian's libgsf. */
#include <gsf/gsf-infile.h>
#include <gsf/gsf-infile-msole.h>
#include <gsf/gsf-input-stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL 0x80004001
#define E_NOINTERFACE 0x80004002
#define STG_E_FILENOTFOUND 0x80030002
#define STG_E_FILEALREADYEXISTS 0x80030050

static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IStorage = { 0x0000000B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IStream = { 0x0000000C, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* A COM object: its vtable, then a reference count and the libgsf object it reads */
typedef struct Object
{
    void **vtable;
    int references;
    const GUID *iid;
    GObject *source;
} Object;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **result)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0)
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    self->references++;
    *result = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return ++self->references;
}

static uint32_t Release(Object *self)
{
    int references = --self->references;
    if (references == 0)
    {
        g_object_unref(self->source);
        free(self);
    }
    return references;
}

static Object *NewObject(void **vtable, const GUID *iid, GObject *source)
{
    Object *object = malloc(sizeof(Object));
    object->vtable = vtable;
    object->references = 1;
    object->iid = iid;
    object->source = source;
    return object;
}

static HRESULT StreamRead(Object *self, void *buffer, uint32_t count, uint32_t *read)
{
    GsfInput *input = GSF_INPUT(self->source);
    gsf_off_t remaining = gsf_input_remaining(input);
    uint32_t size = remaining < count ? (uint32_t)remaining : count;
    if (size > 0)
        gsf_input_read(input, size, buffer);
    if (read)
        *read = size;
    return S_OK;
}

static void *StreamVtable[] = { QueryInterface, AddRef, Release, StreamRead };

static HRESULT StorageCreateStream(Object *self, const gunichar2 *name, uint32_t mode, uint32_t reserved1, uint32_t reserved2, Object **stream)
{
    return E_NOTIMPL;
}

static HRESULT StorageOpenStream(Object *self, const gunichar2 *name, void *reserved1, uint32_t mode, uint32_t reserved2, Object **stream)
{
    gchar *utf8Name = g_utf16_to_utf8(name, -1, NULL, NULL, NULL);
    GsfInput *child = gsf_infile_child_by_name(GSF_INFILE(self->source), utf8Name);
    g_free(utf8Name);
    *stream = child ? NewObject(StreamVtable, &IID_IStream, G_OBJECT(child)) : NULL;
    return child ? S_OK : STG_E_FILENOTFOUND;
}

static void *StorageVtable[] = { QueryInterface, AddRef, Release, StorageCreateStream, StorageOpenStream };

HRESULT StgOpenStorageEx(const gunichar2 *name, int mode, int format, uint32_t attributes, void *options, void *reserved, const GUID *iid, void **result)
{
    *result = NULL;
    gchar *fileName = g_utf16_to_utf8(name, -1, NULL, NULL, NULL);
    GsfInput *input = gsf_input_stdio_new(fileName, NULL);
    g_free(fileName);
    if (!input)
        return STG_E_FILENOTFOUND;

    GsfInfile *storage = gsf_infile_msole_new(input, NULL);
    g_object_unref(input);
    if (!storage)
        return STG_E_FILEALREADYEXISTS;

    Object *object = NewObject(StorageVtable, &IID_IStorage, G_OBJECT(storage));
    HRESULT status = QueryInterface(object, iid, result);
    Release(object);
    return status;
}
