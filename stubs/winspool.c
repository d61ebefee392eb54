/* Zamena za winspool.drv i gdi32.dll van Windows-a: osam funkcija koje
 * Program.cs poziva, prosleđene CUPS-u preko libcups. Popunjavaju se samo
 * polja koja Program.cs čita. Stringovi su UTF-16, BOOL je 32-bitni.
 * Gradi je stubs/setup.sh: gcc -shared -fPIC -o libwinspool.so winspool.c -lcups */
#include <cups/cups.h>
#include <cups/ppd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    int32_t JobId;
    void *PrinterName, *MachineName, *UserName, *Document, *Datatype, *StatusText;
    int32_t Status, Priority, Position, TotalPages, PagesPrinted;
    int16_t Submitted[8];
} JOB_INFO_1;

/* UTF-16 -> UTF-8 (malloc). */
static char *u8(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) {
        n++;
    }
    char *r = malloc(n * 3 + 1), *o = r;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
            *o++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        }
    }
    *o = 0;
    return r;
}

/* UTF-8 -> UTF-16 u out (ako out nije NULL); vraća broj jedinica sa nulom. */
static size_t u16(const char *s, uint16_t *out) {
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int dalje = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= dalje ? 0x3F >> dalje : 0x7F;
        for (; dalje && (*p & 0xC0) == 0x80; dalje--) {
            c = c << 6 | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (out) {
                out[n] = 0xD800 + ((c - 0x10000) >> 10);
                out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            }
            n += 2;
        } else {
            if (out) {
                out[n] = c;
            }
            n++;
        }
    }
    if (out) {
        out[n] = 0;
    }
    return n + 1;
}

/* Ručka štampača (i DC-a) nosi ime CUPS odredišta. */
static char *otvori(const uint16_t *ime) {
    if (!ime) {
        return NULL;
    }
    char *n = u8(ime);
    cups_dest_t *d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, n, NULL);
    if (!d) {
        free(n);
        return NULL;
    }
    cupsFreeDests(1, d);
    return n;
}

int32_t OpenPrinter(const uint16_t *ime, void **h, void *podrazumevano) {
    *h = otvori(ime);
    return *h != NULL;
}

int32_t ClosePrinter(void *h) {
    free(h);
    return h != NULL;
}

/* Da li je ključna reč (bez -error, -warning, -report) u printer-state-reasons. */
static int razlog(const char *razlozi, const char *rec) {
    size_t n = strlen(rec);
    for (const char *p = razlozi; p && *p; p = strchr(p, ',') ? strchr(p, ',') + 1 : NULL) {
        if (strncmp(p, rec, n) == 0 && (p[n] == 0 || p[n] == ',' || strncmp(p + n, "-error", 6) == 0 ||
                                        strncmp(p + n, "-warning", 8) == 0 || strncmp(p + n, "-report", 7) == 0)) {
            return 1;
        }
    }
    return 0;
}

int32_t GetPrinter(void *h, int32_t nivo, unsigned char *buf, int32_t size, int32_t *needed) {
    cups_dest_t *d = h ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, h, NULL) : NULL;
    if (!d || (nivo != 2 && nivo != 6)) {
        cupsFreeDests(d != NULL, d);
        *needed = 0;
        return 0;
    }
    int32_t ok = 0;
    if (nivo == 6) {
        *needed = 4;
        if (size >= 4) {
            const char *stanje = cupsGetOption("printer-state", d->num_options, d->options);
            const char *r = cupsGetOption("printer-state-reasons", d->num_options, d->options);
            int32_t s = stanje && atoi(stanje) == IPP_PSTATE_STOPPED ? 0x1 : 0;
            s |= razlog(r, "offline") ? 0x80 : 0;
            s |= razlog(r, "media-empty") ? 0x10 : 0;
            s |= razlog(r, "media-jam") ? 0x8 : 0;
            s |= razlog(r, "toner-empty") || razlog(r, "marker-supply-empty") ? 0x40000 : 0;
            s |= razlog(r, "toner-low") || razlog(r, "marker-supply-low") ? 0x20000 : 0;
            s |= razlog(r, "door-open") || razlog(r, "cover-open") ? 0x400000 : 0;
            memcpy(buf, &s, 4);
            ok = 1;
        }
    } else {
        /* PRINTER_INFO_2: 13 pokazivača, pa 8 DWORD-ova; pPortName je device-uri. */
        size_t osnova = 13 * sizeof(void *) + 8 * 4;
        const char *uri = cupsGetOption("device-uri", d->num_options, d->options);
        const char *prima = cupsGetOption("printer-is-accepting-jobs", d->num_options, d->options);
        *needed = osnova + (uri ? u16(uri, NULL) * 2 : 0);
        if (size >= *needed) {
            memset(buf, 0, osnova);
            if (uri) {
                uint16_t *port = (uint16_t *)(buf + osnova);
                u16(uri, port);
                memcpy(buf + 3 * sizeof(void *), &port, sizeof(void *));
            }
            int32_t atributi = prima && strcmp(prima, "false") == 0 ? 0x400 : 0;
            memcpy(buf + 13 * sizeof(void *), &atributi, 4);
            ok = 1;
        }
    }
    cupsFreeDests(1, d);
    return ok;
}

