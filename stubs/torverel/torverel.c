/*
 * Stand-in for the card reader and its vendor's native library, which these machines lack.
 * Written from its callers (002_TorveRel/src/Wrapper/Commands.cs and Native.cs), not from the
 * vendor's code: it keeps a reader's configuration in memory and answers the entry points that
 * Commands calls, so that the project's code runs without the device. torverel.targets builds it
 * twice: PORT_COM=0 gives lib/torverel_x32.so (HID), PORT_COM=1 gives lib/torverel_com.so
 * (serial). The environment variable TORVEREL_PORT says which of the two the reader answers on:
 * hid (the default) or com; any other value means no reader is plugged in.
 *
 * A card lies in the reader's field when TORVEREL_CARD names its kind at start (classic-1k,
 * classic-4k, plus-s, plus-se, master or ultralight-ev1), or after a test calls stub_place_card.
 * Each kind has a fixed UID (see kinds below); its memory and keys are real, so what a job writes
 * it later reads, and a wrong key fails.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#if PORT_COM
#define PORT_NAME "com"
#else
#define PORT_NAME "hid"
#endif

/* Status values of Operations.cs */
#define ST_OK 0
#define ST_READER_ERROR (-2)
#define ST_PARAMETER_ERROR (-3)
#define ST_ERROR (-1)
#define ST_MFP_AUTH_ERROR 6
#define ST_MFP_INVALID_BLOCK 9
#define ST_MFP_CONDITIONS 11

#define FORMAT_COUNT 3 /* FormatType: Hf4Format, LfFormat, Hf7Format */
#define FORMAT_MAX 63  /* Constants.CfgFormatMaxLength */
#define CRYPT_COUNT 2  /* CryptType: Crypto1 (6-byte key), Aes (16-byte key) */

struct key_slot {
    int32_t key_type;
    uint8_t block;
    uint8_t data_len;
    uint8_t key[16];
};

struct config {
    uint8_t beep_led[24]; /* SoundColorSettings: four CfgBeep, then four CfgColor, 3 bytes each */
    char groups[FORMAT_COUNT][FORMAT_MAX + 1];
    char format[FORMAT_COUNT][FORMAT_MAX + 1];
    uint8_t protect;
    struct key_slot keys[CRYPT_COUNT];
};

static int attached;
static int32_t command_mode;
static struct config current, saved; /* saved stands for the reader's flash */

#define NEED_ATTACH() do { if (!attached) return ST_READER_ERROR; } while (0)

int32_t elrolia_attach(void)
{
    const char *port = getenv("TORVEREL_PORT");
    attached = strcmp(port ? port : "hid", PORT_NAME) == 0;
    return attached ? ST_OK : ST_READER_ERROR;
}

void elrolia_detach(void)
{
    attached = 0;
}

int32_t cfg_load_conf(int32_t type)
{
    NEED_ATTACH();
    if (type == 0)
        current = saved;
    else if (type == 1)
        memset(&current, 0, sizeof current);
    else
        return ST_PARAMETER_ERROR;
    return ST_OK;
}

int32_t cfg_save_conf(void)
{
    NEED_ATTACH();
    saved = current;
    return ST_OK;
}

int32_t cfg_beep(uint8_t volume, int32_t duration, uint8_t repeat)
{
    NEED_ATTACH();
    fprintf(stderr, "reader (%s): beep volume %u, duration %d, repeat %u\n", PORT_NAME, volume, duration, repeat);
    return ST_OK;
}

int32_t cfg_led(uint8_t r, uint8_t g, uint8_t b, int32_t msec)
{
    NEED_ATTACH();
    fprintf(stderr, "reader (%s): led r %u, g %u, b %u for %d ms\n", PORT_NAME, r, g, b, msec);
    return ST_OK;
}

int32_t cfg_get_beep_led(uint8_t *settings)
{
    NEED_ATTACH();
    memcpy(settings, current.beep_led, sizeof current.beep_led);
    return ST_OK;
}

int32_t cfg_set_beep_led(const uint8_t *settings)
{
    NEED_ATTACH();
    memcpy(current.beep_led, settings, sizeof current.beep_led);
    return ST_OK;
}

int32_t cfg_get_format(int32_t md, char *grp, char *fmt)
{
    NEED_ATTACH();
    if (md < 0 || md >= FORMAT_COUNT)
        return ST_PARAMETER_ERROR;
    strcpy(grp, current.groups[md]);
    strcpy(fmt, current.format[md]);
    return ST_OK;
}

