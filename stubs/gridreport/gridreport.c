/* Stand-in for the native report engine (a Windows DLL that can't be had here), built by build.sh into
   libgridreport.so. Not a renderer: each object is a name -> value store; a template is "name=value"
   lines; XML data rows are kept as tab-separated text; exports and documents write those rows as text.
   Strings are UTF-16 (UTF-8 in callbacks, as RawAPI's delegates take them), bools int32, callbacks cdecl. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
typedef uint16_t U;
typedef struct { char *k, *s, t, own; double n; void *p; } E; /* t: 's'tring, 'n'umber, 'p'ointer */
typedef struct { E *e; int n; char *rows; } O;
typedef void (*F1)(O *);
typedef void (*F2)(O *, void *);
typedef void (*FE)(O *, int, const char *); /* RawAPI's callback delegates take strings as UTF-8 */

static char *u8(const U *w) {
    if (!w) return NULL;
    size_t n = 0; while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *d = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *d++ = c;
        else if (c < 0x800) { *d++ = 0xC0 | c >> 6; *d++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *d++ = 0xE0 | c >> 12; *d++ = 0x80 | (c >> 6 & 63); *d++ = 0x80 | (c & 63); }
        else { *d++ = 0xF0 | c >> 18; *d++ = 0x80 | (c >> 12 & 63); *d++ = 0x80 | (c >> 6 & 63); *d++ = 0x80 | (c & 63); }
    }
    *d = 0; return s;
}
static __thread U *ret; /* the last string handed out stays valid until the next one */
static const U *u16(const char *s) {
    free(ret); ret = NULL;
    if (!s) return NULL;
    U *d = ret = malloc((strlen(s) + 1) * 2);
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++; int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (k) c &= 0x3F >> k;
        while (k--) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { c -= 0x10000; *d++ = 0xD800 | c >> 10; *d++ = 0xDC00 | (c & 0x3FF); } else *d++ = c;
    }
    *d = 0; return ret;
}
static __thread char *pool[4]; static __thread int pi;
static char *a(const U *w) { pi = (pi + 1) & 3; free(pool[pi]); return pool[pi] = u8(w); }

static O *newo(void) { return calloc(1, sizeof(O)); }
static E *find(O *o, const char *k) { for (int i = 0; i < o->n; i++) if (!strcmp(o->e[i].k, k)) return &o->e[i]; return NULL; }
static E *put(O *o, const char *k, char t) {
    E *e = find(o, k);
    if (!e) { o->e = realloc(o->e, (o->n + 1) * sizeof(E)); e = memset(&o->e[o->n++], 0, sizeof(E)); e->k = strdup(k); }
    free(e->s); e->s = NULL; e->t = t; return e;
}
static void ss(O *o, const char *k, const char *v) { E *e = put(o, k, 's'); e->s = v ? strdup(v) : NULL; e->n = v ? atof(v) : 0; }
static void sn(O *o, const char *k, double v) { put(o, k, 'n')->n = v; }
static void sp(O *o, const char *k, void *v, char own) { E *e = put(o, k, 'p'); e->p = v; e->own = own; }
static char *raw(O *o, const char *k) { E *e = find(o, k); return e ? e->s : NULL; }
static double gn(O *o, const char *k) { E *e = find(o, k); return e ? e->n : 0; }
static void *gp(O *o, const char *k) { E *e = find(o, k); return e ? e->p : NULL; }
static O *child(O *o, const char *k) { E *e = find(o, k); if (!e || !e->p) { sp(o, k, newo(), 1); e = find(o, k); } return e->p; }
static void clear(O *o) { /* drops template values and data, keeps child objects and events */
    int j = 0;
    for (int i = 0; i < o->n; i++) if (o->e[i].t == 'p') o->e[j++] = o->e[i]; else { free(o->e[i].k); free(o->e[i].s); }
    o->n = j; free(o->rows); o->rows = NULL;
}
static void freeo(O *o) {
    if (!o) return;
    clear(o);
    for (int i = 0; i < o->n; i++) { if (o->e[i].own) freeo(o->e[i].p); free(o->e[i].k); }
    free(o->e); free(o);
}
static void drop(O *o, const char *k) { E *e = find(o, k); if (e && e->own) freeo(e->p); if (e) e->p = NULL; }
static void fire1(O *o, const char *k) { F1 f = gp(o, k); if (f) f(o); }
static void fire2(O *o, const char *k, void *x) { F2 f = gp(o, k); if (f) f(o, x); }
static char *key(char c, const U *n) { static __thread char k[256]; snprintf(k, sizeof k, "%c:%s", c, a(n)); return k; }

