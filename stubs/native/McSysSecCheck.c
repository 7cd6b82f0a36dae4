/* Stand-in for McAfee's McSysSecCheck.dll status API (GetSummaryProtectionStatus, GetMcAfeeProtectionStatus), built as libMcSysSecCheck.so for Mono. */

/*
 * Each function hands back, as a BSTR, the text of the file named by an
 * environment variable:
 *
 *     GetSummaryProtectionStatus  STUB_MCAFEE_SUMMARY
 *     GetMcAfeeProtectionStatus   STUB_MCAFEE_STATUS
 *
 * The file is read as UTF-8 (a leading UTF-8 byte order mark is dropped) and
 * turned into UTF-16LE.  No variable or no file: the function returns a
 * non-zero code, as when no McAfee product is installed, and leaves the
 * argument as it was.
 *
 * BSTR as Mono on Linux has it: a malloc'd block holding the 4-byte byte
 * length, the UTF-16 text, then two zero bytes; the BSTR is the pointer just
 * after the length.  Mono frees it with g_free(bstr - 4), which is free(), and
 * allocates the BSTR it passes in the same way.  As with SysFreeString on
 * Windows, an in/out BSTR that is replaced is freed here first.
 */

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK   0
#define E_FAIL ((int)0x80004005)

typedef unsigned short wchar16;

static char *read_file(const char *path, long *size)
{
    FILE *f;
    char *buf;
    long n;

    f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    if (fseek(f, 0, SEEK_END) != 0 || (n = ftell(f)) < 0 || fseek(f, 0, SEEK_SET) != 0) {
        fclose(f);
        return NULL;
    }
    buf = malloc(n + 1);
    if (buf == NULL || (long)fread(buf, 1, n, f) != n) {
        free(buf);
        fclose(f);
        return NULL;
    }
    fclose(f);
    *size = n;
    return buf;
}

/* UTF-8 to UTF-16LE; bad bytes become U+FFFD. out needs room for n units. */
static long utf8_to_utf16(const unsigned char *s, long n, wchar16 *out)
{
    long i = 0, k = 0;
    while (i < n) {
        unsigned long c = s[i];
        int more, j;
        if (c < 0x80) {
            out[k++] = (wchar16)c;
            i++;
            continue;
        }
        if (c >= 0xF0 && c < 0xF5)      { more = 3; c &= 0x07; }
        else if (c >= 0xE0 && c < 0xF0) { more = 2; c &= 0x0F; }
        else if (c >= 0xC2 && c < 0xE0) { more = 1; c &= 0x1F; }
        else                            { more = 0; }
        if (more == 0 || i + more >= n) { out[k++] = 0xFFFD; i++; continue; }
        for (j = 1; j <= more; j++)
            if ((s[i + j] & 0xC0) != 0x80)
                break;
        if (j <= more) { out[k++] = 0xFFFD; i++; continue; }
        for (j = 1; j <= more; j++)
            c = (c << 6) | (s[i + j] & 0x3F);
        i += more + 1;
        if ((more == 2 && c < 0x800) || (more == 3 && c < 0x10000) || c > 0x10FFFF
            || (c >= 0xD800 && c <= 0xDFFF)) {
            out[k++] = 0xFFFD;
        } else if (c >= 0x10000) {
            c -= 0x10000;
            out[k++] = (wchar16)(0xD800 + (c >> 10));
            out[k++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            out[k++] = (wchar16)c;
        }
    }
    return k;
}

static int answer_from_file(const char *envname, wchar16 **pbstr)
{
    const char *path;
    char *text, *start;
    long size, units;
    unsigned char *block;
    unsigned int bytes;

    if (pbstr == NULL)
        return E_FAIL;
    path = getenv(envname);
    if (path == NULL || *path == '\0')
        return E_FAIL;
    text = read_file(path, &size);
    if (text == NULL)
        return E_FAIL;
    start = text;
    if (size >= 3 && memcmp(start, "\xEF\xBB\xBF", 3) == 0) {
        start += 3;
        size -= 3;
    }

    /* at most one UTF-16 unit per input byte */
    block = malloc(4 + size * 2 + 2);
    if (block == NULL) {
        free(text);
        return E_FAIL;
    }
    units = utf8_to_utf16((const unsigned char *)start, size, (wchar16 *)(block + 4));
    free(text);
    bytes = (unsigned int)(units * 2);
    memcpy(block, &bytes, 4);
    block[4 + bytes] = 0;
    block[4 + bytes + 1] = 0;

    if (*pbstr != NULL)
        free((unsigned char *)*pbstr - 4);
    *pbstr = (wchar16 *)(block + 4);
    return S_OK;
}

int GetSummaryProtectionStatus(wchar16 **pbstrSummaryProtectionStatus)
{
    return answer_from_file("STUB_MCAFEE_SUMMARY", pbstrSummaryProtectionStatus);
}

int GetMcAfeeProtectionStatus(wchar16 **pbstrMcAfeeProtectionStatus)
{
    return answer_from_file("STUB_MCAFEE_STATUS", pbstrMcAfeeProtectionStatus);
}
