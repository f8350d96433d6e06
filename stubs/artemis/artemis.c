/*
 * Stand-in for artemis.dll, the native library of the tax-invoicing software that HxDiskApp
 * drives (HxDiskApp/src/HxCom.cs). The software and its tax disk can't be had here: this
 * plays the software with one tax disk in it. The disk's values come from the key=value file
 * named by the environment variable ARTEMIS_DISK (stubs/artemis/disk.txt). Only what HxCom
 * calls: CreateObj, whose object holds a table of seven functions, and AisinoBusiness.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { TAXCARDNUMBER, TAXCODE, NAME, DISKPASSWORD, KEYPASSWORD, FPLXDM, FPDM, FPHM, COUNT, NKEYS };
static const char *keys[NKEYS] = { "taxcardnumber", "taxcode", "name", "diskpassword", "keypassword",
                                   "fplxdm", "fpdm", "fphm", "count" };
static const char *disk[NKEYS];
static int have_disk, fphm_width;
static long next_fphm, count_left;
static volatile int logged_in;

#define MAX_PROMPTS 64
static struct { char *tcd, *msg; } prompts[MAX_PROMPTS];
static int nprompts;

static void read_disk(void)
{
    const char *path = getenv("ARTEMIS_DISK");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024];

    for (int k = 0; k < NKEYS; k++)
        disk[k] = "";
    while (f && fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (line[0] == '#' || !eq)
            continue;
        *eq++ = 0;
        eq[strcspn(eq, "\r\n")] = 0;
        for (int k = 0; k < NKEYS; k++)
            if (strcmp(line, keys[k]) == 0)
                disk[k] = strdup(eq);
    }
    if (f)
        fclose(f);
    have_disk = f != NULL;
    fphm_width = strlen(disk[FPHM]);
    next_fphm = atol(disk[FPHM]);
    count_left = atol(disk[COUNT]);
}

/* The object's functions; each takes the object first, the bool ones return int. */
static int Initialize(void *self) { return have_disk; }
static int UnInitialize(void *self) { logged_in = 0; return 1; }
static int IsAvailable(void *self) { return have_disk; }

/* Hands a string back the COM way: the caller's buffer is freed and a malloc'd copy takes its place. */
static int hand_back(char **str, const char *value)
{
    free(*str);
    *str = strdup(value);
    return 1;
}

static int GetTaxCardNumber(void *self, char **str) { return hand_back(str, disk[TAXCARDNUMBER]); }
static int GetTaxCode(void *self, char **str) { return hand_back(str, disk[TAXCODE]); }
static int GetName(void *self, char **str) { return hand_back(str, disk[NAME]); }

/* Logs the software in and keeps the assistant open: the call does not return while it is. */
static int OpenInvoiceAssistant(void *self, const char *disk_password, const char *key_password)
{
    if (!have_disk || strcmp(disk_password, disk[DISKPASSWORD]) || strcmp(key_password, disk[KEYPASSWORD]))
        return 0;
    logged_in = 1;
    for (;;)
        sleep(3600);
}

static void *table[7] = { Initialize, UnInitialize, GetTaxCardNumber, GetTaxCode, IsAvailable, GetName,
                          OpenInvoiceAssistant };
static struct { void **functions; } object = { table };
static pthread_once_t disk_once = PTHREAD_ONCE_INIT;

void *CreateObj(void)
{
    pthread_once(&disk_once, read_disk);
    return &object;
}

/* Finds "key": "value" at or after p and copies the value, unescaped, into v (n bytes).
   Returns where the value ends, or NULL when there is none. */