int32_t EnumJobs(void *h, int32_t first, int32_t count, int32_t nivo, unsigned char *buf, int32_t size,
                 int32_t *needed, int32_t *returned) {
    *needed = *returned = 0;
    if (!h || nivo != 1) {
        return 0;
    }
    cups_job_t *jobs;
    int n = cupsGetJobs(&jobs, h, 0, CUPS_WHICHJOBS_ACTIVE);
    int od = first < 0 ? 0 : first < n ? first : n;
    int broj = n - od < count ? n - od : count;
    size_t potrebno = broj * sizeof(JOB_INFO_1);
    for (int i = 0; i < broj; i++) {
        potrebno += u16(jobs[od + i].title ? jobs[od + i].title : "", NULL) * 2;
    }
    *needed = potrebno;
    int32_t ok = size >= (int64_t)potrebno;
    if (ok) {
        JOB_INFO_1 *info = (JOB_INFO_1 *)buf;
        uint16_t *tekst = (uint16_t *)(info + broj);
        memset(info, 0, broj * sizeof(JOB_INFO_1));
        for (int i = 0; i < broj; i++) {
            cups_job_t *j = &jobs[od + i];
            info[i].JobId = j->id;
            info[i].Document = tekst;
            tekst += u16(j->title ? j->title : "", tekst);
            info[i].Status = j->state == IPP_JSTATE_HELD ? 0x1 : j->state == IPP_JSTATE_PROCESSING ? 0x10 : 0;
        }
        *returned = broj;
    }
    cupsFreeJobs(n, jobs);
    return ok;
}

int32_t SetJob(void *h, int32_t jobId, int32_t nivo, void *job, int32_t komanda) {
    if (!h || komanda != 5) {
        return 0;
    }
    return cupsCancelJob2(CUPS_HTTP_DEFAULT, h, jobId, 1) < IPP_STATUS_REDIRECTION_OTHER_SITE;
}

void *CreateDC(const uint16_t *drajver, const uint16_t *uredjaj, const uint16_t *izlaz, void *devMode) {
    return otvori(uredjaj);
}

int32_t DeleteDC(void *dc) {
    return ClosePrinter(dc);
}

/* Putanja iz *cupsICCProfile u PPD-u štampača; size je u znakovima. */
int32_t GetICMProfile(void *dc, int32_t *size, uint16_t *ime) {
    const char *fajl = dc ? cupsGetPPD(dc) : NULL;
    if (!fajl) {
        return 0;
    }
    int32_t ok = 0;
    ppd_file_t *ppd = ppdOpenFile(fajl);
    ppd_attr_t *a = ppd ? ppdFindAttr(ppd, "cupsICCProfile", NULL) : NULL;
    if (a && a->value) {
        int32_t n = u16(a->value, NULL);
        if (*size >= n) {
            u16(a->value, ime);
            ok = 1;
        }
        *size = n;
    }
    ppdClose(ppd);
    unlink(fajl);
    return ok;
}
