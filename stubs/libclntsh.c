/*
 * Oracle client stand-in for OpenDBTool's tests and tries: libclntsh.so with only the OCI calls
 * that Mono's OracleConnection makes to open and close a connection.
 *
 * Not Oracle. There is no server behind it: a session is accepted when the service name equals
 * $ORACLE_STUB_SERVICE and the user name equals $ORACLE_STUB_USER, case aside; otherwise the
 * failing call returns OCI_ERROR and OCIErrorGet gives Oracle's text (ORA-12154, ORA-01017).
 * The password is not checked: Mono hands it over empty.
 *
 *     gcc -shared -fPIC -o stubs/libclntsh.so stubs/libclntsh.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define OCI_SUCCESS 0
#define OCI_ERROR -1
#define OCI_NO_DATA 100

#define OCI_ATTR_SERVER 6
#define OCI_ATTR_SESSION 7
#define OCI_ATTR_USERNAME 22

typedef struct handle {
    struct handle *server;   /* a service context's server */
    struct handle *session;  /* a service context's session */
    char name[256];          /* a server's service name, a session's user name */
    int code;                /* an error handle's last error */
    char text[256];
} handle;

static int fail(handle *error, int code, const char *text)
{
    error->code = code;
    snprintf(error->text, sizeof error->text, "ORA-%05d: %s", code, text);
    return OCI_ERROR;
}

static void copy(char *to, const void *from, size_t length)
{
    if (length > 255)
        length = 255;
    memcpy(to, from, length);
    to[length] = 0;
}

static int matches(const char *value, const char *setting)
{
    const char *expected = getenv(setting);
    return expected != NULL && strcasecmp(value, expected) == 0;
}

int OCIEnvCreate(void **envhpp, unsigned mode, void *ctxp, void *malocfp, void *ralocfp,
                 void *mfreefp, size_t xtramemsz, void **usrmempp)
{
    *envhpp = calloc(1, sizeof(handle));
    return OCI_SUCCESS;
}

int OCIHandleAlloc(const void *parenth, void **hndlpp, unsigned type, size_t xtramemsz,
                   void **usrmempp)
{
    *hndlpp = calloc(1, sizeof(handle));
    return OCI_SUCCESS;
}

int OCIHandleFree(void *hndlp, unsigned type)
{
    free(hndlp);
    return OCI_SUCCESS;
}

int OCIServerAttach(handle *srvhp, handle *errhp, const char *dblink, int dblinklen, unsigned mode)
{
    copy(srvhp->name, dblink, dblinklen);
    if (!matches(srvhp->name, "ORACLE_STUB_SERVICE"))
        return fail(errhp, 12154, "TNS:could not resolve the connect identifier specified");
    return OCI_SUCCESS;
}

int OCIServerDetach(handle *srvhp, handle *errhp, unsigned mode)
{
    return OCI_SUCCESS;
}

int OCIAttrSet(handle *trgthndlp, unsigned trghndltyp, void *attributep, unsigned size,
               unsigned attrtype, handle *errhp)
{
    if (attrtype == OCI_ATTR_SERVER)
        trgthndlp->server = attributep;
    else if (attrtype == OCI_ATTR_SESSION)
        trgthndlp->session = attributep;
    else if (attrtype == OCI_ATTR_USERNAME)
        copy(trgthndlp->name, attributep, size);
    return OCI_SUCCESS;
}

int OCISessionBegin(handle *svchp, handle *errhp, handle *usrhp, unsigned credt, unsigned mode)
{
    if (svchp->server == NULL || !matches(usrhp->name, "ORACLE_STUB_USER"))
        return fail(errhp, 1017, "invalid username/password; logon denied");
    return OCI_SUCCESS;
}

int OCISessionEnd(handle *svchp, handle *errhp, handle *usrhp, unsigned mode)
{
    return OCI_SUCCESS;
}

int OCICharSetToUnicode(void *envhp, unsigned short *dst, size_t dstlen, const char *src,
                        size_t srclen, size_t *rsize)
{
    size_t i, length = strnlen(src, srclen);

    if (dst != NULL) {
        if (length > dstlen)
            length = dstlen;
        for (i = 0; i < length; i++)
            dst[i] = (unsigned char) src[i];
        if (length < dstlen)
            dst[length] = 0;
    }
    *rsize = length;
    return OCI_SUCCESS;
}

int OCIErrorGet(handle *hndlp, unsigned recordno, char *sqlstate, int *errcodep, char *bufp,
                unsigned bufsiz, unsigned type)
{
    if (hndlp->code == 0)
        return OCI_NO_DATA;
    *errcodep = hndlp->code;
    snprintf(bufp, bufsiz, "%s", hndlp->text);
    return OCI_SUCCESS;
}
