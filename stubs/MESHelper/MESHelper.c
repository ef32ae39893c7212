/* Stand-in for the vendor's MES helper library (MESHelper) and the MES server behind it, which
 * these machines lack. It keeps in memory the units that are checked in and not yet out:
 * MesInit hands out handle 1, MesStart checks a unit in, MesEnd2 checks it out. Every reply is
 * UTF-8 JSON written into the caller's buffer, never past *len bytes, and each call prints one
 * line to stderr. Built to libMESHelper.so by src/SLC1_N.csproj. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*MESBackFunc)(char *data);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **units;
static int unitCount, unitCapacity;
static int flowId;

static int find(const char *sn)
{
    for (int i = 0; i < unitCount; i++)
        if (strcmp(units[i], sn) == 0)
            return i;
    return -1;
}

/* Copies s into dst as the inside of a JSON string. */
static void escape(char *dst, size_t size, const char *s)
{
    size_t n = 0;
    for (; *s && n + 2 < size; s++)
    {
        if (*s == '"' || *s == '\\')
            dst[n++] = '\\';
        dst[n++] = *s;
    }
    dst[n] = '\0';
}

static int reply(char *info, int *len, int ret, const char *json)
{
    snprintf(info, (size_t)*len, "%s", json);
    *len = (int)strlen(info);
    return ret;
}

int MesInit(MESBackFunc callback, int *h, char *msg, int *len)
{
    (void)callback;
    pthread_mutex_lock(&lock);
    fprintf(stderr, "MesInit\n");
    *h = 1;
    int ret = reply(msg, len, 0, "{\"H_MSG\":\"MESHelper stand-in 1.0\"}");
    pthread_mutex_unlock(&lock);
    return ret;
}

int MesStart(int h, const char *sn, const char *action, const char *tool, char *info, int *len)
{
    (void)action;
    (void)tool;
    int ret;
    pthread_mutex_lock(&lock);
    fprintf(stderr, "MesStart SN=%s\n", sn ? sn : "");
    if (h != 1)
        ret = reply(info, len, 1, "{\"H_MSG\":\"MES句柄无效\"}");
    else if (sn == NULL || *sn == '\0')
        ret = reply(info, len, 1, "{\"H_MSG\":\"SN为空\"}");
    else if (find(sn) >= 0)
        ret = reply(info, len, 1, "{\"H_MSG\":\"SN已入站,尚未出站\"}");
    else
    {
        if (unitCount == unitCapacity)
        {
            unitCapacity = unitCapacity ? unitCapacity * 2 : 64;
            units = realloc(units, sizeof(char *) * (size_t)unitCapacity);
        }
        units[unitCount++] = strdup(sn);
        char csn[512], data[1024], quoted[2048], out[4096];
        escape(csn, sizeof csn, sn);
        snprintf(data, sizeof data, "{\"CSN\":\"%s\",\"G_CHECKFLOWID\":\"%d\"}", csn, ++flowId);
        escape(quoted, sizeof quoted, data);
        snprintf(out, sizeof out, "{\"H_MSG\":\"MES response:\",\"DATA\":\"%s\",\"G_RET_DATA\":\"\",\"NeedLoad\":\"0\"}", quoted);
        ret = reply(info, len, 0, out);
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int MesEnd2(int h, const char *sn, const char *snType, const char *action, const char *tools,
            const char *errorCode, const char *allData, char *info, int *len)
{
    (void)h;
    (void)snType;
    (void)action;
    (void)tools;
    int ret;
    pthread_mutex_lock(&lock);
    fprintf(stderr, "MesEnd2 SN=%s ErrorCode=%s AllData=%s\n", sn ? sn : "", errorCode ? errorCode : "", allData ? allData : "");
    int i = sn ? find(sn) : -1;
    if (i < 0)
        ret = reply(info, len, 1, "{\"H_MSG\":\"SN未入站\"}");
    else
    {
        free(units[i]);
        units[i] = units[--unitCount];
        int pass = errorCode != NULL && strcmp(errorCode, "0") == 0;
        ret = reply(info, len, 0, pass ? "{\"G_NEXTWS\":\"过站成功\"}" : "{\"G_NEXTWS\":\"测试NG\"}");
    }
    pthread_mutex_unlock(&lock);
    return ret;
}
