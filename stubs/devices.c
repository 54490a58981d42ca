/*
 * devices.c - a STAND-IN, not the real thing.
 *
 * One small shared library that plays, for running the monitor library on Linux:
 *   - the Windows USB stack: kernel32 (CreateFile/CloseHandle/SetThreadExecutionState),
 *     setupapi (device interface enumeration) and winusb (control transfers to the VIA
 *     USB-to-I2C bridge),
 *   - the RTK hub DLL (RTKUSBSDKDriverLib\32bitrelease\RhHidAPI.dll, RH_* functions),
 *   - the monitors behind the hubs: DDC/CI, MTK ISP (serial debug + SPI bridge) and
 *     RTK ISP registers, each with a flash kept in memory.
 * It is written from the callers in 002_ZalmeniaMonitorLib, not from any vendor source.
 * Everything is in memory; Stub_Reset() restores the initial state.
 *
 * Attached hubs: env ZALMENIA_STUB_HUBS, read at each enumeration (SetupDiGetClassDevs,
 * RH_ListAllHidDev) and at CreateFile/RH_OpenHid: comma list of VIA_MTK, VIA_RTK, RTK,
 * GENESYS; unset = "VIA_MTK,RTK"; empty = none.
 */
#define _DEFAULT_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))
#define ALIAS(x) __attribute__((alias(#x)))

/* ------------------------------------------------------------------------------------------ */
/* Monitor data (plain tables; the settings layer may adjust the VCP arrays)                  */
/* ------------------------------------------------------------------------------------------ */

typedef struct { uint8_t code; uint16_t cur, max; } vcp_t;

#define VCP_COMMON(ic)                                                                        \
    {0x02, 1, 2}, {0x04, 0, 1}, {0x06, 0, 1}, {0x08, 0, 1}, {0x0E, 50, 100},                  \
    {0x10, 70, 100}, {0x12, 50, 100}, {0x14, 0x05, 0x0B}, {0x16, 50, 100}, {0x18, 50, 100},   \
    {0x1A, 50, 100}, {0x1E, 0, 1}, {0x20, 50, 100}, {0x30, 50, 100}, {0x3E, 50, 100},         \
    {0x60, 0x0F, 0x12}, {0x62, 30, 100}, {0x72, 0x78, 0xA0}, {0x86, 0x01, 0x08},              \
    {0x8D, 0x02, 0x02}, {0xAA, 0x01, 0x04}, {0xCC, 0x02, 0x0A}, {0xD6, 0x01, 0x05},           \
    {0xE0, 0, 1}, {0xE1, 0, 3}, {0xE2, 0, 3}, {0xE3, 0, 1}, {0xE4, 0, 4}, {0xE5, 0, 1},       \
    {0xE6, 0, 2}, {0xE7, 0, 1}, {0xE8, 0, 1440}, {0xE9, 0, 1440}, {0xEA, 0, 1},               \
    {0xEB, 0x0800, 0x173B}, {0xEC, 0x1F, 0x7F}, {0xED, 0, 1}, {0xEE, 0, 1440},                \
    {0xEF, 30, 1440}, {0xF0, 60, 1440}, {0xC8, (ic), 0xFF}

#define CAPS_VCP                                                                              \
    "vcp(02 04 06 08 0E 10 12 14(01 05 06 08 0B) 16 18 1A 1E 20 30 3E 60(01 03 0F 11 12) 62 " \
    "72(50 64 78 8C A0) 86(01 02 05 08) 8D(01 02) AA(01 02 03 04) CC(01 02 03 04 0A) "        \
    "D6(01 02 04 05) E0(00 01) E1(00 01 02 03) E2(00 01 02 03) E3(00 01) E4(00 01 02 03 04) " \
    "E5(00 01) E6(00 01 02) E7(00 01) E8 E9 EA(00 01) EB EC ED(00 01) EE EF F0)mccs_ver(2.2))"

/* VIA hub + MTK scaler */
static const vcp_t vcp_via_mtk[] = { VCP_COMMON(5) };
/* VIA hub + RTK scaler */
static const vcp_t vcp_via_rtk[] = { VCP_COMMON(9) };
/* RTK hub + RTK scaler */
static const vcp_t vcp_rtk[] = { VCP_COMMON(9) };

typedef struct {
    const char *hub;      /* hook name */
    const char *model;    /* FE E9 0D 00 00 */
    const char *panel;    /* FE E1 A7 07 00 */
    const char *version;  /* FE E1 E6 06 00 */
    const char *bom;      /* FE E1 E6 1D 00, content[4] = 'P' (ZENTEVIK) or 'A' (LANRALIN) */
    const char *scaler;   /* FE E1 E8 00 00 */
    const char *sn;       /* FE EF 13 00 20 */
    const char *caps;     /* F3 capabilities string */
    uint8_t bank;         /* FE E1 A1 01 00, content[2]; firmware base = bank * 64 KiB */
    uint32_t bootflag;    /* FE E1 A1 01 01, content[1..4]; 0 = none */
    char isp;             /* 'M' = MTK ISP (92/93, B2/B3), 'R' = RTK ISP (94/95) */
    const vcp_t *vcp; int nvcp;
} mon_def_t;

#define NMON 3
#define FLASH_SIZE (4u << 20) /* 4 MiB each, initially all 0xFF */

static const mon_def_t mdef[NMON] = {
    { "VIA_MTK", "ZM24F1", "PNL238-F1", "V1.02", "ZM24P-B01", "MST9U91SDS", "ZMA24F1000101",
      "(prot(monitor)type(lcd)model(ZM24F1)cmds(01 02 03 07 0C F3)" CAPS_VCP,
      1, 0, 'M', vcp_via_mtk, sizeof vcp_via_mtk / sizeof *vcp_via_mtk },
    { "VIA_RTK", "ZM27Q2", "PNL270-Q2", "V2.05", "ZM27A-B02", "RTD2785", "ZMB27Q2000202",
      "(prot(monitor)type(lcd)model(ZM27Q2)cmds(01 02 03 07 0C F3)" CAPS_VCP,
      2, 0x0001F000, 'R', vcp_via_rtk, sizeof vcp_via_rtk / sizeof *vcp_via_rtk },
    { "RTK", "ZM32U3", "PNL315-U3", "V3.10", "ZM32P-B03", "RTD2718", "ZMC32U3000303",
      "(prot(monitor)type(lcd)model(ZM32U3)cmds(01 02 03 07 0C F3)" CAPS_VCP,
      4, 0x0003F000, 'R', vcp_rtk, sizeof vcp_rtk / sizeof *vcp_rtk },
};

