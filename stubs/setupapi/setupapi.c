/* Stand-in for Windows' setupapi.dll (not available on Linux): a small INF
 * file reader implementing the six functions NativeInfParser P/Invokes.
 * Strings are UTF-16LE (.NET CharSet.Unicode), BOOL is a 4-byte int.
 * Built by setupapi.targets into libsetupapi.dll.so, the name .NET probes
 * for [DllImport("setupapi.dll")] on Linux. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t u16;
typedef struct { void *Inf; void *CurrentInf; uint32_t Section; uint32_t Line; } INFCONTEXT;
typedef struct { u16 **f; uint32_t nf; } Line;          /* f[0] = key ("" if none), f[1..nf] = values */
typedef struct { u16 *name; Line *l; uint32_t n, cap; } Section;
typedef struct { Section *s; uint32_t n, cap; } Inf;

#define INVALID_HANDLE ((void *)(intptr_t)-1)

static void *grow(void *p, uint32_t *cap, uint32_t need, size_t sz)
{
    if (need <= *cap) return p;
    *cap = need < 8 ? 8 : need * 2;
    return realloc(p, *cap * sz);
}

static u16 fold(u16 c) { return ((c >= 'a' && c <= 'z') || (c >= 0xE0 && c <= 0xFE && c != 0xF7)) ? c - 32 : c; }

static int ieq(const u16 *a, const u16 *b)
{
    while (*a && fold(*a) == fold(*b)) a++, b++;
    return fold(*a) == fold(*b);
}

static int ieq_ascii(const u16 *a, const char *b)
{
    while (*a && *b && fold(*a) == fold((u16)(unsigned char)*b)) a++, b++;
    return !*a && !*b;
}

static size_t len16(const u16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static u16 *dup16(const u16 *s, size_t n)
{
    u16 *d = malloc((n + 1) * sizeof(u16));
    if (n) memcpy(d, s, n * sizeof(u16));
    d[n] = 0;
    return d;
}

/* File bytes -> UTF-16: UTF-16LE with BOM, else UTF-8 (bytes that are not valid UTF-8 are taken as Latin-1). */
static u16 *decode(const unsigned char *b, size_t n, size_t *outn)
{
    u16 *o = malloc((n + 1) * sizeof(u16));
    size_t i = 0, k = 0;
    if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE) {
        for (i = 2; i + 1 < n; i += 2) o[k++] = (u16)(b[i] | b[i + 1] << 8);
    } else {
        if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) i = 3;
        while (i < n) {
            uint32_t c = b[i], cp = c, len = 1, j;
            if (c >= 0xC2 && c < 0xE0) cp = c & 0x1F, len = 2;
            else if (c >= 0xE0 && c < 0xF0) cp = c & 0x0F, len = 3;
            else if (c >= 0xF0 && c < 0xF5) cp = c & 0x07, len = 4;
            for (j = 1; j < len; j++) {
                if (i + j >= n || (b[i + j] & 0xC0) != 0x80) break;
                cp = cp << 6 | (b[i + j] & 0x3F);
            }
            if (j < len || (len == 3 && cp < 0x800) || (len == 4 && (cp < 0x10000 || cp > 0x10FFFF)))
                cp = c, len = 1;
            if (cp >= 0x10000) {
                cp -= 0x10000;
                o[k++] = (u16)(0xD800 | cp >> 10);
                o[k++] = (u16)(0xDC00 | (cp & 0x3FF));
            } else o[k++] = (u16)cp;
            i += len;
        }
    }
    *outn = k;
    return o;
}

static Section *section(Inf *inf, const u16 *name, int create)
{
    for (uint32_t i = 0; i < inf->n; i++)
        if (ieq(inf->s[i].name, name)) return &inf->s[i];
    if (!create) return NULL;
    inf->s = grow(inf->s, &inf->cap, inf->n + 1, sizeof(Section));
    Section *s = &inf->s[inf->n++];
    memset(s, 0, sizeof *s);
    s->name = dup16(name, len16(name));
    return s;
}

#define EOL(c) ((c) == '\n' || (c) == '\r')
#define SPACE(c) ((c) == ' ' || (c) == '\t')