/* Only groups may hold the range delimiter '-'; the byte-order format is values and dots. */
int32_t cfg_set_format(int32_t md, const char *grp, const char *fmt)
{
    NEED_ATTACH();
    if (md < 0 || md >= FORMAT_COUNT || !grp || !fmt || strlen(grp) > FORMAT_MAX
        || strlen(fmt) > FORMAT_MAX || strchr(fmt, '-'))
        return ST_PARAMETER_ERROR;
    strcpy(current.groups[md], grp);
    strcpy(current.format[md], fmt);
    return ST_OK;
}

int32_t cfg_set_key(int32_t ct, int32_t kt, uint8_t blk, uint8_t dlen, const uint8_t *key)
{
    NEED_ATTACH();
    if (ct < 0 || ct >= CRYPT_COUNT || !key)
        return ST_PARAMETER_ERROR;
    struct key_slot *slot = &current.keys[ct];
    slot->key_type = kt;
    slot->block = blk;
    slot->data_len = dlen;
    memset(slot->key, 0, sizeof slot->key);
    memcpy(slot->key, key, ct == 0 ? 6 : 16);
    return ST_OK;
}

int32_t cfg_get_protect(uint8_t *pmode)
{
    NEED_ATTACH();
    *pmode = current.protect;
    return ST_OK;
}

int32_t cfg_set_protect(uint8_t pmode)
{
    NEED_ATTACH();
    current.protect = pmode;
    return ST_OK;
}

int32_t rfcom_set_mode(int32_t extctl)
{
    NEED_ATTACH();
    command_mode = extctl;
    return ST_OK;
}

/* The card in the reader's field. */

#define BLOCK_SIZE 16
#define MAX_BLOCKS 256
#define MAX_SECTORS 40
#define KEY_SECTOR_BASE 0x4000 /* AES key of a sector: 0x4000 + 2 * sector + key type */
#define KEY_CARD_BASE 0x9000   /* card keys 0x9000 to 0x9003; 0x9003 switches level 1 to 3 */
#define KEY_SWITCH_SL3 0x9003

/* CardInfo of Wrapper/CardInfo.cs: packed, 78 bytes; ats is a length byte, then its bytes. */
#pragma pack(push, 1)
struct card_info {
    uint8_t atqa[2];
    uint8_t sak;
    uint8_t size;
    uint8_t uid[10];
    uint8_t ats[64];
};
#pragma pack(pop)

struct kind {
    const char *name;
    uint8_t sak;
    uint8_t uid_size;
    uint8_t uid[7];
    uint8_t ats_len;
    uint8_t ats[13]; /* Cards/Constants.cs: AtsMfrPlsS, AtsMfrPlsSe, MifarePlusMasterAts */
    int blocks;      /* 0: no block memory */
    int aes;         /* MIFARE Plus: AES keys and security levels */
    int level;       /* security level at start */
    uint8_t key_fill;
};

static const struct kind kinds[] = {
    { "classic-1k", 0x08, 4, { 0x5A, 0x3C, 0x91, 0x0E }, 0, { 0 }, 64, 0, 0, 0 },
    { "classic-4k", 0x18, 4, { 0x5A, 0x3C, 0x91, 0x4F }, 0, { 0 }, 256, 0, 0, 0 },
    { "plus-s", 0x20, 7, { 0x04, 0x51, 0x2A, 0x6B, 0x1C, 0x80, 0x01 }, 11,
      { 0x75, 0x77, 0x80, 0x02, 0xC1, 0x05, 0x2F, 0x2F, 0x00, 0x35, 0xC7 }, 256, 1, 0, 0xFF },
    { "plus-se", 0x20, 7, { 0x04, 0x51, 0x2A, 0x6B, 0x1C, 0x80, 0x02 }, 11,
      { 0x75, 0x77, 0x80, 0x02, 0xC1, 0x05, 0x21, 0x30, 0x00, 0x77, 0xC1 }, 128, 1, 0, 0xFF },
    { "master", 0x20, 7, { 0x04, 0x51, 0x2A, 0x6B, 0x1C, 0x80, 0x03 }, 13,
      { 0x75, 0x77, 0x80, 0x02, 0xC1, 0x05, 0x21, 0x30, 0x00, 0x77, 0xC1, 0xEC, 0xCF }, 128, 1, 3, 0x00 },
    { "ultralight-ev1", 0x00, 7, { 0x04, 0x51, 0x2A, 0x6B, 0x1C, 0x80, 0x04 }, 0, { 0 }, 0, 0, 0, 0 },
};