/* Flash ID: 9F -> C2 20 16 (4 MiB part), AB -> 15 */
static const uint8_t flash_id[3] = { 0xC2, 0x20, 0x16 };
#define FLASH_AB 0x15

/* ------------------------------------------------------------------------------------------ */
/* Monitor state                                                                              */
/* ------------------------------------------------------------------------------------------ */

typedef struct { uint8_t p, a, e; uint16_t v; } ext_t;

typedef struct {
    vcp_t vcp[64]; int nvcp;
    ext_t ext[64]; int next;
    uint8_t reply[32]; int rpos;         /* last DDC reply, read at 6F */
    uint8_t flash[FLASH_SIZE];
    uint8_t status;                      /* flash status register; BP bits 0x1C protect */
    /* MTK: serial debug registers (16-bit address) and the SPI command bridge at 92/93 */
    uint8_t dbg[65536]; uint8_t dbg_bank[256]; uint16_t dbg_ptr; int serdb, isp_on;
    uint8_t spi[1024]; int spi_len, spi_open, spi_done, spi_pos;
    /* RTK: ISP register file at 94/95, program FIFO, indirect F4/F5 space */
    uint8_t regs[256], rptr, rtk_isp;
    uint8_t fifo[1024]; int fifo_len;
    uint8_t ind[256][256]; uint8_t ind_page;
} mon_t;

static mon_t mon[NMON];
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static int inited;
static uint32_t exec_state = 0x80000000u;

static void set_null_reply(mon_t *m);

static void mon_init(int i)
{
    mon_t *m = &mon[i];
    const mon_def_t *d = &mdef[i];
    memset(m, 0, sizeof *m);
    m->nvcp = d->nvcp;
    memcpy(m->vcp, d->vcp, (size_t)d->nvcp * sizeof(vcp_t));
    memset(m->flash, 0xFF, FLASH_SIZE);
    m->status = 0x00;
    /* MTK GPIO output / enable registers used by the write-protect unlock */
    m->dbg[0x0426] = 0x40; m->dbg_bank[0x26] = 0x04;
    m->dbg[0x0428] = 0x03; m->dbg_bank[0x28] = 0x04;
    memset(m->ind, 0xA4, sizeof m->ind);
    m->regs[0xE3] = 0x10;
    m->regs[0xEE] = 0x04;
    set_null_reply(m);
}

static void ensure_init(void)
{
    if (!inited) {
        for (int i = 0; i < NMON; i++) mon_init(i);
        inited = 1;
    }
}

#define LOCK() do { pthread_mutex_lock(&mu); ensure_init(); } while (0)
#define UNLOCK() pthread_mutex_unlock(&mu)

static int hub_index(const char *hub)
{
    if (!hub) return -1;
    for (int i = 0; i < NMON; i++)
        if (strcasecmp(hub, mdef[i].hub) == 0) return i;
    return -1;
}

/* Same algorithm as Utils.CRC8: poly 0x07, init 0, MSB first, no final xor. */
static uint8_t crc8(const uint8_t *p, uint32_t n)
{
    uint8_t c = 0;
    for (uint32_t i = 0; i < n; i++)
        for (uint8_t j = 0x80; j; j >>= 1) {
            c = (c & 0x80) ? (uint8_t)((c << 1) ^ 0x07) : (uint8_t)(c << 1);
            if (p[i] & j) c ^= 0x07;
        }
    return c;
}

/* ------------------------------------------------------------------------------------------ */
/* Flash                                                                                      */
/* ------------------------------------------------------------------------------------------ */

static int flash_protected(mon_t *m) { return (m->status & 0x1C) != 0; }

static void flash_erase(mon_t *m, uint32_t addr, uint32_t size)
{
    if (flash_protected(m)) return;
    addr &= ~(size - 1);
    if (addr >= FLASH_SIZE) return;
    if (addr + size > FLASH_SIZE) size = FLASH_SIZE - addr;
    memset(m->flash + addr, 0xFF, size);
}

static void flash_program(mon_t *m, uint32_t addr, const uint8_t *d, uint32_t n)
{
    if (flash_protected(m)) return;
    for (uint32_t i = 0; i < n && addr + i < FLASH_SIZE; i++)
        m->flash[addr + i] &= d[i]; /* NOR flash: programming only clears bits */
}

/* ------------------------------------------------------------------------------------------ */
/* DDC/CI                                                                                     */
/* ------------------------------------------------------------------------------------------ */

static void set_reply(mon_t *m, const uint8_t *p, int n)
{
    if (n > 29) n = 29;
    memset(m->reply, 0, sizeof m->reply);
    m->reply[0] = 0x6E;
    m->reply[1] = (uint8_t)(0x80 | n);
    if (n) memcpy(m->reply + 2, p, (size_t)n);
    uint8_t c = 0x50;
    for (int i = 0; i < n + 2; i++) c ^= m->reply[i];
    m->reply[n + 2] = c;
    m->rpos = 0;
}

static void set_null_reply(mon_t *m) { set_reply(m, NULL, 0); }

static vcp_t *vcp_find(mon_t *m, uint8_t code)
{
    for (int i = 0; i < m->nvcp; i++)
        if (m->vcp[i].code == code) return &m->vcp[i];
    return NULL;
}