static const char *json_str(const char *p, const char *key, char *v, size_t n)
{
    size_t klen = strlen(key);

    for (; (p = strchr(p, '"')); p++) {
        const char *q = p + 1;
        if (strncmp(q, key, klen) || q[klen] != '"')
            continue;
        q += klen + 1;
        q += strspn(q, " \t\r\n");
        if (*q != ':')
            continue;
        q += 1 + strspn(q + 1, " \t\r\n");
        if (*q != '"')
            continue;
        for (q++; *q && *q != '"'; q++) {
            char c = *q;
            unsigned u;
            if (c == '\\' && q[1] == 'u' && sscanf(q + 2, "%4x", &u) == 1 && n > 4) {
                q += 5;
                if (u < 0x80)
                    *v++ = u, n--;
                else if (u < 0x800)
                    *v++ = 0xC0 | u >> 6, *v++ = 0x80 | (u & 0x3F), n -= 2;
                else
                    *v++ = 0xE0 | u >> 12, *v++ = 0x80 | (u >> 6 & 0x3F), *v++ = 0x80 | (u & 0x3F), n -= 3;
                continue;
            }
            if (c == '\\' && *++q)
                c = *q == 'n' ? '\n' : *q == 't' ? '\t' : *q == 'r' ? '\r' : *q == 'b' ? '\b' : *q == 'f' ? '\f' : *q;
            if (n > 1)
                *v++ = c, n--;
        }
        *v = 0;
        return *q ? q + 1 : NULL;
    }
    return NULL;
}

/* Writes s as a JSON string at o; returns the new end. */
static char *put_str(char *o, const char *s)
{
    *o++ = '"';
    for (; *s; s++) {
        if (*s == '"' || *s == '\\')
            *o++ = '\\';
        if ((unsigned char)*s < 0x20)
            o += sprintf(o, "\\u%04x", *s);
        else
            *o++ = *s;
    }
    *o++ = '"';
    *o = 0;
    return o;
}

static void fail(char *o, int ret, const char *msg)
{
    o += sprintf(o, "{\"result\":\"false\",\"ret\":%d,\"msg\":", ret);
    o = put_str(o, msg);
    strcpy(o, "}");
}

/* The answer's head, up to the invoice number: {"result":"true","data":{"fplxdm":…,"fpdm":…,"fphm":… */
static char *put_invoice(char *o, const char *fplxdm, const char *fpdm, const char *fphm)
{
    o = put_str(stpcpy(o, "{\"result\":\"true\",\"data\":{\"fplxdm\":"), fplxdm);
    o = put_str(stpcpy(o, ",\"fpdm\":"), fpdm);
    return put_str(stpcpy(o, ",\"fphm\":"), fphm);
}

/* The message that 0x0501 set for a prompt code; the code itself where none was set. */
static const char *prompt(const char *tcd)
{
    for (int i = 0; i < nprompts; i++)
        if (strcmp(prompts[i].tcd, tcd) == 0)
            return prompts[i].msg;
    return tcd;
}

static void set_prompt(const char *tcd, const char *msg)
{
    int i = 0;
    while (i < nprompts && strcmp(prompts[i].tcd, tcd))
        i++;
    if (i == MAX_PROMPTS)
        return;
    if (i == nprompts)
        prompts[nprompts++].tcd = strdup(tcd);
    else
        free(prompts[i].msg);
    prompts[i].msg = strdup(msg);
}

void *AisinoBusiness(unsigned code, const char *input, char *out)
{
    char fplxdm[64] = "", fphm[32], tcd[64], msg[1024];
    int held, pairs = 0;

    if (!logged_in) {  /* logged in means the disk has been read */
        fail(out, 10001, "开票软件未登录");
        return out;
    }
    held = json_str(input, "fplxdm", fplxdm, sizeof fplxdm) && strcmp(fplxdm, disk[FPLXDM]) == 0;
    snprintf(fphm, sizeof fphm, "%0*ld", fphm_width, next_fphm);
    if (code == 0x0304)
        sprintf(put_invoice(out, fplxdm, held ? disk[FPDM] : "", held ? fphm : ""), ",\"count\":\"%ld\"}}",
                held ? count_left : 0);
    else if (code == 0x0203 && !held)
        fail(out, 2, "税控盘中没有该发票种类");
    else if (code == 0x0203 && count_left <= 0)
        fail(out, 161, prompt("TCD_161_5"));
    else if (code == 0x0203) {
        next_fphm++;
        count_left--;
        strcpy(put_invoice(out, fplxdm, disk[FPDM], fphm), "}}");
    } else if (code == 0x0501) {
        for (const char *p = input; (p = json_str(p, "tcd", tcd, sizeof tcd)) && (p = json_str(p, "msg", msg, sizeof msg));
             pairs++)
            set_prompt(tcd, msg);
        if (pairs)
            strcpy(out, "{\"result\":\"true\"}");
        else
            fail(out, 3, "没有提示信息");
    } else
        fail(out, 1, "不支持的业务代码");
    return out;
}
