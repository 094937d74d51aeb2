/*
 * Stand-in for winscard.dll, the PC/SC smart-card API (SCardEstablishContext, ReleaseContext,
 * Cancel, ListReadersW, GetStatusChangeW, ConnectW, Transmit, Disconnect), with one simulated
 * contactless reader, "braroNo Simulated NFC Reader 0", and the tag lying on it.
 *
 * The tag is a small text file, $BRARONO_NFC_TAG (default $TMPDIR/brarono-nfc-tag): writing it puts
 * a tag on the reader, removing it takes the tag off, rewriting it swaps the tag. Its first word
 * names the tag type, "ntag" (NTAG / MIFARE Ultralight: 4-byte pages) or "classic" (MIFARE Classic
 * 1K: 16-byte blocks, four to a sector, the last of each the sector trailer with key A and key B);
 * the second is the UID in hex; the rest is the tag's memory in hex from page or block 0
 * (whitespace ignored). For example, an NTAG with the NDEF text "hi" after its capability container
 * in page 3: "ntag 04A23B11223344 000000000000000000000000 E1101200 0309D101055402656E6869 FE".
 *
 * The reader builds the tag's ATR as PC/SC part 3 does for storage cards, and answers the storage
 * card APDUs: GET DATA (FF CA 00 00) for the UID, LOAD KEY (FF 82), GENERAL AUTHENTICATE (FF 86)
 * with key A against the sector trailer, READ BINARY (FF B0) of up to 16 bytes from a page or
 * an authenticated block (a trailer reads with key A as zeros).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define SCARD_S_SUCCESS 0x00000000u
#define SCARD_E_CANCELLED 0x80100002u
#define SCARD_E_INVALID_HANDLE 0x80100003u
#define SCARD_E_INVALID_PARAMETER 0x80100004u
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_UNKNOWN_READER 0x80100009u
#define SCARD_E_TIMEOUT 0x8010000Au
#define SCARD_E_NO_SMARTCARD 0x8010000Cu
#define SCARD_E_PROTO_MISMATCH 0x8010000Fu
#define SCARD_W_REMOVED_CARD 0x80100069u

#define SCARD_STATE_CHANGED 0x0002u
#define SCARD_STATE_UNKNOWN 0x0004u
#define SCARD_STATE_EMPTY 0x0010u
#define SCARD_STATE_PRESENT 0x0020u
#define SCARD_PROTOCOL_T1 0x0002u
#define INFINITE 0xFFFFFFFFu

#define MAX_CONTEXTS 64
#define MAX_CARDS 64
#define MAX_MEMORY 8192
#define CONTEXT_BASE 0x5C000
#define CARD_BASE 0x5D000

typedef struct {
    const uint16_t* reader;
    void* user_data;
    uint32_t current_state;
    uint32_t event_state;
    uint32_t atr_length;
    uint8_t atr[36];
} SCARD_READERSTATEW;

typedef struct { uint32_t protocol; uint32_t pci_length; } SCARD_IO_REQUEST;

typedef struct {
    int classic;
    uint8_t uid[10];
    size_t uid_length;
    uint8_t memory[MAX_MEMORY];
    size_t memory_length;
} TAG;

typedef struct {
    int used;
    TAG tag;
    char* content;
    uint8_t key[6];
    int key_loaded;
    int sector;
} CARD;

static const char reader_name[] = "braroNo Simulated NFC Reader 0";
static const char pnp_name[] = "\\\\?PnP?\\Notification";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int contexts[MAX_CONTEXTS];
static volatile int cancelled[MAX_CONTEXTS];
static CARD cards[MAX_CARDS];
/* What the reader last saw: the tag file's text (NULL: no tag), the tag parsed from it, and the
 * event counter, advanced on every change. */
static char* seen;
static TAG seen_tag;
static uint32_t events;

static void tag_path(char* path, size_t size)
{
    const char* file = getenv("BRARONO_NFC_TAG");
    const char* tmp = getenv("TMPDIR");
    if (file && *file)
        snprintf(path, size, "%s", file);
    else
        snprintf(path, size, "%s/brarono-nfc-tag", tmp && *tmp ? tmp : "/tmp");
}

