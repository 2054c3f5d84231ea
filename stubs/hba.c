/* Stand-in for a Fibre Channel HBA: a vendor library for the SNIA HBA API library (libHBAAPI),
 * registered in /etc/hba.conf by stubs/setup.sh. Its adapters, ports, discovered ports and FCP
 * target mappings come from a text file: $TPD_STUB_HBA, else hba.txt in STUB_DIR. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <hbaapi.h>
#include <vendorhbaapi.h>

#define MAX 16

typedef struct {
    HBA_PORTATTRIBUTES attributes;
    HBA_PORTATTRIBUTES discovered[MAX];
    HBA_FCPSCSIENTRYV2 mappings[MAX];
    int mapping_count;
} port;

typedef struct {
    char name[256];
    HBA_ADAPTERATTRIBUTES attributes;
    port ports[MAX];
} adapter;

static adapter adapters[MAX];
static int adapter_count;

static void wwn(const char *text, HBA_WWN *w)
{
    for (int i = 0; i < 8; i++) sscanf(text + 2 * i, "%2hhx", &w->wwn[i]);
}

static HBA_STATUS load(void)
{
    char path[4096], line[1024], a[256], b[256], c[256], d[256], e[256];
    unsigned u, v, x, y, z;
    const char *file = getenv("TPD_STUB_HBA");
    adapter *ad = NULL;
    port *p = NULL;
    FILE *f;
    if (!file) snprintf(path, sizeof path, "%s/hba.txt", STUB_DIR);
    if (!(f = fopen(file ? file : path, "r"))) return HBA_STATUS_ERROR;
    memset(adapters, 0, sizeof adapters);
    adapter_count = 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "adapter %255s %63s %255s %63s %16s", a, b, c, d, e) == 5 && adapter_count < MAX) {
            ad = &adapters[adapter_count++];
            p = NULL;
            strcpy(ad->name, a);
            strcpy(ad->attributes.Manufacturer, b);
            strcpy(ad->attributes.Model, c);
            strcpy(ad->attributes.ModelDescription, c);
            strcpy(ad->attributes.SerialNumber, d);
            wwn(e, &ad->attributes.NodeWWN);
            strcpy(ad->attributes.DriverName, "hba.c");
        } else if (ad && sscanf(line, "port %16s %x %255s", a, &u, b) == 3 && ad->attributes.NumberOfPorts < MAX) {
            p = &ad->ports[ad->attributes.NumberOfPorts++];
            p->attributes.NodeWWN = ad->attributes.NodeWWN;
            wwn(a, &p->attributes.PortWWN);
            p->attributes.PortFcId = u;
            p->attributes.PortType = HBA_PORTTYPE_NPORT;
            p->attributes.PortState = HBA_PORTSTATE_ONLINE;
            strcpy(p->attributes.OSDeviceName, b);
        } else if (p && sscanf(line, "discovered %16s %16s %x", a, b, &u) == 3 && p->attributes.NumberofDiscoveredPorts < MAX) {
            HBA_PORTATTRIBUTES *dp = &p->discovered[p->attributes.NumberofDiscoveredPorts++];
            wwn(a, &dp->NodeWWN);
            wwn(b, &dp->PortWWN);
            dp->PortFcId = u;
            dp->PortType = HBA_PORTTYPE_NPORT;
            dp->PortState = HBA_PORTSTATE_ONLINE;
        } else if (p && p->mapping_count < MAX
                   && sscanf(line, "mapping %255s %u %u %u %16s %16s %x %x", a, &u, &v, &x, b, c, &y, &z) == 8) {
            HBA_FCPSCSIENTRYV2 *m = &p->mappings[p->mapping_count++];
            strcpy(m->ScsiId.OSDeviceName, a);
            m->ScsiId.ScsiBusNumber = u;
            m->ScsiId.ScsiTargetNumber = v;
            m->ScsiId.ScsiOSLun = x;
            wwn(b, &m->FcpId.NodeWWN);
            wwn(c, &m->FcpId.PortWWN);
            m->FcpId.FcId = y;
            m->FcpId.FcpLun = z;
        }
    }
    fclose(f);
    return HBA_STATUS_OK;
}

static HBA_UINT32 get_version(void)
{
    return HBA_LIBVERSION;
}

static HBA_STATUS free_library(void)
{
    return HBA_STATUS_OK;
}

static HBA_UINT32 number_of_adapters(void)
{
    return adapter_count;
}

static HBA_STATUS adapter_name(HBA_UINT32 index, char *name)
{
    if (index >= (HBA_UINT32)adapter_count) return HBA_STATUS_ERROR_ILLEGAL_INDEX;
    strcpy(name, adapters[index].name);
    return HBA_STATUS_OK;
}

/* The handle is the adapter's index plus one; 0 is HBA_HANDLE_INVALID. */
static HBA_HANDLE open_adapter(char *name)
{
    for (int i = 0; i < adapter_count; i++)
        if (strcmp(adapters[i].name, name) == 0) return i + 1;
    return HBA_HANDLE_INVALID;
}

