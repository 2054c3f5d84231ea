/* Stand-in for the Windows SCSI port driver and the arrays' devices behind it, and for the disks'
 * free space and the iSCSI initiator, as TpdHostInfo.dll calls them through kernel32.dll
 * (CreateFile, DeviceIoControl with IOCTL_SCSI_PASS_THROUGH, CloseHandle, GetDiskFreeSpace) and
 * iscsidsc.dll (GetIScsiInitiatorNodeName); TpdHostInfo.dll.config maps both here.
 * The devices are listed in a text file: $TPD_STUB_DEVICES, else devices.txt in STUB_DIR.
 * An enclosure device keeps the host information sent to its InServ in a file per InServ, in the
 * folder $TPD_STUB_STATE, else state/ in STUB_DIR, so that a later process reads it back. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define IOCTL_SCSI_PASS_THROUGH 0x4D004
#define CHECK_CONDITION 2
#define ENCLOSURE 0x0D

typedef struct {
    uint16_t Length;
    uint8_t ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
    uint32_t DataTransferLength, TimeOutValue;
    uintptr_t DataBufferOffset;
    uint32_t SenseInfoOffset;
    uint8_t Cdb[16];
} SCSI_PASS_THROUGH;

typedef struct {
    int port, bus, target, lun, type;
    char vendor[9], product[17], inserv[21], name[64];
} device;

/* An open handle: a port, or a device opened by its name (port -1). */
typedef struct {
    int port;
    char name[64];
} handle;

static const char *setting(const char *variable, const char *file, char *buf, size_t size)
{
    const char *value = getenv(variable);
    if (value) return value;
    snprintf(buf, size, "%s/%s", STUB_DIR, file);
    return buf;
}

/* Finds a device by its name (port < 0), by its port alone (bus < 0) or by its address. */
static int find_device(int port, int bus, int target, int lun, const char *name, device *d)
{
    char path[4096], line[512];
    int found = 0;
    FILE *f = fopen(setting("TPD_STUB_DEVICES", "devices.txt", path, sizeof path), "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        d->name[0] = 0;
        if (sscanf(line, "%d %d %d %d %d %8s %16s %20s %63s", &d->port, &d->bus, &d->target, &d->lun,
                   &d->type, d->vendor, d->product, d->inserv, d->name) < 8)
            continue;
        if (port < 0)
            found = strcmp(d->name, name) == 0;
        else
            found = d->port == port && (bus < 0 || (d->bus == bus && d->target == target && d->lun == lun));
    }
    fclose(f);
    return found;
}

static FILE *state_file(const device *d, const char *mode)
{
    char buf[4096], path[4200];
    const char *dir = setting("TPD_STUB_STATE", "state", buf, sizeof buf);
    mkdir(dir, 0755);
    snprintf(path, sizeof path, "%s/%s", dir, d->inserv);
    return fopen(path, mode);
}

static void put_text(uint8_t *field, size_t size, const char *text)
{
    size_t n = strlen(text);
    memset(field, ' ', size);
    memcpy(field, text, n < size ? n : size);
}

/* Standard INQUIRY data; bytes 36-55 hold the InServ's name. */
static void inquiry(const device *d, uint8_t *data, SCSI_PASS_THROUGH *spt)
{
    uint8_t page[56] = { d->type, 0, 5, 2, sizeof page - 5 };
    uint32_t n = (uint32_t)spt->Cdb[3] << 8 | spt->Cdb[4];
    put_text(page + 8, 8, d->vendor);
    put_text(page + 16, 16, d->product);
    put_text(page + 32, 4, "0001");
    put_text(page + 36, 20, d->inserv);
    if (n > sizeof page) n = sizeof page;
    if (n > spt->DataTransferLength) n = spt->DataTransferLength;
    memcpy(data, page, n);
    spt->DataTransferLength = n;
}

