/* Stand-in for raw disks: the kernel32.dll entries that src/NvmeNative.cs imports (CreateFile,
   DeviceIoControl), for Linux under Mono; App.config's dllmap sends kernel32.dll here. The work is
   done by the managed half, NvmeDoctor.StandinDevice (stubs/Device.cs), reached through Mono's
   embedding API: a handle must come from a FileStream that Mono opened itself, or Mono's FileStream
   rejects it. The mono_* symbols stay undefined here; the running mono executable exports them. */
#include <errno.h>
#include <stdint.h>

/* Declared here so that gcc needs no mono headers; all Mono types are opaque pointers. */
void *mono_domain_get(void);
void *mono_image_loaded(const char *name);
void *mono_domain_assembly_open(void *domain, const char *name);
void *mono_assembly_get_image(void *assembly);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_string_new_utf16(void *domain, const uint16_t *text, int32_t len);
void *mono_object_unbox(void *obj);

/* Looked up on every call rather than cached: a test host may unload the domain and load the
   program again, which leaves a cached method pointing at a closed image. */
static void *method(const char *name, int nargs)
{
    void *img = mono_image_loaded("NvmeDoctor"), *klass;
    if (!img) {
        void *asm_ = mono_domain_assembly_open(mono_domain_get(), "NvmeDoctor");
        img = asm_ ? mono_assembly_get_image(asm_) : 0;
    }
    klass = img ? mono_class_from_name(img, "NvmeDoctor", "StandinDevice") : 0;
    return klass ? mono_class_get_method_from_name(klass, name, nargs) : 0;
}

/* CharSet.Unicode: the name arrives as UTF-16. */
void *CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sec,
                 uint32_t disp, uint32_t flags, void *tmpl)
{
    void *m = method("Open", 2), *exc = 0, *r = 0;
    intptr_t h = -1;
    if (m && name) {
        int32_t n = 0;
        void *args[2];
        while (name[n]) n++;
        args[0] = mono_string_new_utf16(mono_domain_get(), name, n);
        args[1] = &access;
        r = mono_runtime_invoke(m, 0, args, &exc);
        if (r && !exc) h = *(intptr_t *)mono_object_unbox(r);
    }
    /* Set last, as Mono's SetLastError reads errno right after the call: 2 is
       ERROR_FILE_NOT_FOUND to Marshal.GetLastWin32Error. */
    if (h == -1) errno = 2;
    return (void *)h;
}

/* bool returns as a 4-byte BOOL; byte[] buffers arrive pinned, so in and out may be one array. */
int DeviceIoControl(void *h, uint32_t code, void *in, int32_t in_size, void *out,
                    int32_t out_size, int32_t *ret, void *ov)
{
    void *m = method("Ioctl", 6), *exc = 0, *r = 0;
    int32_t n = -1;
    if (m) {
        void *args[6] = { &h, &code, &in, &in_size, &out, &out_size };
        r = mono_runtime_invoke(m, 0, args, &exc);
        if (r && !exc) n = *(int32_t *)mono_object_unbox(r);
    }
    if (ret) *ret = n < 0 ? 0 : n;
    if (n < 0) errno = 1;   /* ERROR_INVALID_FUNCTION: what Windows says to a request it cannot serve */
    return n >= 0;
}
