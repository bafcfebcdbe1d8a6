/* Stand-in for the Windows functions that ImpCad_CLR calls through DllImport, built for the
 * 32-bit target and mapped in by ImpCad_CLR.dll.config:
 *  - KERNEL32's MultiByteToWideChar and WideCharToMultiByte for code page 3 (the thread's ANSI
 *    code page), taken here as Windows-1250 and converted with iconv; 0 on failure, as Windows;
 *  - the bounded copy that CopyString stands for (strncpy_s). */
#include <errno.h>
#include <iconv.h>
#include <stdlib.h>
#include <string.h>

#ifdef __i386__
#define WINAPI __attribute__((stdcall))
#else
#define WINAPI
#endif

#define ANSI_PAGE "CP1250"

/* Converts inBytes bytes; with no output buffer it only measures. Returns the bytes written, or
 * -1 when the input does not convert or the output does not fit. */
static long convert(const char *to, const char *from, const char *in, size_t inBytes, char *out, size_t outBytes)
{
    char *scratch = NULL;
    if (out == NULL)
    {
        outBytes = inBytes * 4 + 4;
        out = scratch = malloc(outBytes);
    }
    iconv_t cd = iconv_open(to, from);
    long written = -1;
    if (cd != (iconv_t)-1)
    {
        char *source = (char *)in, *target = out;
        size_t left = outBytes;
        if (iconv(cd, &source, &inBytes, &target, &left) != (size_t)-1)
        {
            written = (long)(outBytes - left);
        }
        iconv_close(cd);
    }
    free(scratch);
    return written;
}

int WINAPI MultiByteToWideChar(unsigned codePage, unsigned flags, const char *text, int length, unsigned short *wide, int wideLength)
{
    if (codePage != 3 || length < 0 || wideLength < 0)
    {
        return 0;
    }
    long written = convert("UTF-16LE", ANSI_PAGE, text, (size_t)length, wideLength ? (char *)wide : NULL, (size_t)wideLength * 2);
    return written < 0 ? 0 : (int)(written / 2);
}

int WINAPI WideCharToMultiByte(unsigned codePage, unsigned flags, const unsigned short *wide, int wideLength, char *text, int length, const char *defaultChar, int *usedDefaultChar)
{
    if (codePage != 3 || wideLength < 0 || length < 0)
    {
        return 0;
    }
    long written = convert(ANSI_PAGE "//TRANSLIT", "UTF-16LE", (const char *)wide, (size_t)wideLength * 2, length ? text : NULL, (size_t)length);
    return written < 0 ? 0 : (int)written;
}

/* strncpy_s: copies at most count bytes of source and a terminator, or fails with an empty target. */
int strncpy_s(char *target, size_t targetSize, const char *source, size_t count)
{
    if (target == NULL || targetSize == 0)
    {
        return EINVAL;
    }
    if (source == NULL)
    {
        *target = 0;
        return EINVAL;
    }
    size_t length = strnlen(source, count);
    if (length >= targetSize)
    {
        *target = 0;
        return ERANGE;
    }
    memcpy(target, source, length);
    target[length] = 0;
    return 0;
}