static struct {
    const struct kind *kind; /* NULL: no card in the field */
    uint8_t memory[MAX_BLOCKS][BLOCK_SIZE];
    uint8_t sector_keys[2 * MAX_SECTORS][BLOCK_SIZE];
    uint8_t card_keys[4][BLOCK_SIZE];
    int level;
    int connected;
    int authenticated;
} card;

/* Sectors 0-31 hold 4 blocks, the later ones 16 (Cards/MifareClassicWorker.cs, MifareUtil); the
 * last block of a sector is its trailer. */
static uint32_t sector_of(uint32_t blk)
{
    return blk < 128 ? blk / 4u : 32u + (blk - 128u) / 16u;
}

static uint32_t trailer_of(uint32_t blk)
{
    return blk | (blk < 128 ? 3u : 15u);
}

/* Puts a fresh card of the named kind in the field; NULL takes the card away. */
int32_t stub_place_card(const char *name)
{
    memset(&card, 0, sizeof card);
    if (!name)
        return ST_OK;
    for (size_t i = 0; i < sizeof kinds / sizeof kinds[0]; i++) {
        if (strcmp(kinds[i].name, name) != 0)
            continue;
        static const uint8_t trailer[BLOCK_SIZE] = {
            0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF
        };
        card.kind = &kinds[i];
        card.level = kinds[i].level;
        for (uint32_t b = 3; b < (uint32_t)kinds[i].blocks; b = trailer_of(b + 1))
            memcpy(card.memory[b], trailer, BLOCK_SIZE);
        memset(card.sector_keys, kinds[i].key_fill, sizeof card.sector_keys);
        memset(card.card_keys, kinds[i].key_fill, sizeof card.card_keys);
        return ST_OK;
    }
    return ST_PARAMETER_ERROR;
}

__attribute__((constructor)) static void place_card_from_environment(void)
{
    stub_place_card(getenv("TORVEREL_CARD"));
}

static uint8_t *aes_key(uint32_t key_no)
{
    if (key_no >= KEY_SECTOR_BASE && key_no < KEY_SECTOR_BASE + 2 * sector_of(card.kind->blocks))
        return card.sector_keys[key_no - KEY_SECTOR_BASE];
    if (key_no >= KEY_CARD_BASE && key_no <= KEY_SWITCH_SL3)
        return card.card_keys[key_no - KEY_CARD_BASE];
    return NULL;
}

/* The card's ATS as the reader gives it: a length byte, then its bytes. */
static void put_ats(uint8_t *ats)
{
    ats[0] = card.kind->ats_len;
    memcpy(ats + 1, card.kind->ats, card.kind->ats_len);
}

static int32_t connect_card(struct card_info *info)
{
    NEED_ATTACH();
    if (!card.kind)
        return ST_ERROR;
    memset(info, 0, sizeof *info);
    info->atqa[0] = card.kind->uid_size == 4 ? 0x04 : 0x44;
    info->sak = card.kind->sak;
    info->size = card.kind->uid_size;
    memcpy(info->uid, card.kind->uid, card.kind->uid_size);
    put_ats(info->ats);
    card.connected = 1;
    card.authenticated = 0;
    return ST_OK;
}

int32_t rfcom_connect(struct card_info *info)
{
    return connect_card(info);
}

int32_t rfcom_select(uint32_t uid_size, const uint8_t *uid, struct card_info *info)
{
    NEED_ATTACH();
    if (!card.kind || uid_size != card.kind->uid_size || memcmp(uid, card.kind->uid, uid_size) != 0)
        return ST_ERROR;
    return connect_card(info);
}

int32_t rfcom_disconnect(void)
{
    NEED_ATTACH();
    card.connected = card.authenticated = 0;
    return ST_OK;
}

int32_t rfcom_RF_off(void)
{
    return rfcom_disconnect();
}

#define NEED_CARD() do { NEED_ATTACH(); if (!card.kind || !card.connected) return ST_ERROR; } while (0)