static ext_t *ext_find(mon_t *m, uint8_t p, uint8_t a, uint8_t e, int create)
{
    for (int i = 0; i < m->next; i++)
        if (m->ext[i].p == p && m->ext[i].a == a && m->ext[i].e == e) return &m->ext[i];
    if (!create || m->next >= (int)(sizeof m->ext / sizeof *m->ext)) return NULL;
    ext_t *x = &m->ext[m->next++];
    x->p = p; x->a = a; x->e = e; x->v = 0;
    return x;
}

/* A 1 written to 04, 06 or 08 restores all, the geometry or the colour codes from mdef. */
static void vcp_restore(int mi, uint8_t code)
{
    static const uint8_t geometry[] = { 0x0E, 0x20, 0x30, 0x3E }, colour[] = { 0x14, 0x16, 0x18, 0x1A };
    const uint8_t *set = code == 0x06 ? geometry : code == 0x08 ? colour : NULL;
    if (code != 0x04 && !set) return;
    for (int i = 0; i < mdef[mi].nvcp; i++)
        if (!set || memchr(set, mdef[mi].vcp[i].code, 4)) mon[mi].vcp[i] = mdef[mi].vcp[i];
}

/* Content of a 0xFE string request; returns its length. */
static int fe_content(int mi, const uint8_t k[4], uint8_t *out, int *is_sn)
{
    const mon_def_t *d = &mdef[mi];
    const char *s = NULL;
    *is_sn = 0;
    uint32_t key = (uint32_t)k[0] << 24 | (uint32_t)k[1] << 16 | (uint32_t)k[2] << 8 | k[3];
    switch (key) {
    case 0xE90D0000: s = d->model; break;
    case 0xE1A70700: s = d->panel; break;
    case 0xE1E60600: s = d->version; break;
    case 0xE1E61D00: s = d->bom; break;
    case 0xE1E80000: s = d->scaler; break;
    case 0xEF130020: s = d->sn; *is_sn = 1; break;
    case 0xE1A10100: /* content[0] non-zero so the content starts at R[5]; bank at [2] */
        out[0] = 0x03; out[1] = 0x00; out[2] = d->bank;
        return 3;
    case 0xE1A10101: /* boot flag address, content[1..4] big-endian */
        out[0] = 0x04;
        out[1] = (uint8_t)(d->bootflag >> 24); out[2] = (uint8_t)(d->bootflag >> 16);
        out[3] = (uint8_t)(d->bootflag >> 8); out[4] = (uint8_t)d->bootflag;
        return 5;
    default: return -1;
    }
    int n = (int)strlen(s);
    if (n > 26) n = 26;
    memcpy(out, s, (size_t)n);
    return n;
}

/* A write to 6E: d = [51, 80+k, payload(k), chk]. */
static void ddc_request(int mi, const uint8_t *d, int n)
{
    mon_t *m = &mon[mi];
    if (n < 3 || d[0] != 0x51 || !(d[1] & 0x80)) return;
    int k = d[1] & 0x7F;
    if (k < 1 || n < k + 3) return;
    uint8_t x = 0x6E;
    for (int i = 0; i < k + 3; i++) x ^= d[i];
    if (x != 0) return; /* bad checksum: ignored, like a monitor would */
    const uint8_t *p = d + 2;
    uint8_t r[32];
    set_null_reply(m);

    if (p[0] == 0x01 && k == 2) {                       /* Get VCP */
        vcp_t *v = vcp_find(m, p[1]);
        uint8_t q[8] = { 0x02, v ? 0x00 : 0x01, p[1], 0x00, 0, 0, 0, 0 };
        if (v) {
            q[4] = (uint8_t)(v->max >> 8); q[5] = (uint8_t)v->max;
            q[6] = (uint8_t)(v->cur >> 8); q[7] = (uint8_t)v->cur;
        }
        set_reply(m, q, 8);
    } else if (p[0] == 0x03 && k == 4) {                /* Set VCP */
        vcp_t *v = vcp_find(m, p[1]);
        if (v) v->cur = (uint16_t)(p[2] << 8 | p[3]);
        if (v && v->cur == 1) vcp_restore(mi, p[1]);
    } else if (p[0] == 0x01 && k == 4) {                /* extended get (pre2, aCode01, ext) */
        ext_t *e = ext_find(m, p[1], p[2], p[3], 0);
        uint16_t v = e ? e->v : 0;
        uint8_t q[8] = { 0x02, 0x00, p[2], p[3], 0xFF, 0xFF, (uint8_t)(v >> 8), (uint8_t)v };
        set_reply(m, q, 8);
    } else if (p[0] == 0x03 && k == 6) {                /* extended set */
        ext_t *e = ext_find(m, p[1], p[2], p[3], 1);
        if (e) e->v = (uint16_t)(p[4] << 8 | p[5]);
    } else if (p[0] == 0x01 && k == 6 && p[1] == 0xFE) { /* 0xFE strings and SN */
        int is_sn, cn;
        uint8_t c[32];
        cn = fe_content(mi, p + 2, c, &is_sn);
        if (is_sn) {
            set_reply(m, c, cn);
        } else {
            r[0] = 0xFE; r[1] = p[2]; r[2] = p[3];
            if (cn > 0) memcpy(r + 3, c, (size_t)cn);
            set_reply(m, r, 3 + (cn > 0 ? cn : 0));
        }
    } else if (p[0] == 0xF3 && k == 3) {                /* capabilities chunk at offset */
        const char *caps = mdef[mi].caps;
        int len = (int)strlen(caps), o = p[1] << 8 | p[2];
        int cn = o < len ? len - o : 0;
        if (cn > 26) cn = 26;
        r[0] = 0xE3; r[1] = p[1]; r[2] = p[2];
        if (cn) memcpy(r + 3, caps + o, (size_t)cn);
        set_reply(m, r, 3 + cn);
    }
}

/* ------------------------------------------------------------------------------------------ */
/* MTK ISP: serial debug at B2/B3, SPI bridge at 92/93                                        */
/* ------------------------------------------------------------------------------------------ */

