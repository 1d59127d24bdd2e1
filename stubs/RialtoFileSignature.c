/*
 * Stand-in for RialtoFileSignature.dll, the Windows signature library that can't be had here.
 * It is built by gcc into a shared object of that same file name, which the program loads
 * through FileSignatureLibWrapper. A signature is a trailing XML comment holding the SHA-256
 * digest (from OpenSSL's libcrypto) of the content before it, trailing white space left out.
 */
#include <openssl/evp.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MARK "<!-- signature: "
#define MARK_END " -->"

/* Opens a file whose path comes in Windows form: '\' is read as '/'. */
static FILE *openFile(const char *path, const char *mode)
{
    char name[4096];
    size_t i;
    for (i = 0; path[i] != '\0' && i < sizeof(name) - 1; i++) {
        name[i] = path[i] == '\\' ? '/' : path[i];
    }
    name[i] = '\0';
    return fopen(name, mode);
}

static char *readFile(const char *path, long *size)
{
    FILE *f = openFile(path, "rb");
    if (f == NULL) {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = malloc(*size + 1);
    if (data != NULL && fread(data, 1, *size, f) != (size_t)*size) {
        free(data);
        data = NULL;
    }
    fclose(f);
    if (data != NULL) {
        data[*size] = '\0';
    }
    return data;
}

/* Length of the content without trailing white space. */
static long trimmed(const char *data, long size)
{
    while (size > 0 && strchr(" \t\r\n", data[size - 1]) != NULL) {
        size--;
    }
    return size;
}

/* Finds a trailing signature comment: returns its offset, or -1 when the file ends without one. */
static long findSignature(const char *data, long size)
{
    long end = trimmed(data, size);
    long start = end - (long)strlen(MARK) - 64 - (long)strlen(MARK_END);
    if (start < 0 || strncmp(data + start, MARK, strlen(MARK)) != 0
        || strncmp(data + end - strlen(MARK_END), MARK_END, strlen(MARK_END)) != 0) {
        return -1;
    }
    return start;
}

static void digest(const char *data, long size, char hex[65])
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int length = 0;
    EVP_Digest(data, size, md, &length, EVP_sha256(), NULL);
    for (unsigned int i = 0; i < length; i++) {
        sprintf(hex + 2 * i, "%02x", md[i]);
    }
}

/* Reads the file and the digest of its content, in which a trailing signature and trailing white
 * space are left out; *start is that signature's offset, or -1 when the file has none. */
static char *readContent(const char *path, long *length, long *start, char hex[65])
{
    long size;
    char *data = readFile(path, &size);
    if (data != NULL) {
        *start = findSignature(data, size);
        *length = trimmed(data, *start >= 0 ? *start : size);
        digest(data, *length, hex);
    }
    return data;
}

/* Returns 1 when the file ends with a signature matching its content, else 0. */
int CheckFile(const char *path)
{
    long length, start;
    char hex[65];
    char *data = readContent(path, &length, &start, hex);
    int valid = data != NULL && start >= 0 && strncmp(data + start + strlen(MARK), hex, 64) == 0;
    free(data);
    return valid;
}

/* Writes src's content, its old signature dropped, to dst followed by a new signature. */
int SignFile(const char *src, const char *dst)
{
    long length, start;
    char hex[65];
    char *data = readContent(src, &length, &start, hex);
    if (data == NULL) {
        return 0;
    }
    FILE *f = openFile(dst, "wb");
    int written = f != NULL && fwrite(data, 1, length, f) == (size_t)length
        && fprintf(f, "\n%s%s%s\n", MARK, hex, MARK_END) > 0;
    if (f != NULL && fclose(f) != 0) {
        written = 0;
    }
    free(data);
    return written;
}