static char *readf(const char *f) {
    FILE *h = f ? fopen(f, "rb") : NULL;
    if (!h) return NULL;
    fseek(h, 0, SEEK_END); long n = ftell(h); rewind(h);
    char *t = calloc(n + 1, 1); n = fread(t, 1, n, h); fclose(h); return t;
}
static int writef(const char *f, const char *t) { FILE *h = f ? fopen(f, "wb") : NULL; if (!h) return 0; fputs(t, h); fclose(h); return 1; }
static char *url(const U *u) { char *s = a(u); return s && !strncmp(s, "file://", 7) ? s + 7 : s; }
static int loadtext(O *o, char *t) { /* template: "name=value" lines */
    if (!t) return 0;
    clear(o);
    char *sv, *q;
    for (char *l = strtok_r(t, "\r\n", &sv); l; l = strtok_r(NULL, "\r\n", &sv)) if ((q = strchr(l, '='))) { *q = 0; ss(o, l, q + 1); }
    free(t); return 1;
}
static char *savetext(O *o) {
    size_t n = 1;
    for (int i = 0; i < o->n; i++) n += strlen(o->e[i].k) + (o->e[i].s ? strlen(o->e[i].s) : 0) + 32;
    char *t = malloc(n), *d = t; *d = 0;
    for (int i = 0; i < o->n; i++) {
        E *e = &o->e[i];
        if (e->t == 's') d += sprintf(d, "%s=%s\n", e->k, e->s ? e->s : "");
        else if (e->t == 'n') d += sprintf(d, "%s=%.15g\n", e->k, e->n);
    }
    return t;
}
static int loadxml(O *o, char *x) { /* <root><row><field>text</field>...</row>...</root> -> one line per row */
    if (!x) return 0;
    char *r = malloc(strlen(x) + 1), *d = r; int depth = 0, first = 1;
    for (char *p = x, *q; *p; p++) {
        if (*p != '<') continue;
        if (!(q = strchr(p, '>'))) { depth = -1; break; }
        if (p[1] == '/') { if (--depth == 1) *d++ = '\n'; }
        else if (p[1] != '?' && p[1] != '!' && q[-1] != '/') {
            if (++depth == 2) first = 1;
            else if (depth == 3) { if (!first) *d++ = '\t'; first = 0; for (char *t = q + 1; *t && *t != '<';) *d++ = *t++; }
        }
        p = q;
    }
    *d = 0; free(x);
    if (depth) {
        free(r); FE f = gp(o, "onRuntimeError");
        if (f) f(o, 1, "XML data is not well formed");
        return 0;
    }
    free(o->rows); o->rows = r; sn(o, "DataLoaded", 1); fire1(o, "onFetchRecord"); return 1;
}
static char *render(O *o, int type) { /* title line, then the rows; CSV (6) separates by commas */
    const char *t = raw(o, "Title"), *r = o->rows ? o->rows : "";
    char *s = malloc(strlen(r) + (t ? strlen(t) : 0) + 2);
    sprintf(s, "%s%s%s", t ? t : "", t ? "\n" : "", r);
    if (type == 6) for (char *c = s; *c; c++) if (*c == '\t') *c = ',';
    return s;
}
static int exportto(O *o, O *b) { /* into the option's file, or into binary object b */
    O *x = gp(o, "ExportOption");
    if (!x) return 0;
    fire2(o, "onExportBegin", x);
    char *s = render(o, (int)gn(x, "ExportType"));
    int r = b ? (ss(b, "Data", s), 1) : writef(raw(x, "FileName"), s);
    free(s); fire2(o, "onExportEnd", x); return r;
}
static char *doc(O *o) { fire1(o, "onGeneratePagesBegin"); char *s = render(o, 2); fire1(o, "onGeneratePagesEnd"); return s; }
static double upi(O *o) { return gn(o, "Unit") == 2 ? 1 : 2.54; } /* units per inch; 96 pixels per inch */

/* module */
static char *modpath;
void GRInitConfig(const U *p) { free(modpath); modpath = u8(p); }
int GRIsModuleInitialized(void) { return modpath != NULL; }
const U *GRGetModulePath(void) { return u16(modpath); }
const U *GRGetModuleInfo(void) { return u16("gridreport stand-in (stubs/gridreport): plain text output"); }
const U *GRGetModuleVersion(void) { return u16("1.0.0"); }
void GRSetConsoleMsgAsUTF8(int v) { }
const U *GRGenerateBarcodeGraph(const U *p) { return NULL; } /* draws nothing */