static int hex_value(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Hex digits into bytes, skipping whitespace; stops at the end of the word when one_word is set. */
static int parse_hex(const char** text, uint8_t* out, size_t capacity, size_t* length, int one_word)
{
    const char* p = *text;
    int high = -1;
    *length = 0;
    while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    for (; *p; p++) {
        if (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') {
            if (one_word) break;
            continue;
        }
        int v = hex_value(*p);
        if (v < 0) return -1;
        if (high < 0) { high = v; continue; }
        if (*length >= capacity) return -1;
        out[(*length)++] = (uint8_t)(high << 4 | v);
        high = -1;
    }
    *text = p;
    return high < 0 ? 0 : -1;
}

static int parse_tag(const char* text, TAG* tag)
{
    memset(tag, 0, sizeof *tag);
    while (*text == ' ' || *text == '\n') text++;
    if (strncmp(text, "ntag", 4) == 0 && (text[4] == ' ' || text[4] == '\t' || text[4] == '\n')) {
        text += 4;
    } else if (strncmp(text, "classic", 7) == 0 && (text[7] == ' ' || text[7] == '\t' || text[7] == '\n')) {
        tag->classic = 1;
        text += 7;
    } else {
        return -1;
    }
    if (parse_hex(&text, tag->uid, sizeof tag->uid, &tag->uid_length, 1) != 0 || tag->uid_length == 0)
        return -1;
    return parse_hex(&text, tag->memory, sizeof tag->memory, &tag->memory_length, 0);
}

static char* read_tag_file(void)
{
    char path[4096];
    tag_path(path, sizeof path);
    FILE* f = fopen(path, "rb");
    if (!f) return NULL;
    size_t capacity = 4096, length = 0;
    char* text = malloc(capacity);
    size_t n;
    while (text && (n = fread(text + length, 1, capacity - length - 1, f)) > 0) {
        length += n;
        if (length + 1 == capacity) {
            char* bigger = realloc(text, capacity *= 2);
            if (!bigger) { free(text); text = NULL; }
            else text = bigger;
        }
    }
    fclose(f);
    if (text) text[length] = 0;
    return text;
}

/* Looks at the reader: a tag file that is gone, new or changed is a tag taken off, put on or
 * swapped. A file that does not describe a tag counts as no tag. Called with the lock held. */
static void look_at_reader(void)
{
    char* text = read_tag_file();
    TAG tag;
    if (text && parse_tag(text, &tag) != 0) {
        free(text);
        text = NULL;
    }
    if ((text == NULL) == (seen == NULL) && (text == NULL || strcmp(text, seen) == 0)) {
        free(text);
        return;
    }
    free(seen);
    seen = text;
    if (text) seen_tag = tag;
    events++;
}

/* PC/SC part 3 ATR of a storage card: RID A0 00 00 03 06, standard 03 (ISO 14443 A part 3), card
 * name 00 01 (MIFARE Classic 1K) or 00 03 (MIFARE Ultralight / NTAG), then the check byte. */
static uint32_t build_atr(const TAG* tag, uint8_t* atr)
{
    static const uint8_t head[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03 };
    memset(atr, 0, 20);
    memcpy(atr, head, sizeof head);
    atr[14] = tag->classic ? 0x01 : 0x03;
    for (int i = 1; i < 19; i++) atr[19] ^= atr[i];
    return 20;
}

static int context_index(intptr_t context)
{
    intptr_t i = context - CONTEXT_BASE;
    return i >= 0 && i < MAX_CONTEXTS && contexts[i] ? (int)i : -1;
}

static int card_index(intptr_t card)
{
    intptr_t i = card - CARD_BASE;
    return i >= 0 && i < MAX_CARDS && cards[i].used ? (int)i : -1;
}

static int is_name(const uint16_t* wide, const char* name)
{
    if (!wide) return 0;
    size_t i = 0;
    for (; name[i]; i++)
        if (wide[i] != (uint8_t)name[i]) return 0;
    return wide[i] == 0;
}

EXPORT uint32_t SCardEstablishContext(uint32_t scope, void* reserved1, void* reserved2, intptr_t* context)
{
    (void)scope; (void)reserved1; (void)reserved2;
    if (!context) return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CONTEXTS; i++) {
        if (!contexts[i]) {
            contexts[i] = 1;
            cancelled[i] = 0;
            *context = CONTEXT_BASE + i;
            pthread_mutex_unlock(&lock);
            return SCARD_S_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return SCARD_E_INVALID_HANDLE;
}

EXPORT uint32_t SCardReleaseContext(intptr_t context)
{
    pthread_mutex_lock(&lock);
    int i = context_index(context);
    if (i >= 0) contexts[i] = 0;
    pthread_mutex_unlock(&lock);
    return i >= 0 ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

/* Ends the wait in progress on the context, if any. */
EXPORT uint32_t SCardCancel(intptr_t context)
{
    pthread_mutex_lock(&lock);
    int i = context_index(context);
    if (i >= 0) cancelled[i] = 1;
    pthread_mutex_unlock(&lock);
    return i >= 0 ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

/* The reader names as a list of NUL-ended strings ended by an empty one; length in characters. */
EXPORT uint32_t SCardListReadersW(intptr_t context, const uint16_t* groups, uint16_t* readers, uint32_t* length)
{
    (void)groups;
    uint32_t needed = (uint32_t)sizeof reader_name + 1;
    if (!length) return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int valid = context_index(context) >= 0;
    pthread_mutex_unlock(&lock);
    if (!valid) return SCARD_E_INVALID_HANDLE;
    if (readers && *length < needed) {
        *length = needed;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    *length = needed;
    if (readers) {
        for (uint32_t i = 0; i < sizeof reader_name; i++) readers[i] = (uint8_t)reader_name[i];
        readers[needed - 1] = 0;
    }
    return SCARD_S_SUCCESS;
}

/* Fills in every state and tells whether any differs from what the caller knows. The PnP
 * pseudo-reader carries the number of readers in its upper 16 bits; the reader its event counter
 * there, and whether a tag is on it. Called with the lock held. */
static int fill_states(SCARD_READERSTATEW* states, uint32_t count)
{
    int changed = 0;
    for (uint32_t i = 0; i < count; i++) {
        SCARD_READERSTATEW* s = &states[i];
        uint32_t known = s->current_state & ~SCARD_STATE_CHANGED;
        uint32_t actual;
        int differs;
        s->atr_length = 0;
        if (is_name(s->reader, pnp_name)) {
            actual = 1u << 16;
            differs = (known & 0xFFFF0000u) != actual;
        } else if (is_name(s->reader, reader_name)) {
            actual = events << 16 | (seen ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY);
            if (seen) s->atr_length = build_atr(&seen_tag, s->atr);
            differs = known != actual;
        } else {
            actual = SCARD_STATE_UNKNOWN;
            differs = 1;
        }
        s->event_state = actual | (differs ? SCARD_STATE_CHANGED : 0);
        changed |= differs;
    }
    return changed;
}

static uint64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000 + (uint64_t)ts.tv_nsec / 1000000;
}

/* Waits until a state differs from the one the caller knows, the timeout passes, or the context's
 * wait is cancelled. The reader is looked at every 50 ms. */
EXPORT uint32_t SCardGetStatusChangeW(intptr_t context, uint32_t timeout, SCARD_READERSTATEW* states, uint32_t count)
{
    uint64_t deadline = now_ms() + timeout;
    if (!states && count) return SCARD_E_INVALID_PARAMETER;
    for (;;) {
        pthread_mutex_lock(&lock);
        int i = context_index(context);
        if (i < 0) {
            pthread_mutex_unlock(&lock);
            return SCARD_E_INVALID_HANDLE;
        }
        if (cancelled[i]) {
            cancelled[i] = 0;
            pthread_mutex_unlock(&lock);
            return SCARD_E_CANCELLED;
        }
        look_at_reader();
        int changed = fill_states(states, count);
        pthread_mutex_unlock(&lock);
        if (changed) return SCARD_S_SUCCESS;
        if (timeout != INFINITE && now_ms() >= deadline) return SCARD_E_TIMEOUT;
        usleep(50000);
    }
}

EXPORT uint32_t SCardConnectW(intptr_t context, const uint16_t* reader, uint32_t share, uint32_t protocols,
                              intptr_t* card, uint32_t* protocol)
{
    (void)share;
    if (!card || !protocol) return SCARD_E_INVALID_PARAMETER;
    if (!(protocols & SCARD_PROTOCOL_T1)) return SCARD_E_PROTO_MISMATCH;
    pthread_mutex_lock(&lock);
    uint32_t rc = SCARD_S_SUCCESS;
    if (context_index(context) < 0) {
        rc = SCARD_E_INVALID_HANDLE;
    } else if (!is_name(reader, reader_name)) {
        rc = SCARD_E_UNKNOWN_READER;
    } else {
        look_at_reader();
        if (!seen) rc = SCARD_E_NO_SMARTCARD;
    }
    int i = 0;
    while (rc == SCARD_S_SUCCESS && i < MAX_CARDS && cards[i].used) i++;
    if (rc == SCARD_S_SUCCESS && i == MAX_CARDS) rc = SCARD_E_INVALID_HANDLE;
    if (rc == SCARD_S_SUCCESS) {
        CARD* c = &cards[i];
        memset(c, 0, sizeof *c);
        c->used = 1;
        c->tag = seen_tag;
        c->content = strdup(seen);
        c->sector = -1;
        *card = CARD_BASE + i;
        *protocol = SCARD_PROTOCOL_T1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* One APDU to the card; the answer ends with its status word. Returns the answer's length. */
static size_t answer(CARD* c, const uint8_t* apdu, uint32_t length, uint8_t* out)
{
    TAG* t = &c->tag;
#define SW(a, b) (out[n++] = (a), out[n++] = (b), n)
    size_t n = 0;
    if (length < 4 || apdu[0] != 0xFF) return SW(0x6E, 0x00);
    switch (apdu[1]) {
    case 0xCA: /* GET DATA: P1 00 is the UID */
        if (apdu[2] != 0x00) return SW(0x6A, 0x81);
        memcpy(out, t->uid, t->uid_length);
        n = t->uid_length;
        return SW(0x90, 0x00);
    case 0x82: /* LOAD KEY into the reader's key slot */
        if (length != 11 || apdu[4] != 6) return SW(0x67, 0x00);
        memcpy(c->key, apdu + 5, 6);
        c->key_loaded = 1;
        return SW(0x90, 0x00);
    case 0x86: { /* GENERAL AUTHENTICATE: 01 00 <block> <60 key A> <slot> */
        if (length != 10 || apdu[4] != 5 || apdu[5] != 0x01) return SW(0x67, 0x00);
        size_t trailer = (size_t)(apdu[7] / 4 * 4 + 3) * 16;
        c->sector = -1;
        if (!t->classic || !c->key_loaded || trailer + 16 > t->memory_length || apdu[8] != 0x60)
            return SW(0x63, 0x00);
        if (memcmp(c->key, t->memory + trailer, 6) != 0)
            return SW(0x63, 0x00);
        c->sector = apdu[7] / 4;
        return SW(0x90, 0x00);
    }
    case 0xB0: { /* READ BINARY: a page (4 bytes) or block (16 bytes) onward */
        if (length != 5) return SW(0x67, 0x00);
        size_t size = apdu[4] ? apdu[4] : 16;
        size_t start = (size_t)apdu[3] * (t->classic ? 16 : 4);
        if (size > 16 || start + size > t->memory_length) return SW(0x63, 0x00);
        if (t->classic && apdu[3] / 4 != c->sector) return SW(0x69, 0x82);
        memcpy(out, t->memory + start, size);
        if (t->classic && apdu[3] % 4 == 3) memset(out, 0, size < 6 ? size : 6);
        n = size;
        return SW(0x90, 0x00);
    }
    default:
        return SW(0x6D, 0x00);
    }
#undef SW
}

EXPORT uint32_t SCardTransmit(intptr_t card, const SCARD_IO_REQUEST* send_pci, const uint8_t* send, uint32_t send_length,
                              SCARD_IO_REQUEST* recv_pci, uint8_t* recv, uint32_t* recv_length)
{
    (void)send_pci; (void)recv_pci;
    if (!send || !recv || !recv_length) return SCARD_E_INVALID_PARAMETER;
    uint8_t out[32];
    pthread_mutex_lock(&lock);
    int i = card_index(card);
    if (i < 0) {
        pthread_mutex_unlock(&lock);
        return SCARD_E_INVALID_HANDLE;
    }
    /* A tag taken off or swapped since the connection no longer answers. */
    look_at_reader();
    if (!seen || strcmp(seen, cards[i].content) != 0) {
        pthread_mutex_unlock(&lock);
        return SCARD_W_REMOVED_CARD;
    }
    size_t n = answer(&cards[i], send, send_length, out);
    pthread_mutex_unlock(&lock);
    if (*recv_length < n) {
        *recv_length = (uint32_t)n;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    memcpy(recv, out, n);
    *recv_length = (uint32_t)n;
    return SCARD_S_SUCCESS;
}

EXPORT uint32_t SCardDisconnect(intptr_t card, uint32_t disposition)
{
    (void)disposition;
    pthread_mutex_lock(&lock);
    int i = card_index(card);
    if (i >= 0) {
        free(cards[i].content);
        cards[i].used = 0;
    }
    pthread_mutex_unlock(&lock);
    return i >= 0 ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}
