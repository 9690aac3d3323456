/* Stand-in for the ID card reader device and its cardapi3 library.
   The reader is the folder named by CARDAPI3_READER; the card on it is that folder's
   card.txt (UTF-8, one field=value a line) and photo.bmp. Strings are UTF-16, as .NET passes them. */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>

static const char *names[] = {"name", "sex", "nation", "birthday", "address", "cardId",
                              "police", "validStart", "validEnd", "sexCode", "nationCode", "appendMsg"};
static const int sizes[] = {16, 2, 10, 10, 36, 20, 16, 10, 10, 2, 4, 36};
static const char *error = "";
static int opened;

static int fail(const char *text)
{
    error = text;
    return 1;
}

/* converts inlen bytes of in, cut to fit outlen bytes with a terminator of zero bytes */
static void convert(const char *to, const char *from, char *in, size_t inlen, char *out, size_t outlen, size_t zero)
{
    iconv_t cd = iconv_open(to, from);
    size_t left = outlen - zero;
    iconv(cd, &in, &inlen, &out, &left);
    iconv_close(cd);
    memset(out, 0, zero);
}

int OpenCardReader(int port, unsigned flag, unsigned baudRate)
{
    struct stat st;
    const char *reader = getenv("CARDAPI3_READER");
    if (!reader || stat(reader, &st) || !S_ISDIR(st.st_mode))
        return fail("no card reader found");
    opened = 1;
    return 0;
}

int GetPersonMsgW(char16_t *info, const char16_t *imageFile)
{
    char path[4096], image[4096], line[1024];
    const char *reader = getenv("CARDAPI3_READER");
    size_t n = 0;
    FILE *in, *out;
    if (!opened)
        return fail("card reader not open");
    snprintf(path, sizeof path, "%s/card.txt", reader);
    if (!(in = fopen(path, "r")))
        return fail("no card on the reader");
    memset(info, 0, 172 * sizeof *info); /* the 12 fields' sizes added up */
    while (fgets(line, sizeof line, in))
    {
        char *value = strchr(line, '=');
        char16_t *field = info;
        if (!value)
            continue;
        *value++ = 0;
        value[strcspn(value, "\r\n")] = 0;
        for (int i = 0; i < 12; field += sizes[i++])
            if (!strcmp(line, names[i]))
                convert("UTF-16LE", "UTF-8", value, strlen(value), (char *)field, sizes[i] * 2, 2);
    }
    fclose(in);
    while (imageFile[n])
        n++;
    convert("UTF-8", "UTF-16LE", (char *)imageFile, n * 2, image, sizeof image, 1);
    snprintf(path, sizeof path, "%s/photo.bmp", reader);
    in = fopen(path, "rb");
    out = in ? fopen(image, "wb") : NULL;
    if (!out)
    {
        if (in)
            fclose(in);
        return fail("photo not saved");
    }
    while ((n = fread(line, 1, sizeof line, in)) > 0)
        fwrite(line, 1, n, out);
    fclose(in);
    fclose(out);
    return 0;
}

int CloseCardReader(void)
{
    if (!opened)
        return fail("card reader not open");
    opened = 0;
    return 0;
}

void GetErrorTextW(char16_t *buffer, unsigned length)
{
    unsigned i = 0;
    for (; i + 1 < length && error[i]; i++)
        buffer[i] = error[i];
    if (length)
        buffer[i] = 0;
}