int32_t rfcom_set_L4(uint8_t *ats)
{
    NEED_CARD();
    if (!card.kind->ats_len)
        return ST_ERROR;
    put_ats(ats);
    return ST_OK;
}

/* Only the Ultralight EV1 answers a raw command: GET_VERSION (0x60). */
int32_t rfcom_raw_command(uint16_t txlen, const uint8_t *tx, uint32_t *rxlen, uint8_t *rx)
{
    static const uint8_t version[8] = { 0x00, 0x04, 0x03, 0x01, 0x01, 0x00, 0x0B, 0x03 };
    *rxlen = 0;
    NEED_CARD();
    if (strcmp(card.kind->name, "ultralight-ev1") != 0 || txlen != 1 || tx[0] != 0x60)
        return ST_ERROR;
    memcpy(rx, version, sizeof version);
    *rxlen = sizeof version;
    return ST_OK;
}

void rfcom_gen_shared(uint8_t *shared, uint8_t *public_key)
{
    FILE *random = fopen("/dev/urandom", "rb");
    size_t got = 0;
    if (random) {
        got = fread(shared, 1, 24, random) + fread(public_key, 1, 25, random);
        fclose(random);
    }
    if (got != 49)
        fprintf(stderr, "reader (%s): no random source for the shared key\n", PORT_NAME);
}

/* Crypto1: the key is compared with key A (bytes 0-5) or key B (10-15) of the block's trailer. */
int32_t mf_auth_cls(uint32_t blk, int32_t key_type, const uint8_t *key)
{
    NEED_CARD();
    card.authenticated = 0;
    if (card.kind->aes || blk >= (uint32_t)card.kind->blocks)
        return ST_ERROR;
    const uint8_t *trailer = card.memory[trailer_of(blk)];
    if (memcmp(key, trailer + (key_type ? 10 : 0), 6) != 0)
        return ST_ERROR;
    card.authenticated = 1;
    return ST_OK;
}

int32_t mf_auth_aes(uint32_t key_no, const uint8_t *key)
{
    NEED_CARD();
    card.authenticated = 0;
    if (!card.kind->aes || card.level == 0 || (card.level == 1 && key_no != KEY_SWITCH_SL3))
        return ST_MFP_CONDITIONS;
    const uint8_t *stored = aes_key(key_no);
    if (!stored)
        return ST_MFP_INVALID_BLOCK;
    if (memcmp(key, stored, BLOCK_SIZE) != 0)
        return ST_MFP_AUTH_ERROR;
    if (card.level == 1)
        card.level = 3; /* the card starts over at level 3, not authenticated */
    else
        card.authenticated = 1;
    return ST_OK;
}

int32_t mf_read_block(uint32_t blk, uint8_t *data)
{
    NEED_CARD();
    if (!card.authenticated || blk >= (uint32_t)card.kind->blocks)
        return ST_ERROR;
    memcpy(data, card.memory[blk], BLOCK_SIZE);
    return ST_OK;
}

int32_t mf_write_block(uint32_t blk, const uint8_t *data)
{
    NEED_CARD();
    uint8_t *target = blk < (uint32_t)card.kind->blocks ? card.memory[blk]
                    : card.kind->aes ? aes_key(blk) : NULL;
    if (!card.authenticated || !target)
        return ST_ERROR;
    memcpy(target, data, BLOCK_SIZE);
    return ST_OK;
}

/* Personalization at security level 0: any block or AES key may be written without a key. */
int32_t mfp_write_perso(uint32_t blk, const uint8_t *data)
{
    NEED_CARD();
    if (!card.kind->aes || card.level == 1)
        return ST_ERROR;
    if (card.level == 3)
        return ST_MFP_CONDITIONS;
    uint8_t *target = blk < (uint32_t)card.kind->blocks ? card.memory[blk] : aes_key(blk);
    if (!target)
        return ST_MFP_INVALID_BLOCK;
    memcpy(target, data, BLOCK_SIZE);
    return ST_OK;
}

int32_t mfp_commit_perso(void)
{
    NEED_CARD();
    if (!card.kind->aes || card.level != 0)
        return ST_MFP_CONDITIONS;
    card.level = 1;
    return ST_OK;
}

uint16_t mfp_calc_keyno(uint16_t blk, int32_t key_type)
{
    return (uint16_t)(KEY_SECTOR_BASE + 2 * sector_of(blk) + (key_type ? 1 : 0));
}
