/*
 * Stand-in for the native library test_lclib.dll (not the real one): only CallLclib, and of its
 * methods only convertDataToHex. The param is a JSON string value; the reply is
 * {"Result":"<hex of the string's UTF-8 bytes>"}, or {"Error":{"Code":...,"Message":"..."}} for
 * another method or a bad param. The return is the reply's length in bytes.
 */
#include <stdio.h>
#include <string.h>

static int reply_error(char *out, int outSize, int code, const char *message)
{
    int n = snprintf(out, outSize > 0 ? (size_t)outSize : 0,
                     "{\"Error\":{\"Code\":%d,\"Message\":\"%s\"}}", code, message);
    return n < outSize ? n : 0;
}

static int hex_digit(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Reads the 4 hex digits after "\u"; -1 when they are not there. */
static long read_u4(const char **p)
{
    long v = 0;
    int i;
    for (i = 0; i < 4; i++)
    {
        int d = hex_digit((unsigned char)(*p)[i]);
        if (d < 0) return -1;
        v = v * 16 + d;
    }
    *p += 4;
    return v;
}

/* Writes one byte as two hex digits at out[*pos]; 0 when out has no room for them. */
static int put_hex(char *out, int outSize, int *pos, unsigned int b)
{
    static const char digits[] = "0123456789abcdef";
    if (*pos + 2 > outSize) return 0;
    out[(*pos)++] = digits[b >> 4];
    out[(*pos)++] = digits[b & 15];
    return 1;
}

/* Writes a code point's UTF-8 bytes in hex. */
static int put_code_point(char *out, int outSize, int *pos, long cp)
{
    if (cp < 0x80)
        return put_hex(out, outSize, pos, (unsigned int)cp);
    if (cp < 0x800)
        return put_hex(out, outSize, pos, 0xC0 | (cp >> 6))
            && put_hex(out, outSize, pos, 0x80 | (cp & 0x3F));
    if (cp < 0x10000)
        return put_hex(out, outSize, pos, 0xE0 | (cp >> 12))
            && put_hex(out, outSize, pos, 0x80 | ((cp >> 6) & 0x3F))
            && put_hex(out, outSize, pos, 0x80 | (cp & 0x3F));
    return put_hex(out, outSize, pos, 0xF0 | (cp >> 18))
        && put_hex(out, outSize, pos, 0x80 | ((cp >> 12) & 0x3F))
        && put_hex(out, outSize, pos, 0x80 | ((cp >> 6) & 0x3F))
        && put_hex(out, outSize, pos, 0x80 | (cp & 0x3F));
}

/*
 * Decodes the JSON string value in param and writes the hex of its UTF-8 bytes straight into the
 * reply. Returns the reply length, -1 for a bad param, -2 when the reply doesn't fit.
 */
static int convert_data_to_hex(const char *param, char *out, int outSize)
{
    static const char head[] = "{\"Result\":\"";
    const char *p = param;
    int pos = (int)sizeof head - 1;

    if (outSize < pos) return -2;
    memcpy(out, head, (size_t)pos);

    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    if (*p++ != '"') return -1;
    while (*p != '"')
    {
        unsigned char c = (unsigned char)*p++;
        long cp;
        if (c < 0x20) return -1;                 /* includes the terminator: no closing quote */
        if (c != '\\')
        {
            if (!put_hex(out, outSize, &pos, c)) return -2;   /* raw UTF-8 bytes pass as they are */
            continue;
        }
        switch (*p++)
        {
        case '"': cp = '"'; break;
        case '\\': cp = '\\'; break;
        case '/': cp = '/'; break;
        case 'b': cp = '\b'; break;
        case 'f': cp = '\f'; break;
        case 'n': cp = '\n'; break;
        case 'r': cp = '\r'; break;
        case 't': cp = '\t'; break;
        case 'u':
            cp = read_u4(&p);
            if (cp < 0) return -1;
            if (cp >= 0xD800 && cp <= 0xDBFF && p[0] == '\\' && p[1] == 'u')
            {
                const char *q = p + 2;
                long lo = read_u4(&q);
                if (lo >= 0xDC00 && lo <= 0xDFFF)
                {
                    cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00);
                    p = q;
                }
            }
            if (cp >= 0xD800 && cp <= 0xDFFF) cp = 0xFFFD;    /* a lone surrogate, as UTF-8 encoders do */
            break;
        default:
            return -1;
        }
        if (!put_code_point(out, outSize, &pos, cp)) return -2;
    }
    p++;
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    if (*p != '\0') return -1;

    if (pos + 2 > outSize) return -2;
    out[pos++] = '"';
    out[pos++] = '}';
    return pos;
}

int CallLclib(const char *method, const char *param, char *out, int outSize)
{
    int n;
    if (strcmp(method, "convertDataToHex") != 0)
        return reply_error(out, outSize, -32601, "method not found");
    n = convert_data_to_hex(param, out, outSize);
    if (n == -1)
        return reply_error(out, outSize, -32602, "param is not a JSON string");
    if (n == -2)
        return reply_error(out, outSize, -32603, "reply does not fit the output buffer");
    return n;
}
