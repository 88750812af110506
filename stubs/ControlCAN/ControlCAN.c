/*
 * Stand-in for the USB-CAN adapter's native library (ControlCAN) and the Hamilton pipettes on its
 * bus, so that the console runs and its tests pass without hardware. It exports the VCI_ functions
 * that CanApi binds, with their C signatures and struct layouts.
 *
 * Settings (environment variables, read on the first call):
 *   CONTROLCAN_ADAPTERS  adapters that open, "index:serial,..."  (default "0:STUBCAN0001")
 *   CONTROLCAN_PIPETTES  pipette ids on every adapter's bus, "id,..."  (default "1,2")
 *
 * Frames: CAN id bit 10 = kick, bits 5-9 sender, bits 0-4 receiver, the master is 0. A data frame
 * holds 7 bytes and a control byte (bit 7 last frame, bits 4-6 length, bits 0-3 index).
 * A pipette answers a kick and each data frame of a command with a remote frame (a repeated last
 * frame is ignored); after the last frame it runs the command and sends a kick; a remote frame
 * from the master asking for its id makes it send its reply as data frames, once.
 *
 * Replies are "<code>id<id:4>er00" followed by what the command reads back: actions answer the
 * prefix alone; parameter sets (GO, GC, GL, GG, GQ, GH, GV) are stored by their two-digit code and
 * read back by their query (GR, GB, GM, GE, GS, GI, GW) exactly as written, or as zeros in the
 * writer's shape; RT (tip), RZ (Z position), QW (Z and pump initialised), QT, VP read the
 * pipette's state; QH records pressure samples and answers their count after a space; QI returns
 * the samples from li, ln of them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ADAPTERS 10
#define MAX_IDS 32
#define QUEUE_SIZE 4096
#define MAX_ENTRIES 512
#define RECORD_END 5000
#define RECORD_SAMPLES 250

typedef struct {
    uint32_t ID;
    uint32_t TimeStamp;
    uint8_t TimeFlag;
    uint8_t SendType;
    uint8_t RemoteFlag;
    uint8_t ExternFlag;
    uint8_t DataLen;
    uint8_t Data[8];
    uint8_t Reserved[3];
} VCI_CAN_OBJ;

typedef struct {
    uint16_t hw_Version;
    uint16_t fw_Version;
    uint16_t dr_Version;
    uint16_t in_Version;
    uint16_t irq_Num;
    uint8_t can_Num;
    char str_Serial_Num[20];
    char str_hw_Type[40];
    uint16_t Reserved[4];
} VCI_BOARD_INFO;

typedef struct {
    uint32_t AccCode;
    uint32_t AccMask;
    uint32_t Baud;
    uint8_t Filter;
    uint8_t Timing0;
    uint8_t Timing1;
    uint8_t Mode;
} VCI_INIT_CONFIG;

typedef struct {
    int present;
    char command[512];
    size_t commandLength;
    int done;
    uint8_t lastFrame[8];
    char reply[1024];
    int hasReply;
    int tip, zInit, pumpInit, z, recorded;
} Pipette;

typedef struct {
    int present;
    char serial[20];
    VCI_CAN_OBJ queue[QUEUE_SIZE];
    size_t head, count;
    Pipette pipettes[MAX_IDS];
} Adapter;

/* A parameter set: written by `set`, read by `query`; `blank` is a set never written. */
typedef struct {
    const char *set, *query, *blank;
} ParameterSet;

static const ParameterSet SETS[] = {
    {"GO", "GR", "te0000tm0000tr0000"},
    {"GC", "GB", "cb000bg0000gx00000ce0000ie0000yq0000yr0000ch0000ci0000"},
    {"GL", "GM", "uu0 0 00000 0000 00000 00000 0000 000 0 0 0 0 0 00000 00000 000 00000 000 0000 000 00000"},
    {"GG", "GE", "ck00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000"},
    {"GQ", "GS", "vv0000 0000 0000 0 0000 0000 0000 0 0000 0000 0000 0 0000 0000 0000 0 0000 0000 0000 0 0000 0000 0000 0 "
                 "0000 0000 0000 0 0000 0000 0000 0 0000 0000 0000"},
    {"GH", "GI", "cl00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000 00000"},
    {"GV", "GW", "ww0000 0000 0 0000 0000 0 0000 0000 0 0000 0000 0 0000 0000 0 0000 0000 0 0000 0000 0 0000 0000 0 0000 0000"},
};
#define SET_COUNT (sizeof(SETS) / sizeof(SETS[0]))

typedef struct {
    int adapter, id, set, code;
    char value[512];
} Entry;

static Adapter adapters[MAX_ADAPTERS];
static Entry entries[MAX_ENTRIES];
static int entryCount;
static int configured;

