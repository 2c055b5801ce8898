/*
 * Stand-in for the device side that Windows provides: kernel32 CreateFileW/DeviceIoControl on the
 * location driver, setupapi device enumeration, and the serial library BrimetoLocationServiceSerial
 * with a u-blox receiver behind it. Nothing here talks to hardware. It works in one folder,
 * $GNSS_STANDIN_DIR or else the current directory, and appends a line per device-level action to
 * standin.log there.
 *
 * Files in the folder: a file per device that CreateFileW may open (location writes are appended
 * to it; `\\.\X` opens X), `session` (present while a location session is open), `hardware-id`
 * (the one device's hardware ID), `receiver` ("COM3 9600": where the receiver sits and its speed,
 * then optionally the fastest speed it takes and the fastest the line opens at, 0 for any).
 *
 * The program's named events are reached through Mono's embedding API, which the running mono
 * process exports.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* Mono embedding API, resolved against the mono process at load time */
extern void *mono_get_root_domain(void);
extern void *mono_thread_attach(void *domain);
extern void mono_thread_detach(void *thread);
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_parent(void *klass);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_string_new(void *domain, const char *text);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void folder_path(char *out, size_t size, const char *name)
{
    const char *dir = getenv("GNSS_STANDIN_DIR");
    snprintf(out, size, "%s/%s", dir && *dir ? dir : ".", name);
}

static int file_exists(const char *name)
{
    char path[1024];
    folder_path(path, sizeof path, name);
    return access(path, F_OK) == 0;
}

