/* Stand-in for the INI calls of Windows' kernel32.dll that operateINIFile imports (GetPrivateProfileString,
   WritePrivateProfileString), built by gcc into libkernel32.so, the name Mono looks up for "kernel32".
   Section and key match without case; spaces around a key or a value are dropped. */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* the whole file as a string, or NULL when it cannot be read */
static char *readAll(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long n;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(n + 1);
    n = (long)fread(text, 1, n, f);
    text[n] = '\0';
    fclose(f);
    return text;
}

/* 2: the key's line is text[from, to); 1: the section has no such key, a new line goes at from (== to);
   0: no such section */
static int locate(const char *text, const char *section, const char *key, size_t *from, size_t *to)
{
    size_t pos = 0, len = strlen(text);
    int inSection = 0, found = 0;
    while (pos < len)
    {
        size_t end = pos;
        size_t next;
        char *line, *t, *equals;
        while (end < len && text[end] != '\n')
            end++;
        next = end < len ? end + 1 : len;
        line = strndup(text + pos, end - pos);
        t = trim(line);
        equals = strchr(t, '=');
        if (*t == '[')
        {
            char *close = strchr(t, ']');
            if (close != NULL)
                *close = '\0';
            inSection = strcasecmp(trim(t + 1), section) == 0;
            if (inSection)
            {
                found = 1;
                *from = *to = next;
            }
        }
        else if (inSection && equals != NULL)
        {
            *equals = '\0';
            if (strcasecmp(trim(t), key) == 0)
            {
                *from = pos;
                *to = end > pos && text[end - 1] == '\r' ? end - 1 : end;
                free(line);
                return 2;
            }
            *from = *to = next;
        }
        free(line);
        pos = next;
    }
    return found;
}

/* copies the value, or the default, into retVal; returns its length */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retVal, int size, const char *filePath)
{
    char *text = readAll(filePath);
    char *line = NULL;
    const char *value = def != NULL ? def : "";
    size_t from, to, n;
    if (text != NULL && locate(text, section, key, &from, &to) == 2)
    {
        line = strndup(text + from, to - from);
        value = trim(strchr(line, '=') + 1);
    }
    n = strlen(value);
    if (size <= 0)
        n = 0;
    else
    {
        if (n > (size_t)size - 1)
            n = (size_t)size - 1;
        memcpy(retVal, value, n);
        retVal[n] = '\0';
    }
    free(line);
    free(text);
    return (int)n;
}

/* replaces the key in its section, or adds it at the end of the section, or adds the section at the end of the
   file, creating the file if needed; nonzero on success */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char *text = readAll(filePath);
    size_t from, to, len;
    int found;
    FILE *f;
    if (text == NULL)
        text = strdup("");
    len = strlen(text);
    found = locate(text, section, key, &from, &to);
    f = fopen(filePath, "wb");
    if (f == NULL)
    {
        free(text);
        return 0;
    }
    if (found == 0)
    {
        fwrite(text, 1, len, f);
        if (len > 0 && text[len - 1] != '\n')
            fputc('\n', f);
        fprintf(f, "[%s]\n%s=%s\n", section, key, val);
    }
    else
    {
        fwrite(text, 1, from, f);
        if (from > 0 && text[from - 1] != '\n')
            fputc('\n', f);
        fprintf(f, found == 2 ? "%s=%s" : "%s=%s\n", key, val);
        fwrite(text + to, 1, len - to, f);
    }
    fclose(f);
    free(text);
    return 1;
}
