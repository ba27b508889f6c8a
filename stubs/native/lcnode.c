/*
 * Stand-in for the node library lcnode.dll (not the real node): only the exports that code run
 * here calls. What is sent with SynthSendGameData / SynthSendGameChat comes back, once, from
 * SynthGetGameData / SynthGetGameChat as callback records (the node's local loopback), and
 * GetUpdateCount counts one update per call.
 * Record: 1 byte type (1 game data, 2 chat), 42 bytes account (ASCII, NUL-padded), 4 bytes
 * height (int32 LE), 32 bytes tx hash, 4 bytes data length (int32 LE), then the data.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ACCOUNT_SIZE 42
#define HASH_SIZE 32
#define HEADER_SIZE (1 + ACCOUNT_SIZE + 4 + HASH_SIZE + 4)

typedef struct
{
    unsigned char *bytes;
    int length;
    int capacity;
} Queue;

static Queue game_data, game_chat;
static int32_t height = 70000; /* a running chain's height, past two bytes */
static int update_count;
static char tx_hash_hex[HASH_SIZE * 2 + 1];

/* The host account: a 40-character Base58 string, the same for every record; the 42-byte field
 * is NUL-padded after it. */
static const char *host_account(void)
{
    static const char alphabet[] = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";
    static char account[ACCOUNT_SIZE + 1];
    int i;
    if (account[0] == '\0')
        for (i = 0; i < ACCOUNT_SIZE - 2; i++)
            account[i] = alphabet[(i * 37 + 11) % 58];
    return account;
}

static void put_int32(unsigned char *p, int32_t v)
{
    uint32_t u = (uint32_t)v;
    p[0] = (unsigned char)u;
    p[1] = (unsigned char)(u >> 8);
    p[2] = (unsigned char)(u >> 16);
    p[3] = (unsigned char)(u >> 24);
}

static int32_t get_int32(const unsigned char *p)
{
    return (int32_t)((uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24);
}

/* FNV-1a 64 over (lane, type, height, data), four lanes of 8 bytes. */
static void tx_hash(unsigned char *out, int type, const unsigned char *height_le, const unsigned char *data, int size)
{
    int lane, i;
    for (lane = 0; lane < HASH_SIZE / 8; lane++)
    {
        uint64_t h = 14695981039346656037ULL;
        h = (h ^ (uint64_t)lane) * 1099511628211ULL;
        h = (h ^ (uint64_t)type) * 1099511628211ULL;
        for (i = 0; i < 4; i++)
            h = (h ^ height_le[i]) * 1099511628211ULL;
        for (i = 0; i < size; i++)
            h = (h ^ data[i]) * 1099511628211ULL;
        for (i = 0; i < 8; i++)
            out[lane * 8 + i] = (unsigned char)(h >> (8 * i));
    }
}

static char *queue_send(Queue *q, int type, const unsigned char *data, int size)
{
    static const char digits[] = "0123456789abcdef";
    int need = HEADER_SIZE + size;
    unsigned char *r;
    int i;

    if (q->length + need > q->capacity)
    {
        int capacity = q->capacity ? q->capacity : 4096;
        while (capacity < q->length + need) capacity *= 2;
        q->bytes = realloc(q->bytes, (size_t)capacity);
        q->capacity = capacity;
    }
    r = q->bytes + q->length;
    r[0] = (unsigned char)type;
    memset(r + 1, 0, ACCOUNT_SIZE);
    memcpy(r + 1, host_account(), strlen(host_account()));
    put_int32(r + 1 + ACCOUNT_SIZE, ++height);
    tx_hash(r + 1 + ACCOUNT_SIZE + 4, type, r + 1 + ACCOUNT_SIZE, data, size);
    put_int32(r + 1 + ACCOUNT_SIZE + 4 + HASH_SIZE, size);
    memcpy(r + HEADER_SIZE, data, (size_t)size);
    q->length += need;

    for (i = 0; i < HASH_SIZE; i++)
    {
        tx_hash_hex[i * 2] = digits[r[1 + ACCOUNT_SIZE + 4 + i] >> 4];
        tx_hash_hex[i * 2 + 1] = digits[r[1 + ACCOUNT_SIZE + 4 + i] & 15];
    }
    tx_hash_hex[HASH_SIZE * 2] = '\0';
    return tx_hash_hex;
}

/* Moves the whole records at the front of the queue that fit into ptr; returns the bytes written. */
static int queue_get(Queue *q, unsigned char *ptr, int sizeBuff)
{
    int n = 0;
    if (q->length == 0) return 0;
    while (n < q->length)
    {
        int record = HEADER_SIZE + get_int32(q->bytes + n + HEADER_SIZE - 4);
        if (n + record > sizeBuff) break;
        n += record;
    }
    memcpy(ptr, q->bytes, (size_t)n);
    memmove(q->bytes, q->bytes + n, (size_t)(q->length - n));
    q->length -= n;
    return n;
}

char *SynthSendGameData(const unsigned char *array, int size) { return queue_send(&game_data, 1, array, size); }
int SynthGetGameData(unsigned char *ptr, int sizeBuff) { return queue_get(&game_data, ptr, sizeBuff); }
char *SynthSendGameChat(const unsigned char *array, int size) { return queue_send(&game_chat, 2, array, size); }
int SynthGetGameChat(unsigned char *ptr, int sizeBuff) { return queue_get(&game_chat, ptr, sizeBuff); }
int GetUpdateCount(void) { return ++update_count; }