static void log_line(const char *format, ...)
{
    char path[1024];
    va_list args;
    folder_path(path, sizeof path, "standin.log");
    FILE *f = fopen(path, "a");
    if (!f)
        return;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

/* UTF-16 text (up to max characters or a NUL) to UTF-8 */
static void to_utf8(const WCHAR *text, int max, char *out, size_t size)
{
    size_t n = 0;
    for (int i = 0; text && i < max && text[i] && n + 4 < size; i++) {
        unsigned c = text[i];
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* EventWaitHandle.OpenExisting(name).Set() or .Reset(); 0 while the event does not exist */
static int signal_event(const char *name, int set)
{
    void *domain = mono_get_root_domain();
    void *klass = mono_class_from_name(mono_get_corlib(), "System.Threading", "EventWaitHandle");
    void *exc = NULL;
    void *args[1] = { mono_string_new(domain, name) };
    void *handle = mono_runtime_invoke(mono_class_get_method_from_name(klass, "OpenExisting", 1), NULL, args, &exc);
    if (exc || !handle)
        return 0;
    mono_runtime_invoke(mono_class_get_method_from_name(klass, set ? "Set" : "Reset", 0), handle, NULL, &exc);
    int done = exc == NULL;
    exc = NULL;
    mono_runtime_invoke(mono_class_get_method_from_name(mono_class_get_parent(klass), "Close", 0), handle, NULL, &exc);
    return done;
}

/* ---- kernel32: device files and the location driver ---- */

#define HANDLE_BASE 0x10000
#define MAX_HANDLES 64
#define INVALID_HANDLE ((intptr_t)-1)

static char device_names[MAX_HANDLES][512];
static int device_count;

/* The session watcher of the open location session */
static pthread_t watcher;
static int watching, stop_watching;
static char started_event[256], stopped_event[256];

intptr_t CreateFileW(const WCHAR *filename, uint32_t access_mode, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[512];
    to_utf8(filename, 260, path, sizeof path);
    const char *name = strncmp(path, "\\\\.\\", 4) == 0 ? path + 4 : path;
    if (!file_exists(name)) {
        log_line("open %s: no such device", name);
        return INVALID_HANDLE;
    }
    pthread_mutex_lock(&lock);
    int index = device_count < MAX_HANDLES ? device_count++ : MAX_HANDLES - 1;
    snprintf(device_names[index], sizeof device_names[index], "%s", name);
    pthread_mutex_unlock(&lock);
    log_line("open %s", name);
    return HANDLE_BASE + index;
}

static void *watch_session(void *unused)
{
    int applied = 0;
    void *thread = mono_thread_attach(mono_get_root_domain());
    while (!stop_watching) {
        int present = file_exists("session");
        if (present != applied
            && signal_event(present ? stopped_event : started_event, 0)
            && signal_event(present ? started_event : stopped_event, 1)) {
            applied = present;
            log_line(present ? "session started" : "session stopped");
        }
        usleep(100000);
    }
    mono_thread_detach(thread);
    return NULL;
}

static void stop_watcher(void)
{
    if (watching) {
        stop_watching = 1;
        pthread_join(watcher, NULL);
        watching = 0;
    }
}

int DeviceIoControl(intptr_t device, uint32_t code, void *in_buffer, uint32_t in_size, void *out_buffer, uint32_t out_size, uint32_t *returned, void *overlapped)
{
    int index = (int)(device - HANDLE_BASE);
    if (returned)
        *returned = 0;
    if (index < 0 || index >= device_count || code >> 16 != 51730)
        return 0;
    const char *name = device_names[index];
    switch ((code >> 2) & 0xFFF) {
    case 2816: /* open session: EventConfig, three 64-character UTF-16 fields */
        if (in_size < 3 * 64 * sizeof(WCHAR))
            return 0;
        stop_watcher();
        to_utf8((const WCHAR *)in_buffer, 64, started_event, sizeof started_event);
        to_utf8((const WCHAR *)in_buffer + 64, 64, stopped_event, sizeof stopped_event);
        stop_watching = 0;
        watching = pthread_create(&watcher, NULL, watch_session, NULL) == 0;
        log_line("session opened on %s", name);
        return watching;
    case 2817: { /* write: append to the device file */
        char path[1024];
        folder_path(path, sizeof path, name);
        FILE *f = fopen(path, "ab");
        if (!f)
            return 0;
        fwrite(in_buffer, 1, in_size, f);
        fclose(f);
        log_line("write of %u bytes to %s", in_size, name);
        return 1;
    }
    case 2818:
        log_line("connect");
        return 1;
    case 2819:
        log_line("disconnect");
        return 1;
    case 2820:
        stop_watcher();
        log_line("close");
        return 1;
    }
    return 0;
}

/* ---- setupapi: one device, whose hardware ID is the text of `hardware-id` ---- */

#define LIST_BASE 0x20000
#define MAX_LISTS 16

static struct {
    int used, present;
    char hardware_id[256];
    uint32_t install_function, state_change;
} lists[MAX_LISTS];

static int list_index(intptr_t list)
{
    int index = (int)(list - LIST_BASE);
    return index >= 0 && index < MAX_LISTS && lists[index].used ? index : -1;
}

intptr_t SetupDiGetClassDevsW(const void *class_guid, const WCHAR *enumerator, void *parent, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    int index = 0;
    while (index < MAX_LISTS && lists[index].used)
        index++;
    if (index == MAX_LISTS) {
        pthread_mutex_unlock(&lock);
        return INVALID_HANDLE;
    }
    memset(&lists[index], 0, sizeof lists[index]);
    lists[index].used = 1;
    char path[1024];
    folder_path(path, sizeof path, "hardware-id");
    FILE *f = fopen(path, "r");
    if (f) {
        lists[index].present = fgets(lists[index].hardware_id, sizeof lists[index].hardware_id, f) != NULL;
        lists[index].hardware_id[strcspn(lists[index].hardware_id, "\r\n")] = 0;
        fclose(f);
    }
    log_line(lists[index].present ? "device list: %s" : "device list: no device", lists[index].hardware_id);
    pthread_mutex_unlock(&lock);
    return LIST_BASE + index;
}

int SetupDiEnumDeviceInfo(intptr_t list, uint32_t member_index, void *device_data)
{
    int index = list_index(list);
    return index >= 0 && member_index == 0 && lists[index].present;
}

int SetupDiGetDeviceRegistryPropertyW(intptr_t list, void *device_data, uint32_t property, uint32_t *data_type, uint8_t *buffer, uint32_t buffer_size, uint32_t *required)
{
    int index = list_index(list);
    if (index < 0 || !lists[index].present || property != 1 /* SPDRP_HARDWAREID */)
        return 0;
    const char *id = lists[index].hardware_id;
    uint32_t size = (uint32_t)(strlen(id) + 2) * sizeof(WCHAR); /* multi-string: ID, NUL, NUL */
    if (data_type)
        *data_type = 7; /* REG_MULTI_SZ */
    if (required)
        *required = size;
    if (!buffer || buffer_size < size)
        return 0;
    memset(buffer, 0, size);
    for (size_t i = 0; id[i]; i++)
        buffer[2 * i] = (uint8_t)id[i];
    return 1;
}

int SetupDiSetClassInstallParamsW(intptr_t list, void *device_data, const uint32_t *params, uint32_t size)
{
    /* SP_PROPCHANGE_PARAMS: cbSize, InstallFunction, StateChange, Scope, HwProfile */
    int index = list_index(list);
    if (index < 0 || !params || size < 5 * sizeof(uint32_t))
        return 0;
    lists[index].install_function = params[1];
    lists[index].state_change = params[2];
    return 1;
}

int SetupDiCallClassInstaller(uint32_t install_function, intptr_t list, void *device_data)
{
    int index = list_index(list);
    if (index < 0 || !lists[index].present || install_function != 0x12 /* DIF_PROPERTYCHANGE */
        || lists[index].install_function != install_function)
        return 0;
    log_line(lists[index].state_change == 1 ? "device enabled" : "device disabled");
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t list)
{
    int index = list_index(list);
    if (index >= 0)
        lists[index].used = 0;
    return index >= 0;
}

/* ---- The serial library and the receiver behind it ---- */

#define MAX_MESSAGES 32
#define OUTPUT_SIZE 65536

static struct {
    char folder[1024];      /* the folder its state belongs to */
    char port[64];
    uint32_t baud, top_baud, line_top_baud;
    uint16_t in_mask, out_mask;
    struct { uint16_t id; uint8_t rate[6]; } messages[MAX_MESSAGES];
    int message_count;
    /* UBX frame being received */
    uint8_t frame[1024 + 8];
    int frame_length;
} rx;

static int port_open, data_signalled, stop_serial;
static uint32_t open_baud;
static char data_event[256];
static pthread_t serial_thread;
static uint8_t output[OUTPUT_SIZE];
static int output_length;

static int hears(void)
{
    return port_open && open_baud == rx.baud;
}

/* Loads the receiver from `receiver` when the folder is new to it; 0 when there is none */
static int load_receiver(void)
{
    char path[1024];
    folder_path(path, sizeof path, "");
    if (rx.port[0] && strcmp(rx.folder, path) == 0)
        return 1;
    memset(&rx, 0, sizeof rx);
    char file[1024];
    folder_path(file, sizeof file, "receiver");
    FILE *f = fopen(file, "r");
    if (!f)
        return 0;
    if (fscanf(f, "%63s %u %u %u", rx.port, &rx.baud, &rx.top_baud, &rx.line_top_baud) < 2)
        rx.port[0] = 0;
    fclose(f);
    snprintf(rx.folder, sizeof rx.folder, "%s", path);
    rx.in_mask = 0x07;
    rx.out_mask = 0x03;
    return rx.port[0] != 0;
}

static uint8_t *message_rates(uint16_t id)
{
    for (int i = 0; i < rx.message_count; i++)
        if (rx.messages[i].id == id)
            return rx.messages[i].rate;
    if (rx.message_count == MAX_MESSAGES)
        return NULL;
    rx.messages[rx.message_count].id = id;
    memset(rx.messages[rx.message_count].rate, 0, 6);
    return rx.messages[rx.message_count++].rate;
}

static void send_bytes(const void *data, int length)
{
    if (output_length + length <= OUTPUT_SIZE) {
        memcpy(output + output_length, data, length);
        output_length += length;
    }
}

static void send_ubx(uint8_t msg_class, uint8_t id, const uint8_t *payload, int length)
{
    uint8_t frame[sizeof rx.frame];
    uint8_t a = 0, b = 0;
    frame[0] = 0xB5;
    frame[1] = 0x62;
    frame[2] = msg_class;
    frame[3] = id;
    frame[4] = (uint8_t)length;
    frame[5] = (uint8_t)(length >> 8);
    memcpy(frame + 6, payload, length);
    for (int i = 2; i < 6 + length; i++) {
        a += frame[i];
        b += a;
    }
    frame[6 + length] = a;
    frame[7 + length] = b;
    send_bytes(frame, 8 + length);
}

enum { NAK = 0x00, ACK = 0x01 };

/* Answers the message msg_class/id with ACK-ACK or ACK-NAK */
static void send_ack(uint8_t ack, uint8_t msg_class, uint8_t id)
{
    uint8_t payload[2] = { msg_class, id };
    send_ubx(0x05, ack, payload, 2);
}

static void put16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *p, uint32_t v) { put16(p, (uint16_t)v); put16(p + 2, (uint16_t)(v >> 16)); }
static uint16_t get16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t get32(const uint8_t *p) { return get16(p) | (uint32_t)get16(p + 2) << 16; }

static void answer(uint8_t msg_class, uint8_t id, const uint8_t *payload, int length)
{
    uint16_t message = (uint16_t)(msg_class << 8 | id);
    if (message == 0x0A04 && length == 0) {
        uint8_t version[40] = { 0 };
        memcpy(version, "STANDIN 1.00", 12);
        memcpy(version + 30, "00000000", 8);
        send_ubx(0x0A, 0x04, version, sizeof version);
    } else if (message == 0x0600 && length == 1) {
        uint8_t port[20] = { 0 };
        port[0] = payload[0];
        put32(port + 4, 0x8C0);
        put32(port + 8, rx.baud);
        put16(port + 12, rx.in_mask);
        put16(port + 14, rx.out_mask);
        send_ubx(0x06, 0x00, port, sizeof port);
        send_ack(ACK, 0x06, 0x00);
    } else if (message == 0x0600 && length == 20 && rx.top_baud && get32(payload + 8) > rx.top_baud) {
        send_ack(NAK, 0x06, 0x00);
        log_line("receiver refused %u baud", get32(payload + 8));
    } else if (message == 0x0600 && length == 20) {
        rx.in_mask = get16(payload + 12);
        rx.out_mask = get16(payload + 14);
        send_ack(ACK, 0x06, 0x00);
        rx.baud = get32(payload + 8);
        log_line("receiver at %u baud, protocols in 0x%x out 0x%x", rx.baud, rx.in_mask, rx.out_mask);
    } else if (message == 0x0601 && length == 2) {
        uint8_t *rates = message_rates((uint16_t)(payload[0] << 8 | payload[1]));
        uint8_t reply[8] = { payload[0], payload[1] };
        if (rates)
            memcpy(reply + 2, rates, 6);
        send_ubx(0x06, 0x01, reply, sizeof reply);
        send_ack(ACK, 0x06, 0x01);
    } else if (message == 0x0601 && (length == 3 || length == 8)) {
        uint8_t *rates = message_rates((uint16_t)(payload[0] << 8 | payload[1]));
        if (rates) {
            if (length == 3)
                rates[1] = payload[2]; /* the port it came in on */
            else
                memcpy(rates, payload + 2, 6);
        }
        log_line("receiver rate of %02X %02X set", payload[0], payload[1]);
        send_ack(ACK, 0x06, 0x01);
    }
}

/* Feeds one byte to the UBX frame reader; other bytes are ignored */
static void hear(uint8_t c)
{
    uint8_t *f = rx.frame;
    int n = rx.frame_length;
    if ((n == 0 && c != 0xB5) || (n == 1 && c != 0x62)) {
        rx.frame_length = c == 0xB5;
        f[0] = c;
        return;
    }
    f[rx.frame_length++] = c;
    if (rx.frame_length < 6)
        return;
    int length = get16(f + 4);
    if (length > 1024) {
        rx.frame_length = 0;
        return;
    }
    if (rx.frame_length < 8 + length)
        return;
    uint8_t a = 0, b = 0;
    for (int i = 2; i < 6 + length; i++) {
        a += f[i];
        b += a;
    }
    rx.frame_length = 0;
    if (a == f[6 + length] && b == f[7 + length])
        answer(f[2], f[3], f + 6, length);
}

static void send_nmea(const char *body)
{
    char sentence[128];
    uint8_t sum = 0;
    for (const char *p = body; *p; p++)
        sum ^= (uint8_t)*p;
    int length = snprintf(sentence, sizeof sentence, "$%s*%02X\r\n", body, sum);
    send_bytes(sentence, length);
}

/* Once a second: GGA and RMC at a fixed position, where their rate on port 1 is not 0 */
static void nmea_tick(void)
{
    char body[100], hms[16], date[8];
    time_t now = time(NULL);
    struct tm utc;
    gmtime_r(&now, &utc);
    strftime(hms, sizeof hms, "%H%M%S.00", &utc);
    strftime(date, sizeof date, "%d%m%y", &utc);
    if (!(rx.out_mask & 0x02))
        return;
    uint8_t *gga = message_rates(0xF000), *rmc = message_rates(0xF004);
    if (gga && gga[1]) {
        snprintf(body, sizeof body, "GPGGA,%s,4717.11399,N,00833.91590,E,1,08,1.01,499.6,M,48.0,M,,", hms);
        send_nmea(body);
    }
    if (rmc && rmc[1]) {
        snprintf(body, sizeof body, "GPRMC,%s,A,4717.11399,N,00833.91590,E,0.004,77.52,%s,,,A", hms, date);
        send_nmea(body);
    }
}

static void *run_serial(void *unused)
{
    void *thread = mono_thread_attach(mono_get_root_domain());
    time_t last = time(NULL);
    while (!stop_serial) {
        pthread_mutex_lock(&lock);
        if (time(NULL) != last) {
            last = time(NULL);
            if (hears())
                nmea_tick();
        }
        int signal = output_length > 0 && !data_signalled;
        data_signalled |= signal;
        pthread_mutex_unlock(&lock);
        if (signal && !signal_event(data_event, 1)) {
            pthread_mutex_lock(&lock);
            data_signalled = 0;
            pthread_mutex_unlock(&lock);
        }
        usleep(20000);
    }
    mono_thread_detach(thread);
    return NULL;
}

int BrimetoLocationServiceSerial_Open(int port, int priority, int databits, int parity, int stop_bits, const WCHAR *prefix, int baudrate, int handshake, const WCHAR *event_name)
{
    char name[64], wanted[80];
    to_utf8(prefix, 16, name, sizeof name);
    snprintf(wanted, sizeof wanted, "%s%d", name, port);
    pthread_mutex_lock(&lock);
    int opened = !port_open && load_receiver() && strcasecmp(rx.port, wanted) == 0
        && (!rx.line_top_baud || (uint32_t)baudrate <= rx.line_top_baud);
    if (opened) {
        port_open = 1;
        open_baud = (uint32_t)baudrate;
        output_length = rx.frame_length = data_signalled = stop_serial = 0;
        to_utf8(event_name, 128, data_event, sizeof data_event);
    }
    pthread_mutex_unlock(&lock);
    if (opened)
        pthread_create(&serial_thread, NULL, run_serial, NULL);
    log_line(opened ? "serial open %s at %d" : "serial open %s at %d refused", wanted, baudrate);
    return opened;
}

int BrimetoLocationServiceSerial_Write(const uint8_t *data, int size)
{
    pthread_mutex_lock(&lock);
    int open = port_open;
    if (hears())
        for (int i = 0; i < size; i++)
            hear(data[i]);
    pthread_mutex_unlock(&lock);
    if (open)
        log_line("serial write of %d bytes", size);
    return open;
}

int BrimetoLocationServiceSerial_Read(uint8_t *buffer, int size)
{
    pthread_mutex_lock(&lock);
    int count = output_length < size ? output_length : size;
    memcpy(buffer, output, count);
    memmove(output, output + count, output_length - count);
    output_length -= count;
    if (output_length == 0)
        data_signalled = 0; /* the next output sets the data event again */
    pthread_mutex_unlock(&lock);
    return count;
}

int BrimetoLocationServiceSerial_Close(void)
{
    pthread_mutex_lock(&lock);
    int was_open = port_open;
    port_open = 0;
    stop_serial = 1;
    output_length = 0;
    pthread_mutex_unlock(&lock);
    if (was_open) {
        pthread_join(serial_thread, NULL);
        log_line("serial close");
    }
    return 1;
}