static uint32_t spi_addr(mon_t *m)
{
    return m->spi_len >= 4 ? ((uint32_t)m->spi[1] << 16 | (uint32_t)m->spi[2] << 8 | m->spi[3]) : 0;
}

/* Executes the open SPI command (write-type commands). */
static void spi_exec(mon_t *m)
{
    if (!m->spi_open || m->spi_done || m->spi_len < 1) { m->spi_done = 1; return; }
    m->spi_done = 1;
    switch (m->spi[0]) {
    case 0x01: if (m->spi_len >= 2) m->status = m->spi[1] & 0xFC; break;
    case 0x60: case 0xC7: flash_erase(m, 0, FLASH_SIZE); break;
    case 0x20: flash_erase(m, spi_addr(m), 0x1000); break;
    case 0xD8: flash_erase(m, spi_addr(m), 0x10000); break;
    case 0x02:
        if (m->spi_len > 4) flash_program(m, spi_addr(m), m->spi + 4, (uint32_t)(m->spi_len - 4));
        break;
    default: break; /* 06, 04, 9F, 05, 03, ... */
    }
}

static uint8_t spi_out(mon_t *m)
{
    int i = m->spi_pos++;
    if (!m->spi_open || m->spi_len < 1) return 0xFF;
    switch (m->spi[0]) {
    case 0x9F: return flash_id[i % 3];
    case 0x05: return m->status;
    case 0x03: case 0x0B: {
        uint32_t a = spi_addr(m) + (uint32_t)i + (m->spi[0] == 0x0B);
        return a < FLASH_SIZE ? m->flash[a] : 0xFF;
    }
    case 0xAB: return FLASH_AB;
    default: return 0xFF;
    }
}

static void mtk_isp_write(mon_t *m, const uint8_t *d, int n)
{
    if (n >= 5 && memcmp(d, "MSTAR", 5) == 0) { m->isp_on = 1; return; }
    if (n < 1) return;
    switch (d[0]) {
    case 0x10: /* a new command executes the open one first */
        if (m->spi_open && !m->spi_done) spi_exec(m);
        m->spi_len = n - 1 > (int)sizeof m->spi ? (int)sizeof m->spi : n - 1;
        memcpy(m->spi, d + 1, (size_t)m->spi_len);
        m->spi_open = 1; m->spi_done = 0; m->spi_pos = 0;
        break;
    case 0x11: /* reads at 93 stream the command's output */
        if (m->spi_open) { m->spi_done = 1; m->spi_pos = 0; }
        break;
    case 0x12: /* end: execute the open command */
        if (m->spi_open && !m->spi_done) spi_exec(m);
        m->spi_open = 0;
        break;
    default: break; /* 24 etc.: ACK */
    }
}

static void mtk_dbg_write(mon_t *m, const uint8_t *d, int n)
{
    if (n >= 5 && memcmp(d, "SERDB", 5) == 0) { m->serdb = 1; return; }
    if (n < 1) return;
    if (d[0] == 0x45) { m->serdb = 0; return; }
    /* 10 H L: pointer to register H:L; 10 H L V: pointer and write V; 10 V: write V at the
       pointer. A 1-byte read at B3 returns the register at the pointer. */
    if (d[0] == 0x10 && n == 2) {
        m->dbg[m->dbg_ptr] = d[1];
    } else if (d[0] == 0x10 && n >= 3) {
        m->dbg_ptr = (uint16_t)(d[1] << 8 | d[2]);
        m->dbg_bank[d[2]] = d[1];
        if (n >= 4) m->dbg[m->dbg_ptr] = d[3];
    }
    /* 35, 71 (bus control) and others: ACK */
}

/* ------------------------------------------------------------------------------------------ */
/* RTK ISP registers at 94/95                                                                 */
/* ------------------------------------------------------------------------------------------ */

static uint32_t rtk_addr(mon_t *m, uint8_t r)
{
    return (uint32_t)m->regs[r] << 16 | (uint32_t)m->regs[r + 1] << 8 | m->regs[r + 2];
}

static void rtk_run_opcode(mon_t *m)
{
    uint32_t a = rtk_addr(m, 0x64);
    switch (m->regs[0x61]) {
    case 0x9F: memcpy(&m->regs[0x67], flash_id, 3); break;
    case 0xAB: m->regs[0x67] = FLASH_AB; break;
    case 0x01: m->status = m->regs[0x64] & 0xFC; break;
    case 0xD8: flash_erase(m, (uint32_t)m->regs[0x64] << 16, 0x10000); break;
    case 0x20: flash_erase(m, a, 0x1000); break;
    case 0x03: m->regs[0x70] = a < FLASH_SIZE ? m->flash[a] : 0xFF; break;
    default: break;
    }
}

static void rtk_write(mon_t *m, uint8_t r, const uint8_t *v, int n)
{
    if (n < 1) return;
    if (r == 0x70) { /* every byte goes to the program FIFO */
        for (int i = 0; i < n && m->fifo_len < (int)sizeof m->fifo; i++) m->fifo[m->fifo_len++] = v[i];
        return;
    }
    uint8_t x = v[0];
    m->regs[r] = x;
    switch (r) {
    case 0x60:
        if (x & 0x01) { rtk_run_opcode(m); m->regs[0x60] = x & 0xFE; }
        break;
    case 0x6F:
        m->rtk_isp = (x & 0x80) != 0;
        if (x & 0x20) { /* program FIFO[0..reg71] at 64:65:66 */
            uint32_t len = (uint32_t)m->regs[0x71] + 1;
            uint8_t buf[256];
            memset(buf, 0xFF, sizeof buf);
            memcpy(buf, m->fifo, (size_t)(m->fifo_len < (int)len ? m->fifo_len : (int)len));
            flash_program(m, rtk_addr(m, 0x64), buf, len);
            m->fifo_len = 0;
        }
        if (x & 0x04) { /* CRC from 64:65:66 to 72:73:74 inclusive */
            uint32_t s = rtk_addr(m, 0x64), e = rtk_addr(m, 0x72);
            if (e >= FLASH_SIZE) e = FLASH_SIZE - 1;
            m->regs[0x75] = s <= e ? crc8(m->flash + s, e - s + 1) : 0;
        }
        break;
    case 0xF4: break;
    case 0xF5:
        if (m->regs[0xF4] == 0x9F) m->ind_page = x;
        else m->ind[m->ind_page][m->regs[0xF4]] = x;
        break;
    case 0xEE:
        if (x & 0x02) { m->rtk_isp = 0; m->fifo_len = 0; } /* reset */
        break;
    default: break;
    }
}