/* report */
O *GRReportCreate(void) { return newo(); }
void GRReportRelease(O *o) { freeo(o); }
#define GS(P, N) const U *GR##P##Get##N(O *o) { return u16(raw(o, #N)); }
#define PS(P, N) GS(P, N) void GR##P##Set##N(O *o, const U *v) { ss(o, #N, a(v)); }
#define GI(N) int GRReportGet##N(O *o) { return (int)(long long)gn(o, #N); }
#define PI(N) GI(N) void GRReportSet##N(O *o, int v) { sn(o, #N, v); }
#define GD(N) double GRReportGet##N(O *o) { return gn(o, #N); }
#define PD(N) GD(N) void GRReportSet##N(O *o, double v) { sn(o, #N, v); }
#define GO(N) O *GRReportGet##N(O *o) { return child(o, #N); }
#define GP(N) O *GRReportGet##N(O *o) { return gp(o, #N); }
#define PP(N) GP(N) void GRReportSet##N(O *o, O *v) { sp(o, #N, v, 0); }
#define ID(N) O *GRReportInsert##N(O *o) { drop(o, #N); return child(o, #N); } void GRReportDelete##N(O *o) { drop(o, #N); }
#define NOP(N) void GRReport##N(O *o) { }
#define EV(N) void GRAttachEvent##N##2(O *o, void *f) { sp(o, "on" #N, f, 0); }
#define BYNAME(N, C) O *GRReport##N(O *o, const U *n) { return gp(o, key(C, n)); }
#define AS(N) O *GRExportOptionGetAs##N(O *o) { return child(o, #N); }
PI(AbortOnError) PI(AlignToGrid) PI(BackColor) PI(BackImagePreview) PI(BackImagePrint) PI(CodePage) PI(ContinuePrint)
PI(DocType) PI(GridColsPerUnit) PI(GridRowsPerUnit) PI(Language) PI(MirrorMargins) PI(MonoPrint) PI(PageDivideCount)
PI(PageDivideLine) PI(PrintAsDesignPaper) PI(ScriptType) PI(ShowGrid) PI(ShowMoneyDigit) PI(ShowMoneyLineColor)
PI(ShowMoneySepLineColor) PI(SkipQuery) PI(StorageFormat) PI(TextEncode) PI(Unit) PI(WatermarkAlignment) PI(WatermarkSizeMode)
GI(DataLoaded) GI(DisplayMode) GI(FirstPass) GI(HasFloatControl) GI(IsBlank) GI(Running)
PS(Report, Author) PS(Report, BackImageFile) PS(Report, BeforeSortScript) PS(Report, ConnectionString) PS(Report, Description)
PS(Report, ExportBeginScript) PS(Report, GeneratePagesBeginScript) PS(Report, GeneratePagesEndScript) PS(Report, GlobalScript)
PS(Report, InitializeScript) PS(Report, LatestLoadedFile) PS(Report, PageEndScript) PS(Report, PageStartScript)
PS(Report, ProcessBeginScript) PS(Report, ProcessEndScript) PS(Report, QuerySQL) PS(Report, ShowPreviewWndScript)
PS(Report, Title) PS(Report, XmlTableName) GS(Report, Version)
GD(PageBlankHeight) PD(PageDivideSpacing) PD(ShowMoneyWidth)
PP(BackImage) PP(Watermark) GP(FiringReport) GP(ParentReport) GP(DetailGrid) GP(PageFooter) GP(PageHeader)
GO(FloatControls) GO(Font) GO(Graphics) GO(ImageList) GO(Parameters) GO(Printer) GO(ReportFooters) GO(ReportHeaders)
GO(RunningDetailGrid) GO(Utility)
ID(DetailGrid) ID(PageFooter) ID(PageHeader)
NOP(Abort) NOP(AbortExport) NOP(AbortPrint) NOP(CancelLoadData) NOP(EndLoopPrint) NOP(LoopPrint) NOP(ForceNewPage)
EV(BeforePostRecord) EV(BeforeSort) EV(ChartRequestData) EV(ControlCustomDraw) EV(ExportBegin) EV(ExportEnd) EV(FetchRecord)
EV(FieldGetDisplayText) EV(GeneratePagesBegin) EV(GeneratePagesEnd) EV(GroupBegin) EV(GroupEnd) EV(Initialize) EV(PageEnd)
EV(PageProcessRecord) EV(PageStart) EV(PrintAborted) EV(PrintBegin) EV(PrintEnd) EV(PrintPage) EV(ProcessBegin)
EV(ProcessEnd) EV(ProcessRecord) EV(RuntimeError) EV(SectionFormat) EV(TextBoxGetDisplayText)
BYNAME(ParameterByName, 'P') BYNAME(ColumnByName, 'C') BYNAME(ControlByName, 'K') BYNAME(FieldByName, 'F') BYNAME(FieldByDBName, 'F')
O *GRReportAddParameter(O *o, const U *n, int t) { O *p = child(o, key('P', n)); sn(p, "DataType", t); return p; }
void GRReportClear(O *o) { clear(o); }
O *GRReportFindFirstControl(O *o) { return NULL; } /* the stand-in holds no controls */
O *GRReportFindNextControl(O *o) { return NULL; }
int GRReportLoadFromFile(O *o, const U *f) { char *p = a(f); int r = loadtext(o, readf(p)); if (r) ss(o, "LatestLoadedFile", p); return r; }
int GRReportLoadFromURL(O *o, const U *u) { return loadtext(o, readf(url(u))); }
int GRReportLoadFromStr(O *o, const U *s) { return loadtext(o, u8(s)); }
int GRReportLoadFromMemory(O *o, void *m, int n) { char *t = calloc(n + 1, 1); memcpy(t, m, n); return loadtext(o, t); }
int GRReportLoadFromBinary(O *o, O *b) { char *d = b ? raw(b, "Data") : NULL; return loadtext(o, d ? strdup(d) : NULL); }
int GRReportSaveToFile(O *o, const U *f) { char *t = savetext(o); int r = writef(a(f), t); free(t); return r; }
const U *GRReportSaveToStr(O *o) { char *t = savetext(o); const U *r = u16(t); free(t); return r; }
int GRReportSaveToBinary(O *o, O *b) { if (!b) return 0; char *t = savetext(o); ss(b, "Data", t); free(t); return 1; }
int GRReportLoadDataFromXML(O *o, const U *x) { return loadxml(o, u8(x)); }
int GRReportLoadDataFromURL(O *o, const U *u) { return loadxml(o, readf(url(u))); }
const U *GRReportExtractXMLFromURL(O *o, const U *u) { char *t = readf(url(u)); const U *r = u16(t); free(t); return r; }
int GRReportPrepareLoadData(O *o) { return 1; }
void GRReportLoadBackImageFromFile(O *o, const U *f) { ss(o, "BackImageFile", a(f)); }
void GRReportLoadWatermarkFromFile(O *o, const U *f) { ss(child(o, "Watermark"), "File", a(f)); }
O *GRReportPrepareExport(O *o, int t) { drop(o, "ExportOption"); O *x = child(o, "ExportOption"); sn(x, "ExportType", t); return x; }
void GRReportUnprepareExport(O *o) { drop(o, "ExportOption"); }
int GRReportExport(O *o, int open) { return exportto(o, NULL); }
/* a binary result belongs to its report (freed with it or by the next one), as nothing frees it from outside */
static O *keep(O *o, O *b) { drop(o, "Binary"); sp(o, "Binary", b, 1); return b; }
O *GRReportExportToBinaryObject(O *o) { O *b = newo(); if (exportto(o, b)) return keep(o, b); freeo(b); return NULL; }
int GRReportExportDirect(O *o, int t, const U *f, int dlg, int open) {
    ss(GRReportPrepareExport(o, t), "FileName", a(f)); int r = exportto(o, NULL); drop(o, "ExportOption"); return r;
}
O *GRReportExportDirectToBinaryObject(O *o, int t) { GRReportPrepareExport(o, t); O *b = GRReportExportToBinaryObject(o); drop(o, "ExportOption"); return b; }
O *GRReportGenerateDocumentData(O *o) { O *b = newo(); char *s = doc(o); ss(b, "Data", s); free(s); return keep(o, b); }
void GRReportGenerateDocumentFile(O *o, const U *f) { char *s = doc(o); writef(a(f), s); free(s); }
/* printing: no printer here */
void GRReportPrint(O *o, int dlg) { }
void GRReportPrintEx(O *o, int style, int dlg) { }
int GRReportBeginLoopPrint(O *o, int style, int dlg) { return 0; }
int GRReportPrintDocumentData(O *o, O *b) { return 0; }
double GRReportPixelsToUnit(O *o, int px) { return px / 96.0 * upi(o); }
double GRReportUnitToPixels(O *o, double v) { return v * 96 / upi(o); }
double GRReportSystemVarValue(O *o, int t) { /* RecordCount (1) counts the data rows */
    int n = 0; if (t == 1 && o->rows) for (char *c = o->rows; *c; c++) n += *c == '\n';
    return n;
}
double GRReportSystemVarValue2(O *o, int t, int i) { return GRReportSystemVarValue(o, t); }
int GRReportWebRegisterStatus(O *o) { return 0; }

/* export options */
PS(ExportOption, FileName) PS(ExportOption, MailSubject) PS(ExportOption, MailText) PS(ExportOption, MailTo)
int GRExportOptionGetExportType(O *o) { return (int)gn(o, "ExportType"); }
AS(E2CellOption) AS(E2CSVOption) AS(E2HTMOption) AS(E2IMGOption) AS(E2PDFOption) AS(E2RTFOption) AS(E2TXTOption) AS(E2XLSOption)
PS(E2HTMOption, PicturePath) PS(E2RTFOption, Author) PS(E2RTFOption, Creator)