static void parse(Inf *inf, const u16 *t, size_t n)
{
    size_t p = 0;
    Section *cur = NULL;
    u16 *buf = NULL;
    uint32_t bcap = 0;
    while (p < n) {
        while (p < n && (SPACE(t[p]) || EOL(t[p]))) p++;
        if (p >= n) break;
        if (t[p] == ';') { while (p < n && !EOL(t[p])) p++; continue; }
        if (t[p] == '[') {                                  /* [Section] header */
            size_t a = ++p, e;
            while (p < n && t[p] != ']' && !EOL(t[p])) p++;
            for (e = p; e > a && SPACE(t[e - 1]); e--) ;
            while (a < e && SPACE(t[a])) a++;
            u16 *name = dup16(t + a, e - a);
            cur = section(inf, name, 1);
            free(name);
            while (p < n && !EOL(t[p])) p++;
            continue;
        }
        /* a line: [key =] field, field, ... */
        Line L = { malloc(sizeof(u16 *)), 0 };
        uint32_t fcap = 1, len = 0, keep = 0;
        int q = 0, haskey = 0;
        L.f[0] = NULL;
        for (;;) {
            u16 c = p < n ? t[p] : '\n';
            if (q) {                                        /* inside quotes */
                if (c == '"' && p + 1 < n && t[p + 1] == '"') p++;
                else if (c == '"') { q = 0; p++; continue; }
                else if (EOL(c)) q = 0;
                if (q) {
                    buf = grow(buf, &bcap, len + 1, sizeof(u16));
                    buf[len++] = c; keep = len; p++;
                    continue;
                }
            }
            if (c == '"') { q = 1; p++; continue; }
            if (c == '\\') {                                /* trailing '\' continues the line */
                size_t r = p + 1;
                while (r < n && SPACE(t[r])) r++;
                if (r < n && t[r] == ';') while (r < n && !EOL(t[r])) r++;
                if (r >= n || EOL(t[r])) {
                    if (r < n && t[r] == '\r') r++;
                    if (r < n && t[r] == '\n') r++;
                    for (p = r; p < n && SPACE(t[p]); p++) ;
                    continue;
                }
            }
            if (c == ';') { while (p < n && !EOL(t[p])) p++; c = '\n'; }
            if (EOL(c) || c == ',' || (c == '=' && !haskey && L.nf == 0)) {
                u16 *fld = dup16(buf, keep);
                if (c == '=') haskey = 1, L.f[0] = fld;
                else {
                    L.f = grow(L.f, &fcap, L.nf + 2, sizeof(u16 *));
                    L.f[++L.nf] = fld;
                }
                len = keep = 0;
                if (EOL(c)) break;
                p++;
                continue;
            }
            p++;
            if (len == 0 && SPACE(c)) continue;             /* leading blanks */
            buf = grow(buf, &bcap, len + 1, sizeof(u16));
            buf[len++] = c;
            if (!SPACE(c)) keep = len;
        }
        if (!L.f[0]) L.f[0] = dup16(NULL, 0);
        if (!cur) {                                         /* line outside any section: dropped */
            for (uint32_t i = 0; i <= L.nf; i++) free(L.f[i]);
            free(L.f);
            continue;
        }
        cur->l = grow(cur->l, &cur->cap, cur->n + 1, sizeof(Line));
        cur->l[cur->n++] = L;
    }
    free(buf);
}

void SetupCloseInfFile(void *h)
{
    Inf *inf = h;
    if (!inf || h == INVALID_HANDLE) return;
    for (uint32_t i = 0; i < inf->n; i++) {
        for (uint32_t j = 0; j < inf->s[i].n; j++) {
            for (uint32_t k = 0; k <= inf->s[i].l[j].nf; k++) free(inf->s[i].l[j].f[k]);
            free(inf->s[i].l[j].f);
        }
        free(inf->s[i].l);
        free(inf->s[i].name);
    }
    free(inf->s);
    free(inf);
}