/* SEND DIAGNOSTIC with page 0x80 (page code, reserved, 2-byte length, text) keeps the text. */
static void send_diagnostic(const device *d, const uint8_t *data, SCSI_PASS_THROUGH *spt)
{
    uint32_t length = spt->DataTransferLength >= 4 ? (uint32_t)data[2] << 8 | data[3] : 0;
    FILE *f;
    if (d->type != ENCLOSURE || !(spt->Cdb[1] & 0x10) || spt->DataTransferLength < 4 || data[0] != 0x80
        || length + 4 > spt->DataTransferLength || !(f = state_file(d, "wb"))) {
        spt->ScsiStatus = CHECK_CONDITION;
        return;
    }
    fwrite(data + 4, 1, length, f);
    fclose(f);
}

/* RECEIVE DIAGNOSTIC RESULTS for page 0x80 returns the text kept for the InServ, if any. */
static void receive_diagnostic(const device *d, uint8_t *data, SCSI_PASS_THROUGH *spt)
{
    size_t n = 0;
    FILE *f;
    if (d->type != ENCLOSURE || !(spt->Cdb[1] & 0x01) || spt->Cdb[2] != 0x80 || spt->DataTransferLength < 4) {
        spt->ScsiStatus = CHECK_CONDITION;
        return;
    }
    if ((f = state_file(d, "rb"))) {
        n = fread(data + 4, 1, spt->DataTransferLength - 4, f);
        fclose(f);
    }
    data[0] = 0x80;
    data[1] = 0;
    data[2] = n >> 8;
    data[3] = n & 0xFF;
    spt->DataTransferLength = n + 4;
}

void *CreateFileA(const char *path, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                  uint32_t flags, void *template_file)
{
    device d;
    handle *h = calloc(1, sizeof *h);
    if (strncmp(path, "\\\\.\\", 4) == 0) path += 4;
    if (sscanf(path, "ScsiPort%d:", &h->port) == 1 ? find_device(h->port, -1, 0, 0, NULL, &d)
                                                    : find_device(h->port = -1, 0, 0, 0, path, &d)) {
        snprintf(h->name, sizeof h->name, "%s", path);
        return h;
    }
    free(h);
    errno = ENOENT;
    return (void *)-1;
}

int DeviceIoControl(handle *h, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *returned, void *overlapped)
{
    SCSI_PASS_THROUGH *spt = out;
    device d;
    if (code != IOCTL_SCSI_PASS_THROUGH || in_size < sizeof *spt || out_size < in_size) {
        errno = EINVAL;
        return 0;
    }
    if (in != out) memcpy(out, in, in_size);
    if (h->port < 0 ? !find_device(-1, 0, 0, 0, h->name, &d)
                    : !find_device(h->port, spt->PathId, spt->TargetId, spt->Lun, NULL, &d)) {
        errno = ENODEV;
        return 0;
    }
    spt->ScsiStatus = 0;
    switch (spt->Cdb[0]) {
    case 0x12: inquiry(&d, (uint8_t *)out + spt->DataBufferOffset, spt); break;
    case 0x1D: send_diagnostic(&d, (uint8_t *)out + spt->DataBufferOffset, spt); break;
    case 0x1C: receive_diagnostic(&d, (uint8_t *)out + spt->DataBufferOffset, spt); break;
    default: spt->ScsiStatus = CHECK_CONDITION;
    }
    *returned = in_size;
    return 1;
}

int CloseHandle(handle *h)
{
    free(h);
    return 1;
}

/* Clusters are the file system's fragments, in sectors of 512 bytes; counts stop at 32 bits. */
int GetDiskFreeSpaceA(const char *root, uint32_t *sectors_per_cluster, uint32_t *bytes_per_sector,
                      uint32_t *free_clusters, uint32_t *total_clusters)
{
    struct statvfs fs;
    if (statvfs(root, &fs) != 0) return 0;
    *bytes_per_sector = 512;
    *sectors_per_cluster = fs.f_frsize / 512;
    *free_clusters = fs.f_bavail > UINT32_MAX ? UINT32_MAX : fs.f_bavail;
    *total_clusters = fs.f_blocks > UINT32_MAX ? UINT32_MAX : fs.f_blocks;
    return 1;
}

/* The initiator's default node name, made from this host's name. */
uint32_t GetIScsiInitiatorNodeNameA(char *name)
{
    char host[190];
    if (gethostname(host, sizeof host) != 0) return (uint32_t)errno;
    snprintf(name, 224, "iqn.1991-05.com.microsoft:%s", host);
    return 0;
}