static void close_adapter(HBA_HANDLE handle)
{
}

static adapter *find(HBA_HANDLE handle)
{
    return handle >= 1 && handle <= (HBA_HANDLE)adapter_count ? &adapters[handle - 1] : NULL;
}

static HBA_STATUS adapter_attributes(HBA_HANDLE handle, HBA_ADAPTERATTRIBUTES *attributes)
{
    adapter *ad = find(handle);
    if (!ad) return HBA_STATUS_ERROR_INVALID_HANDLE;
    *attributes = ad->attributes;
    return HBA_STATUS_OK;
}

static HBA_STATUS port_attributes(HBA_HANDLE handle, HBA_UINT32 index, HBA_PORTATTRIBUTES *attributes)
{
    adapter *ad = find(handle);
    if (!ad) return HBA_STATUS_ERROR_INVALID_HANDLE;
    if (index >= ad->attributes.NumberOfPorts) return HBA_STATUS_ERROR_ILLEGAL_INDEX;
    *attributes = ad->ports[index].attributes;
    return HBA_STATUS_OK;
}

static HBA_STATUS discovered_port_attributes(HBA_HANDLE handle, HBA_UINT32 index, HBA_UINT32 discovered,
                                             HBA_PORTATTRIBUTES *attributes)
{
    adapter *ad = find(handle);
    if (!ad) return HBA_STATUS_ERROR_INVALID_HANDLE;
    if (index >= ad->attributes.NumberOfPorts || discovered >= ad->ports[index].attributes.NumberofDiscoveredPorts)
        return HBA_STATUS_ERROR_ILLEGAL_INDEX;
    *attributes = ad->ports[index].discovered[discovered];
    return HBA_STATUS_OK;
}

/* Fills as many entries as the caller's NumberOfEntries makes room for, and sets it to the count. */
static HBA_STATUS target_mapping(HBA_HANDLE handle, HBA_WWN port_wwn, HBA_FCPTARGETMAPPINGV2 *mapping)
{
    adapter *ad = find(handle);
    if (!ad) return HBA_STATUS_ERROR_INVALID_HANDLE;
    for (HBA_UINT32 i = 0; i < ad->attributes.NumberOfPorts; i++) {
        port *p = &ad->ports[i];
        HBA_UINT32 room = mapping->NumberOfEntries;
        if (memcmp(p->attributes.PortWWN.wwn, port_wwn.wwn, 8) != 0) continue;
        for (HBA_UINT32 n = 0; n < (HBA_UINT32)p->mapping_count && n < room; n++) mapping->entry[n] = p->mappings[n];
        mapping->NumberOfEntries = p->mapping_count;
        return (HBA_UINT32)p->mapping_count > room ? HBA_STATUS_ERROR_MORE_DATA : HBA_STATUS_OK;
    }
    return HBA_STATUS_ERROR_ILLEGAL_WWN;
}

static HBA_UINT32 library_attributes(HBA_LIBRARYATTRIBUTES *attributes)
{
    memset(attributes, 0, sizeof *attributes);
    strcpy(attributes->VName, "hba.c stand-in");
    strcpy(attributes->VVersion, "1");
    return HBA_LIBVERSION;
}

HBA_STATUS HBA_RegisterLibraryV2(HBA_ENTRYPOINTSV2 *table)
{
    memset(table, 0, sizeof *table);
    table->GetVersionHandler = get_version;
    table->LoadLibraryHandler = load;
    table->FreeLibraryHandler = free_library;
    table->GetNumberOfAdaptersHandler = number_of_adapters;
    table->GetAdapterNameHandler = adapter_name;
    table->OpenAdapterHandler = open_adapter;
    table->CloseAdapterHandler = close_adapter;
    table->GetAdapterAttributesHandler = adapter_attributes;
    table->GetAdapterPortAttributesHandler = port_attributes;
    table->GetDiscoveredPortAttributesHandler = discovered_port_attributes;
    table->GetFcpTargetMappingV2Handler = target_mapping;
    table->GetVendorLibraryAttributesHandler = library_attributes;
    return HBA_STATUS_OK;
}