void *SetupOpenInfFileW(const u16 *fileName, const u16 *infClass, uint32_t infStyle, uint32_t *errorLine)
{
    (void)infClass;
    if (errorLine) *errorLine = 0;
    if (!fileName) return INVALID_HANDLE;
    size_t fl = len16(fileName), k = 0;
    char *path = malloc(fl * 3 + 1);                        /* UTF-16 -> UTF-8 path */
    for (size_t i = 0; i < fl; i++) {
        uint32_t c = fileName[i];
        if (c >= 0xD800 && c < 0xDC00 && fileName[i + 1] >= 0xDC00 && fileName[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (fileName[++i] - 0xDC00);
        if (c < 0x80) path[k++] = (char)c;
        else if (c < 0x800) path[k++] = (char)(0xC0 | c >> 6), path[k++] = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000) path[k++] = (char)(0xE0 | c >> 12), path[k++] = (char)(0x80 | (c >> 6 & 0x3F)), path[k++] = (char)(0x80 | (c & 0x3F));
        else path[k++] = (char)(0xF0 | c >> 18), path[k++] = (char)(0x80 | (c >> 12 & 0x3F)), path[k++] = (char)(0x80 | (c >> 6 & 0x3F)), path[k++] = (char)(0x80 | (c & 0x3F));
    }
    path[k] = 0;
    FILE *fp = fopen(path, "rb");
    free(path);
    if (!fp) return INVALID_HANDLE;
    unsigned char *data = NULL;
    size_t size = 0, got;
    uint32_t cap = 0;
    do {
        data = grow(data, &cap, (uint32_t)size + 4096, 1);
        got = fread(data + size, 1, cap - size, fp);
        size += got;
    } while (got > 0);
    fclose(fp);
    size_t n;
    u16 *text = decode(data, size, &n);
    free(data);
    Inf *inf = calloc(1, sizeof(Inf));
    parse(inf, text, n);
    free(text);
    if (infStyle & 2) {                                     /* INF_STYLE_WIN4: needs [Version] Signature */
        static const u16 version[] = { 'V', 'e', 'r', 's', 'i', 'o', 'n', 0 };
        Section *v = section(inf, version, 0);
        int ok = 0;
        for (uint32_t i = 0; v && i < v->n && !ok; i++)
            if (ieq_ascii(v->l[i].f[0], "Signature") && v->l[i].nf >= 1) {
                const u16 *s = v->l[i].f[1];
                ok = ieq_ascii(s, "$Windows NT$") || ieq_ascii(s, "$Chicago$") || ieq_ascii(s, "$Windows 95$");
            }
        if (!ok) { SetupCloseInfFile(inf); return INVALID_HANDLE; }
    }
    return inf;
}

static Line *line_of(const INFCONTEXT *ctx)
{
    Inf *inf = ctx ? ctx->CurrentInf : NULL;
    if (!inf || (void *)inf == INVALID_HANDLE || ctx->Section >= inf->n || ctx->Line >= inf->s[ctx->Section].n) return NULL;
    return &inf->s[ctx->Section].l[ctx->Line];
}

int SetupFindFirstLineW(void *h, const u16 *sectionName, const u16 *key, INFCONTEXT *ctx)
{
    Inf *inf = h;
    if (!inf || h == INVALID_HANDLE || !sectionName || !ctx) return 0;
    Section *s = section(inf, sectionName, 0);
    for (uint32_t i = 0; s && i < s->n; i++)
        if (!key || ieq(s->l[i].f[0], key)) {
            ctx->Inf = ctx->CurrentInf = inf;
            ctx->Section = (uint32_t)(s - inf->s);
            ctx->Line = i;
            return 1;
        }
    return 0;
}

int SetupFindNextLine(INFCONTEXT *ctx, INFCONTEXT *next)
{
    if (!line_of(ctx) || !next) return 0;
    Inf *inf = ctx->CurrentInf;
    if (ctx->Line + 1 >= inf->s[ctx->Section].n) return 0;
    INFCONTEXT c = *ctx;
    c.Line++;
    *next = c;
    return 1;
}

uint32_t SetupGetFieldCount(INFCONTEXT *ctx)
{
    Line *l = line_of(ctx);
    return l ? l->nf : 0;
}

int SetupGetStringFieldW(INFCONTEXT *ctx, uint32_t index, u16 *buf, uint32_t bufSize, uint32_t *required)
{
    Line *l = line_of(ctx);
    if (!l || index > l->nf) return 0;
    const u16 *s = l->f[index];
    uint32_t len = (uint32_t)len16(s);
    if (required) *required = len + 1;
    if (!buf) return 1;
    if (bufSize < len + 1) return 0;
    memcpy(buf, s, (len + 1) * sizeof(u16));
    return 1;
}