static uint8_t rtk_read(mon_t *m, uint8_t r)
{
    switch (r) {
    case 0x6F: return (uint8_t)((m->rtk_isp ? 0x80 : 0x00) | 0x10); /* ready, programmed, CRC done */
    case 0x60: return m->regs[0x60] & 0xFE;                         /* idle */
    case 0xF5: return m->regs[0xF4] == 0x9F ? m->ind_page : m->ind[m->ind_page][m->regs[0xF4]];
    default: return m->regs[r];
    }
}

/* ------------------------------------------------------------------------------------------ */
/* The I2C bus behind a bridge: one monitor                                                   */
/* ------------------------------------------------------------------------------------------ */

static int mon_has(int mi, uint8_t addr)
{
    addr &= 0xFE;
    if (addr == 0x6E) return 1;
    if (mdef[mi].isp == 'R') return addr == 0x94;
    return addr == 0x92 || addr == 0xB2;
}

/* A complete write message (S addr data P). Returns ACK. */
static int mon_write(int mi, uint8_t addr, const uint8_t *d, int n)
{
    mon_t *m = &mon[mi];
    if (!mon_has(mi, addr) || (addr & 1)) return 0;
    switch (addr) {
    case 0x6E: ddc_request(mi, d, n); break;
    case 0x94:
        if (n >= 1) { m->rptr = d[0]; if (n >= 2) rtk_write(m, d[0], d + 1, n - 1); }
        break;
    case 0x92: mtk_isp_write(m, d, n); break;
    case 0xB2: mtk_dbg_write(m, d, n); break;
    }
    return 1;
}

/* Reads n bytes at a read address; first = a new start. Returns ACK. */
static int mon_read(int mi, uint8_t addr, uint8_t *b, int n, int first)
{
    mon_t *m = &mon[mi];
    if (!mon_has(mi, addr) || !(addr & 1)) return 0;
    if (n > 0 && !b) return 0;
    switch (addr) {
    case 0x6F:
        if (first) m->rpos = 0;
        for (int i = 0; i < n; i++, m->rpos++) b[i] = m->rpos < 32 ? m->reply[m->rpos] : 0xFF;
        break;
    case 0x95:
        if (n > 0) { memset(b, 0, (size_t)n); b[0] = rtk_read(m, m->rptr); }
        break;
    case 0x93:
        for (int i = 0; i < n; i++) b[i] = spi_out(m);
        break;
    case 0xB3:
        if (n > 0) { memset(b, 0, (size_t)n); b[0] = m->dbg[m->dbg_ptr]; }
        break;
    }
    return 1;
}

/* ------------------------------------------------------------------------------------------ */
/* Attached hubs and the devices SetupAPI lists                                               */
/* ------------------------------------------------------------------------------------------ */

enum { HUB_VIA_MTK = 1, HUB_VIA_RTK = 2, HUB_RTK = 4, HUB_GENESYS = 8 };

static unsigned attached(void)
{
    const char *e = getenv("ZALMENIA_STUB_HUBS");
    if (!e) return HUB_VIA_MTK | HUB_RTK;
    unsigned bits = 0;
    char tok[32];
    while (*e) {
        while (*e == ' ' || *e == ',' || *e == '\t') e++;
        int n = 0;
        while (*e && *e != ',') { if (*e != ' ' && *e != '\t' && n < 31) tok[n++] = *e; e++; }
        tok[n] = 0;
        if (!strcasecmp(tok, "VIA_MTK")) bits |= HUB_VIA_MTK;
        else if (!strcasecmp(tok, "VIA_RTK")) bits |= HUB_VIA_RTK;
        else if (!strcasecmp(tok, "RTK")) bits |= HUB_RTK;
        else if (!strcasecmp(tok, "GENESYS")) bits |= HUB_GENESYS;
    }
    return bits;
}

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

static const GUID GUID_USB_DEVICE = { 0xA5DCBF10, 0x6530, 0x11D2, { 0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED } };
static const GUID GUID_USB_HUB = { 0xF18A0E88, 0xC30C, 0x11D0, { 0x88, 0x15, 0x00, 0xA0, 0xC9, 0x06, 0xBE, 0xD8 } };

typedef struct { unsigned bit; int hub_guid; int via; const char *path, *hwid1, *hwid2; } usbdev_t;

static const usbdev_t usbdevs[] = {
    { HUB_VIA_MTK, 0, 0, "\\\\?\\usb#vid_2109&pid_2817#via_mtk0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
      "USB\\VID_2109&PID_2817&REV_0001", "USB\\VID_2109&PID_2817" },
    { HUB_VIA_RTK, 0, 1, "\\\\?\\usb#vid_2109&pid_2817#via_rtk0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
      "USB\\VID_2109&PID_2817&REV_0001", "USB\\VID_2109&PID_2817" },
    { HUB_RTK, 0, -1, "\\\\?\\usb#vid_0bda&pid_5411#rtk0001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
      "USB\\VID_0BDA&PID_5411&REV_0101", "USB\\VID_0BDA&PID_5411" },
    { HUB_GENESYS, 1, -1, "\\\\?\\usb#vid_05e3&pid_0610#genesys0001#{f18a0e88-c30c-11d0-8815-00a0c906bed8}",
      "USB\\VID_05E3&PID_0610&REV_0657", "USB\\VID_05E3&PID_0610" },
    { HUB_GENESYS, 0, -1, "\\\\?\\usb#vid_05e3&pid_0610#genesys0002#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
      "USB\\VID_05E3&PID_0610&REV_0657", "USB\\VID_05E3&PID_0610" },
};
#define NUSBDEV ((int)(sizeof usbdevs / sizeof *usbdevs))

