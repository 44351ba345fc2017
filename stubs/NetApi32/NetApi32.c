/*
 * Stand-in for Windows' NetApi32.dll, built as libNetApi32.so beside AgentSetup.exe, where Mono
 * finds it for DllImport("NetApi32.dll"). It plays the target Windows machine on this machine:
 * the share \\H\Admin$ is the folder /H/Admin$. Strings arrive as UTF-16.
 */
#include <stddef.h>
#include <stdint.h>
#include <sys/stat.h>

#define NERR_Success 0
#define ERROR_BAD_NETPATH 53

/* USE_INFO_2, the only level that AgentSetup passes. */
typedef struct {
    const uint16_t *local;
    const uint16_t *remote;
    const uint16_t *password;
    uint32_t status;
    uint32_t asg_type;
    uint32_t refcount;
    uint32_t usecount;
    const uint16_t *username;
    const uint16_t *domainname;
} USE_INFO_2;

/* The UNC name as a UTF-8 path of this machine, with '/' for each backslash. */
static void unc_to_path(const uint16_t *unc, char *path, size_t size)
{
    size_t n = 0;
    for (; unc != NULL && *unc != 0 && n + 4 < size; unc++) {
        uint32_t c = *unc == '\\' ? '/' : *unc;
        if (c < 0x80) {
            path[n++] = (char)c;
        } else if (c < 0x800) {
            path[n++] = (char)(0xC0 | c >> 6);
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[n++] = (char)(0xE0 | c >> 12);
            path[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[n] = 0;
}

/* Connects when the remote name's folder exists. */
uint32_t NetUseAdd(const uint16_t *server_name, uint32_t level, const USE_INFO_2 *buf, uint32_t *parm_err)
{
    char path[4096];
    struct stat st;

    if (parm_err != NULL)
        *parm_err = 0;
    unc_to_path(buf->remote, path, sizeof path);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode) ? NERR_Success : ERROR_BAD_NETPATH;
}

/* There is no connection to end. */
uint32_t NetUseDel(const uint16_t *server_name, const uint16_t *use_name, uint32_t force_cond)
{
    return NERR_Success;
}
