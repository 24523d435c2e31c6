/*
 * Stand-in for the card reader and its vendor's native library, which these machines lack.
 * Written from its callers (002_TorveRel/src/Wrapper/Commands.cs and Native.cs), not from the
 * vendor's code: it keeps a reader's configuration in memory and answers the entry points that
 * Commands calls, so that the project's code runs without the device. torverel.targets builds it
 * twice: PORT_COM=0 gives lib/torverel_x32.so (HID), PORT_COM=1 gives lib/torverel_com.so
 * (serial). The environment variable TORVEREL_PORT says which of the two the reader answers on:
 * hid (the default) or com; any other value means no reader is plugged in.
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

/* The card in the reader's field: see the card's entry points below. */