typedef struct { uint32_t magic; int n; int idx[NUSBDEV]; } devset_t;
#define DEVSET_MAGIC 0x5E7D0A11u

typedef struct { uint32_t cbSize; GUID guid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID guid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

static void to_utf16(uint16_t *dst, const char *s) { while ((*dst++ = (uint8_t)*s++)) {} }

/* ------------------------------------------------------------------------------------------ */
/* kernel32                                                                                   */
/* ------------------------------------------------------------------------------------------ */

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define FILE_HANDLE_BASE 0x5100
#define USB_HANDLE_BASE 0x5200

EXPORT void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *sec,
                         uint32_t disp, uint32_t flags, void *tmpl)
{
    (void)access; (void)share; (void)sec; (void)disp; (void)flags; (void)tmpl;
    if (!name) { errno = 2; return INVALID_HANDLE; }
    char a[512];
    int n = 0;
    for (; name[n] && n < 511; n++) a[n] = (char)(name[n] < 128 ? name[n] : '?');
    a[n] = 0;
    LOCK();
    unsigned bits = attached();
    void *h = INVALID_HANDLE;
    for (int i = 0; i < NUSBDEV; i++)
        if (usbdevs[i].via >= 0 && (bits & usbdevs[i].bit) && !strcasecmp(a, usbdevs[i].path))
            h = (void *)(intptr_t)(FILE_HANDLE_BASE + usbdevs[i].via);
    UNLOCK();
    if (h == INVALID_HANDLE) errno = 2; /* ERROR_FILE_NOT_FOUND */
    return h;
}
EXPORT void *CreateFile(const uint16_t *, uint32_t, uint32_t, void *, uint32_t, uint32_t, void *) ALIAS(CreateFileW);

EXPORT int CloseHandle(void *h) { (void)h; return 1; }

/* ES_CONTINUOUS (0x80000000) stores the flags; returns the previous state; 0 just reads it. */
EXPORT uint32_t SetThreadExecutionState(uint32_t flags)
{
    pthread_mutex_lock(&mu);
    uint32_t prev = exec_state;
    if (flags & 0x80000000u) exec_state = flags;
    pthread_mutex_unlock(&mu);
    return prev;
}

/* ------------------------------------------------------------------------------------------ */
/* setupapi                                                                                   */
/* ------------------------------------------------------------------------------------------ */

EXPORT void *SetupDiGetClassDevsW(const GUID *guid, const void *enumerator, void *hwnd, uint32_t flags)
{
    (void)enumerator; (void)hwnd; (void)flags;
    if (!guid) return INVALID_HANDLE;
    int hub = !memcmp(guid, &GUID_USB_HUB, sizeof *guid);
    int dev = !memcmp(guid, &GUID_USB_DEVICE, sizeof *guid);
    devset_t *s = calloc(1, sizeof *s);
    if (!s) return INVALID_HANDLE;
    s->magic = DEVSET_MAGIC;
    LOCK();
    unsigned bits = attached();
    for (int i = 0; i < NUSBDEV; i++)
        if ((bits & usbdevs[i].bit) && ((hub && usbdevs[i].hub_guid) || (dev && !usbdevs[i].hub_guid)))
            s->idx[s->n++] = i;
    UNLOCK();
    return s;
}
EXPORT void *SetupDiGetClassDevs(const GUID *, const void *, void *, uint32_t) ALIAS(SetupDiGetClassDevsW);

static devset_t *devset(void *h)
{
    devset_t *s = h;
    return (s && h != INVALID_HANDLE && s->magic == DEVSET_MAGIC) ? s : NULL;
}

EXPORT int SetupDiEnumDeviceInterfaces(void *set, void *devinfo, const GUID *guid, uint32_t index,
                                       SP_DEVICE_INTERFACE_DATA *d)
{
    (void)devinfo;
    devset_t *s = devset(set);
    if (!s || !d) { errno = 87; return 0; }
    if ((int)index >= s->n) { errno = 259; return 0; } /* ERROR_NO_MORE_ITEMS */
    if (guid) d->guid = *guid;
    d->Flags = 1;
    d->Reserved = (uintptr_t)index + 1;
    return 1;
}