static void configure(void)
{
    if (configured) return;
    configured = 1;
    const char *list = getenv("CONTROLCAN_ADAPTERS");
    char buffer[512];
    snprintf(buffer, sizeof buffer, "%s", list && *list ? list : "0:STUBCAN0001");
    for (char *item = strtok(buffer, ","); item; item = strtok(NULL, ",")) {
        int index = atoi(item);
        char *serial = strchr(item, ':');
        if (index < 0 || index >= MAX_ADAPTERS) continue;
        adapters[index].present = 1;
        snprintf(adapters[index].serial, sizeof adapters[index].serial, "%s", serial ? serial + 1 : "");
    }
    const char *ids = getenv("CONTROLCAN_PIPETTES");
    snprintf(buffer, sizeof buffer, "%s", ids && *ids ? ids : "1,2");
    for (char *item = strtok(buffer, ","); item; item = strtok(NULL, ",")) {
        int id = atoi(item);
        if (id <= 0 || id >= MAX_IDS) continue;
        for (int a = 0; a < MAX_ADAPTERS; a++)
            adapters[a].pipettes[id].present = 1;
    }
}

static Adapter *adapter_at(uint32_t index)
{
    configure();
    return index < MAX_ADAPTERS && adapters[index].present ? &adapters[index] : NULL;
}

static void push(Adapter *adapter, uint32_t id, int remote, const uint8_t *data)
{
    if (adapter->count == QUEUE_SIZE) return;
    VCI_CAN_OBJ *frame = &adapter->queue[(adapter->head + adapter->count++) % QUEUE_SIZE];
    memset(frame, 0, sizeof *frame);
    frame->ID = id;
    frame->RemoteFlag = (uint8_t)remote;
    frame->DataLen = 8;
    if (data) memcpy(frame->Data, data, 8);
}

/* The number of `width` digits after the first `tag` in the command's parameters. */
static int field(const char *command, const char *tag, int width)
{
    const char *at = strstr(command + 2, tag);
    char digits[16] = {0};
    if (!at) return 0;
    strncpy(digits, at + strlen(tag), (size_t)width);
    return atoi(digits);
}

static Entry *entry(int adapter, int id, int set, int code, int create)
{
    for (int i = 0; i < entryCount; i++)
        if (entries[i].adapter == adapter && entries[i].id == id && entries[i].set == set && entries[i].code == code)
            return &entries[i];
    if (!create || entryCount == MAX_ENTRIES) return NULL;
    Entry *e = &entries[entryCount++];
    e->adapter = adapter, e->id = id, e->set = set, e->code = code;
    return e;
}

static void run(int adapterIndex, Adapter *adapter, int id, Pipette *p)
{
    const char *command = p->command;
    char *reply = p->reply;
    size_t size = sizeof p->reply;
    int n = snprintf(reply, size, "%.2sid%04der00", command, id);
    char digits[3] = {0};
    if (strlen(command) >= 6) memcpy(digits, command + 4, 2);
    int code = atoi(digits);

    for (int s = 0; s < (int)SET_COUNT; s++) {
        if (!strncmp(command, SETS[s].set, 2)) {
            Entry *e = entry(adapterIndex, id, s, code, 1);
            if (e) snprintf(e->value, sizeof e->value, "%s", command + 6);
            return;
        }
        if (!strncmp(command, SETS[s].query, 2)) {
            Entry *e = entry(adapterIndex, id, s, code, 0);
            snprintf(reply + n, size - n, "%.4s%s", command + 2, e ? e->value : SETS[s].blank);
            return;
        }
    }

    if (!strncmp(command, "GT", 2) || !strncmp(command, "MC", 2)) p->tip = 1;
    else if (!strncmp(command, "GU", 2) || !strncmp(command, "MD", 2)) p->tip = 0;
    else if (!strncmp(command, "GZ", 2)) p->z = field(command, "gy", 4);
    else if (!strncmp(command, "ZA", 2)) p->z = field(command, "za", 5);
    else if (!strncmp(command, "ZI", 2)) p->zInit = 1;
    else if (!strncmp(command, "DI", 2)) p->pumpInit = 1;
    else if (!strncmp(command, "RT", 2)) snprintf(reply + n, size - n, "rt%d", p->tip);
    else if (!strncmp(command, "RZ", 2)) snprintf(reply + n, size - n, "rz%05d", p->z);
    else if (!strncmp(command, "QW", 2)) snprintf(reply + n, size - n, "qw%d%d", p->zInit, p->pumpInit);
    else if (!strncmp(command, "QT", 2)) snprintf(reply + n, size - n, "rv0100sn%s%02d", adapter->serial, id);
    else if (!strncmp(command, "VP", 2)) snprintf(reply + n, size - n, "vp00");
    else if (!strncmp(command, "QH", 2)) {
        p->recorded = RECORD_SAMPLES;
        snprintf(reply + n, size - n, " %d", p->recorded);
    } else if (!strncmp(command, "QI", 2)) {
        int start = field(command, "li", 4), length = field(command, "ln", 2);
        n += snprintf(reply + n, size - n, "%s", command + 2);
        for (int i = start; i < start + length && i < RECORD_END && n < (int)size - 8; i++)
            if (i >= RECORD_END - p->recorded)
                /* A sample: the pressure rises with the Z position and falls back over the recording. */
                n += snprintf(reply + n, size - n, " %d", 1000 + p->z / 100 + (RECORD_END - i) % 50 * 3);
    }
}