EXPORT int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *d, void *detail,
                                            uint32_t size, uint32_t *required, SP_DEVINFO_DATA *info)
{
    devset_t *s = devset(set);
    if (!s || !d || d->Reserved < 1 || (int)d->Reserved > s->n) { errno = 87; return 0; }
    int k = (int)d->Reserved - 1;
    const char *path = usbdevs[s->idx[k]].path;
    uint32_t need = 4 + 2 * (uint32_t)(strlen(path) + 1);
    if (required) *required = need;
    if (!detail || size < need) { errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    to_utf16((uint16_t *)((uint8_t *)detail + 4), path);
    if (info) {
        info->guid = d->guid;
        info->DevInst = (uint32_t)k + 1;
        info->Reserved = (uintptr_t)k + 1;
    }
    return 1;
}
EXPORT int SetupDiGetDeviceInterfaceDetail(void *, SP_DEVICE_INTERFACE_DATA *, void *, uint32_t, uint32_t *,
                                           SP_DEVINFO_DATA *) ALIAS(SetupDiGetDeviceInterfaceDetailW);

EXPORT int SetupDiGetDeviceRegistryPropertyW(void *set, SP_DEVINFO_DATA *info, uint32_t prop, uint32_t *type,
                                             uint8_t *buf, uint32_t size, uint32_t *required)
{
    devset_t *s = devset(set);
    if (!s || !info || info->Reserved < 1 || (int)info->Reserved > s->n) { errno = 87; return 0; }
    if (prop != 1) { errno = 13; return 0; } /* only SPDRP_HARDWAREID */
    const usbdev_t *u = &usbdevs[s->idx[info->Reserved - 1]];
    size_t l1 = strlen(u->hwid1), l2 = strlen(u->hwid2);
    uint32_t need = (uint32_t)(2 * (l1 + 1 + l2 + 1 + 1));
    if (type) *type = 7; /* REG_MULTI_SZ */
    if (required) *required = need;
    if (!buf || size < need) { errno = 122; return 0; }
    uint16_t *w = (uint16_t *)buf;
    to_utf16(w, u->hwid1);
    to_utf16(w + l1 + 1, u->hwid2);
    w[l1 + 1 + l2 + 1] = 0;
    return 1;
}
EXPORT int SetupDiGetDeviceRegistryProperty(void *, SP_DEVINFO_DATA *, uint32_t, uint32_t *, uint8_t *, uint32_t,
                                            uint32_t *) ALIAS(SetupDiGetDeviceRegistryPropertyW);

EXPORT int SetupDiDestroyDeviceInfoList(void *set)
{
    devset_t *s = devset(set);
    if (!s) return 0;
    s->magic = 0;
    free(s);
    return 1;
}

/* ------------------------------------------------------------------------------------------ */
/* winusb: the VIA USB-to-I2C bridge                                                          */
/* ------------------------------------------------------------------------------------------ */

typedef struct __attribute__((packed)) {
    uint8_t RequestType, Request;
    uint16_t Value, Index, Length;
} WINUSB_SETUP_PACKET;

typedef struct {
    int mon;
    int w_open; uint8_t w_addr; uint8_t w[4096]; int wl;
    int r_open; uint8_t r_addr;
} bridge_t;

static bridge_t bridges[2] = { { .mon = 0 }, { .mon = 1 } }; /* VIA_MTK, VIA_RTK */

static bridge_t *bridge_of(void *h)
{
    intptr_t v = (intptr_t)h - USB_HANDLE_BASE;
    return (v == 0 || v == 1) ? &bridges[v] : NULL;
}

static void w_append(bridge_t *b, const uint8_t *d, int n)
{
    for (int i = 0; i < n && b->wl < (int)sizeof b->w; i++) b->w[b->wl++] = d[i];
}

/* Delivers an open write (at P or a repeated start) and closes any open read. */
static int br_flush(bridge_t *b)
{
    int ok = 1;
    if (b->w_open) ok = mon_write(b->mon, b->w_addr, b->w, b->wl);
    b->w_open = 0; b->wl = 0; b->r_open = 0;
    return ok;
}

EXPORT int WinUsb_Initialize(void *dev, void **out)
{
    intptr_t v = (intptr_t)dev - FILE_HANDLE_BASE;
    if (!out || (v != 0 && v != 1)) { errno = 6; return 0; } /* ERROR_INVALID_HANDLE */
    LOCK();
    br_flush(&bridges[v]);
    UNLOCK();
    *out = (void *)(intptr_t)(USB_HANDLE_BASE + v);
    return 1;
}

EXPORT int WinUsb_Free(void *h)
{
    LOCK();
    bridge_t *b = bridge_of(h);
    if (b) { b->w_open = 0; b->wl = 0; b->r_open = 0; }
    UNLOCK();
    return b != NULL;
}

EXPORT int WinUsb_ControlTransfer(void *h, WINUSB_SETUP_PACKET sp, uint8_t *buf, uint32_t bufLen,
                                  uint32_t *transferred, void *overlapped)
{
    (void)overlapped;
    int len = sp.Length, ok = 0;
    if (transferred) *transferred = 0;
    if (len > 0 && (!buf || bufLen < (uint32_t)len)) { errno = 87; return 0; }
    LOCK();
    bridge_t *b = bridge_of(h);
    if (!b) { UNLOCK(); errno = 6; return 0; }
    int mi = b->mon;
    switch (sp.Request) {
    case 0xB2: /* S addr data P */
        if (len < 1) break;
        br_flush(b);
        ok = mon_write(mi, buf[0], buf + 1, len - 1);
        break;
    case 0xB7: /* S/Sr addr data, no P; an odd address opens a read */
        if (len < 1) break;
        br_flush(b);
        if (!mon_has(mi, buf[0])) break;
        if (buf[0] & 1) { b->r_open = 1; b->r_addr = buf[0]; mon_read(mi, buf[0], NULL, 0, 1); }
        else { b->w_open = 1; b->w_addr = buf[0]; b->wl = 0; w_append(b, buf + 1, len - 1); }
        ok = 1;
        break;
    case 0xB8: /* continuation data, no P */
        if (!b->w_open) break;
        w_append(b, buf, len);
        ok = 1;
        break;
    case 0xB9: /* data then P */
        if (b->w_open) { w_append(b, buf, len); ok = br_flush(b); }
        else { b->r_open = 0; ok = 1; }
        break;
    case 0xA3:   /* S addr read L P */
    case 0xA7: { /* S addr read L, no P */
        uint8_t addr = (uint8_t)sp.Index;
        if (!br_flush(b) || !mon_has(mi, addr) || !(addr & 1)) break;
        ok = mon_read(mi, addr, buf, len, 1);
        if (ok && sp.Request == 0xA7) { b->r_open = 1; b->r_addr = addr; }
        break;
    }
    case 0xA8: /* next L bytes, ACK */
    case 0xA9: /* next L bytes, NACK last */
        if (!b->r_open) break;
        ok = mon_read(mi, b->r_addr, buf, len, 0);
        break;
    default: break;
    }
    UNLOCK();
    if (ok && transferred) *transferred = (uint32_t)len;
    if (!ok) errno = 31; /* ERROR_GEN_FAILURE */
    return ok;
}

/* ------------------------------------------------------------------------------------------ */
/* RTK hub DLL (RhHidAPI)                                                                     */
/* ------------------------------------------------------------------------------------------ */

#define RTK_INST 1
#define DEVINFO_SIZE 4136

typedef struct { uint32_t magic; uint8_t slave; } rhdev_t;
static rhdev_t rh_dev = { 0x52480001u, 0x6E };

static void put_w(uint8_t *base, size_t off, const char *s) { to_utf16((uint16_t *)(base + off), s); }

EXPORT int RH_ListAllHidDev(void **pp, uint32_t *count)
{
    if (!pp || !count) return 0;
    LOCK();
    int present = (attached() & HUB_RTK) != 0;
    UNLOCK();
    uint8_t *p = calloc(1, DEVINFO_SIZE);
    if (!p) return 0;
    if (present) {
        uint32_t v;
        v = RTK_INST; memcpy(p + 0, &v, 4);
        put_w(p, 4, "HID\\VID_0BDA&PID_5411&MI_01\\7&1A2B3C4D&0&0000");
        put_w(p, 2052, "\\\\?\\hid#vid_0bda&pid_5411&mi_01#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}");
        put_w(p, 4100, "5411");
        put_w(p, 4110, "0BDA");
        int32_t lv = 1, port = 2; memcpy(p + 4120, &lv, 4); memcpy(p + 4124, &port, 4);
        v = 4; memcpy(p + 4128, &v, 4); /* HID */
        v = 2; memcpy(p + 4132, &v, 4); /* high speed */
    }
    *pp = p;
    *count = present ? 1 : 0;
    return 1;
}

EXPORT int RH_FreeDevList(void *p) { free(p); return 1; }
EXPORT int RH_ConfigLog(int enable, int level) { (void)enable; (void)level; return 1; }

EXPORT void *RH_OpenHid(uint32_t inst)
{
    LOCK();
    void *h = NULL;
    if (inst == RTK_INST && (attached() & HUB_RTK)) { rh_dev.slave = 0x6E; h = &rh_dev; }
    UNLOCK();
    return h;
}

EXPORT void RH_CloseDev(void *h) { (void)h; /* the handle stays usable */ }

static int rh_ok(void *h) { return h == (void *)&rh_dev; }

EXPORT int RH_HidI2CConfig(void *h, uint8_t slave, uint8_t memLen, uint8_t speed)
{
    (void)memLen; (void)speed;
    if (!rh_ok(h)) return 1;
    LOCK();
    rh_dev.slave = slave & 0xFE;
    UNLOCK();
    return 0;
}

EXPORT int RH_HidI2CWrite(void *h, uint32_t dwaddr, const uint8_t *buf, uint16_t len)
{
    if (!rh_ok(h) || (len && !buf)) return 1;
    static uint8_t msg[65536 + 1];
    LOCK();
    msg[0] = (uint8_t)dwaddr;
    if (len) memcpy(msg + 1, buf, len);
    int ok = mon_write(2, rh_dev.slave, msg, len + 1);
    UNLOCK();
    return ok ? 0 : 1;
}

EXPORT int RH_HidI2CRead(void *h, uint32_t dwaddr, uint8_t *buf, uint16_t len)
{
    if (!rh_ok(h) || (len && !buf)) return 1;
    LOCK();
    int ok;
    if (rh_dev.slave == 0x6E) {
        ok = mon_read(2, 0x6F, buf, len, 1);
    } else {
        uint8_t r = (uint8_t)dwaddr;
        ok = mon_write(2, rh_dev.slave, &r, 1) && mon_read(2, rh_dev.slave | 1, buf, len, 1);
    }
    UNLOCK();
    return ok ? 0 : 1;
}

/* ------------------------------------------------------------------------------------------ */
/* Test hooks                                                                                 */
/* ------------------------------------------------------------------------------------------ */

/* Copies len bytes of the monitor flash at addr; 0 = success, -1 = bad hub or range. */
EXPORT int Stub_ReadFlash(const char *hub, uint32_t addr, uint8_t *buf, uint32_t len)
{
    int i = hub_index(hub);
    if (i < 0 || !buf || addr > FLASH_SIZE || len > FLASH_SIZE - addr) return -1;
    LOCK();
    memcpy(buf, mon[i].flash + addr, len);
    UNLOCK();
    return 0;
}

/*
 * A scaler register as written over I2C; -1 = bad hub/slave.
 *  slave 0x94/0x95: RTK ISP register reg (last value written; 6F/60/F5 read as the bus does).
 *  slave 0xB2/0xB3: MTK debug register; reg is the low address byte, the high byte (bank) is the
 *                   one most recently used with that low byte (e.g. 0x26 -> 0x0426).
 */
EXPORT int Stub_ReadRegister(const char *hub, uint8_t slave, uint8_t reg)
{
    int i = hub_index(hub), v = -1;
    if (i < 0) return -1;
    LOCK();
    mon_t *m = &mon[i];
    if (mdef[i].isp == 'R' && (slave & 0xFE) == 0x94)
        v = (reg == 0x6F || reg == 0x60 || reg == 0xF5) ? rtk_read(m, reg) : m->regs[reg];
    else if (mdef[i].isp == 'M' && (slave & 0xFE) == 0xB2)
        v = m->dbg[(uint16_t)(m->dbg_bank[reg] << 8 | reg)];
    UNLOCK();
    return v;
}

/* RTK indirect register (F4 = 9F, F5 = page; F4 = idx, F5 = value); -1 = bad hub. */
EXPORT int Stub_ReadIndirect(const char *hub, uint8_t page, uint8_t idx)
{
    int i = hub_index(hub), v = -1;
    if (i < 0 || mdef[i].isp != 'R') return -1;
    LOCK();
    v = mon[i].ind[page][idx];
    UNLOCK();
    return v;
}

/* Restores every monitor (VCP values, flash, registers) and bridge to its initial state. */
EXPORT void Stub_Reset(void)
{
    pthread_mutex_lock(&mu);
    for (int i = 0; i < NMON; i++) mon_init(i);
    for (int i = 0; i < 2; i++) { bridges[i].w_open = bridges[i].r_open = 0; bridges[i].wl = 0; }
    rh_dev.slave = 0x6E;
    inited = 1;
    pthread_mutex_unlock(&mu);
}