static void send_reply(Adapter *adapter, int id, Pipette *p)
{
    size_t length = strlen(p->reply), offset = 0, index = 1;
    do {
        uint8_t data[8] = {0};
        size_t part = length - offset > 7 ? 7 : length - offset;
        memcpy(data, p->reply + offset, part);
        offset += part;
        data[7] = offset == length ? (uint8_t)(0x80 | part << 4 | (index & 0x0F)) : (uint8_t)(0x70 | (index & 0x0F));
        push(adapter, (uint32_t)id << 5, 0, data);
        index++;
    } while (offset < length);
}

static void on_frame(int adapterIndex, Adapter *adapter, const VCI_CAN_OBJ *frame)
{
    uint32_t sender = frame->ID >> 5 & 0x1F, receiver = frame->ID & 0x1F;
    if (frame->RemoteFlag) {
        /* The master asks pipette `sender` for its reply. */
        Pipette *p = &adapter->pipettes[sender];
        if (p->present && p->hasReply) {
            send_reply(adapter, (int)sender, p);
            p->hasReply = 0;
        }
        return;
    }
    Pipette *p = &adapter->pipettes[receiver];
    if (sender != 0 || !p->present) return;
    if (frame->ID & 0x400) {
        p->commandLength = 0;
        p->done = 0;
        push(adapter, receiver << 5, 1, NULL);
        return;
    }
    if (p->done && !memcmp(p->lastFrame, frame->Data, 8)) return;
    size_t length = frame->Data[7] >> 4 & 0x07;
    if (p->commandLength + length < sizeof p->command) {
        memcpy(p->command + p->commandLength, frame->Data, length);
        p->commandLength += length;
    }
    push(adapter, receiver << 5, 1, NULL);
    if (frame->Data[7] & 0x80) {
        p->command[p->commandLength] = 0;
        run(adapterIndex, adapter, (int)receiver, p);
        p->hasReply = 1;
        p->done = 1;
        memcpy(p->lastFrame, frame->Data, 8);
        push(adapter, 0x400 | receiver << 5, 0, NULL);
    }
}

uint32_t VCI_OpenDevice(uint32_t deviceType, uint32_t deviceIndex, uint32_t reserved)
{
    return adapter_at(deviceIndex) ? 1 : 0;
}

uint32_t VCI_CloseDevice(uint32_t deviceType, uint32_t deviceIndex)
{
    return adapter_at(deviceIndex) ? 1 : 0;
}

uint32_t VCI_InitCAN(uint32_t deviceType, uint32_t deviceIndex, uint32_t canIndex, VCI_INIT_CONFIG *config)
{
    return adapter_at(deviceIndex) && config ? 1 : 0;
}

uint32_t VCI_ReadBoardInfo(uint32_t deviceType, uint32_t deviceIndex, VCI_BOARD_INFO *info)
{
    Adapter *adapter = adapter_at(deviceIndex);
    if (!adapter || !info) return 0;
    memset(info, 0, sizeof *info);
    info->can_Num = 2;
    memcpy(info->str_Serial_Num, adapter->serial, strlen(adapter->serial));
    snprintf(info->str_hw_Type, sizeof info->str_hw_Type, "USBCAN-II stand-in");
    return 1;
}

uint32_t VCI_ClearBuffer(uint32_t deviceType, uint32_t deviceIndex, uint32_t canIndex)
{
    Adapter *adapter = adapter_at(deviceIndex);
    if (!adapter) return 0;
    adapter->count = 0;
    return 1;
}

uint32_t VCI_StartCAN(uint32_t deviceType, uint32_t deviceIndex, uint32_t canIndex)
{
    return adapter_at(deviceIndex) ? 1 : 0;
}

uint32_t VCI_Transmit(uint32_t deviceType, uint32_t deviceIndex, uint32_t canIndex, VCI_CAN_OBJ *send, uint32_t length)
{
    Adapter *adapter = adapter_at(deviceIndex);
    if (!adapter || !send) return 0;
    for (uint32_t i = 0; i < length; i++)
        on_frame((int)deviceIndex, adapter, &send[i]);
    return length;
}

uint32_t VCI_Receive(uint32_t deviceType, uint32_t deviceIndex, uint32_t canIndex, VCI_CAN_OBJ *receive, uint32_t length,
                     int32_t waitTime)
{
    Adapter *adapter = adapter_at(deviceIndex);
    uint32_t count = 0;
    if (!adapter || !receive) return 0;
    for (; count < length && adapter->count > 0; count++) {
        receive[count] = adapter->queue[adapter->head];
        adapter->head = (adapter->head + 1) % QUEUE_SIZE;
        adapter->count--;
    }
    return count;
}
