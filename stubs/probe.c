/*
 * Stand-in for the debug probe libraries daswrapper.dll (DAS) and mcd_wrapper.dll (MCD) with one
 * AURIX part behind them; the build compiles it into libdaswrapper.so and libmcd_wrapper.so.
 * Only the functions that DASWRAPPER.cs and MCD.cs call are here.
 *
 * The part is plain memory: any 32-bit address, bytes little-endian, unwritten memory reads 0.
 * Its identity registers say TC27x, the flash status register reads idle with the erase-done bit,
 * and it plays the flash driver that AurixFAMOS uploads (its mailbox programs and verifies the
 * A/B look-up tables) and the flash command sequences of AurixFlash (page load and write burst).
 * Erase commands change nothing. When AURIX_DEVICE_IMAGE names a file, the memory is loaded from
 * it at start and saved to it at exit, so the flash keeps what a run programmed.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PAGE_BITS 12
#define PAGE_SIZE (1u << PAGE_BITS)
#define PAGE_COUNT (1u << (32 - PAGE_BITS))

/* identity: src/devices.json lists this ChipID; the flash ID says TC27x (219) to AurixFlash */
#define CHIP_ID_ADDR 0xF0036140u
#define CHIP_ID 0x1001DB80u
#define FLASH_ID_ADDR 0xF8002008u
#define FSR_ADDR 0xF8002010u
#define FSR_IDLE_ERASED 0x100u

/* flash driver mailbox and look-up tables (src/FLASH/AurixFAMOS.cs) */
#define FLAX_RES_ADDR 0x70000000u
#define FLAX_HS_ADDR 0x70000004u
#define FLAX_RDY_ADDR 0x70000008u
#define FLAX_VERIFY_ADDR 0x70000010u
#define FLAX_PROG_A_LUT 0x70007000u
#define FLAX_PROG_B_LUT 0x7000B000u
#define FLAX_READY 0xC0AC0A12u
#define FLAX_PROG_A 10u
#define FLAX_PROG_B 11u
#define FLAX_VERIFY_A 0xAAu
#define FLAX_VERIFY_B 0xBBu
#define PROG_BURST_BYTES 256u
#define VERIFY_BURST_BYTES 32u

/* flash command sequences (src/FLASH/AurixFlash.cs) */
#define CMD_MODE_ADDR 0xAF005554u
#define CMD_LOAD_LOW_ADDR 0xAF0055F0u
#define CMD_LOAD_HIGH_ADDR 0xAF0055F4u
#define CMD_PAGE_ADDR 0xAF00AA50u
#define CMD_EXEC_ADDR 0xAF00AAA8u
#define CMD_WRITE_BURST 0x7Au
#define PAGE_WORDS 64

static uint8_t *pages[PAGE_COUNT];
static int started = 0;
static int verifyCounted = 0;
static uint8_t transfer[16 * 1024];
static uint32_t pageBuffer[PAGE_WORDS];
static int pageFill = 0;
static uint32_t pageAddress = 0;

static void start(void);

static uint8_t *page(uint32_t adr, int create)
{
    uint32_t index = adr >> PAGE_BITS;
    if (!started)
        start();
    if (pages[index] == NULL && create)
        pages[index] = calloc(1, PAGE_SIZE);
    return pages[index];
}

static uint32_t mem_read(uint32_t adr, int bytes)
{
    uint32_t value = 0;
    for (int i = bytes - 1; i >= 0; i--)
    {
        uint8_t *p = page(adr + i, 0);
        value = (value << 8) | (p ? p[(adr + i) & (PAGE_SIZE - 1)] : 0);
    }
    return value;
}

static void mem_write(uint32_t adr, uint32_t value, int bytes)
{
    for (int i = 0; i < bytes; i++, value >>= 8)
        page(adr + i, 1)[(adr + i) & (PAGE_SIZE - 1)] = (uint8_t)value;
}

static void save(void)
{
    const char *file = getenv("AURIX_DEVICE_IMAGE");
    FILE *f = file ? fopen(file, "wb") : NULL;
    if (!f)
        return;
    for (uint32_t index = 0; index < PAGE_COUNT; index++)
    {
        if (pages[index])
        {
            fwrite(&index, sizeof index, 1, f);
            fwrite(pages[index], PAGE_SIZE, 1, f);
        }
    }
    fclose(f);
}

static void start(void)
{
    const char *file = getenv("AURIX_DEVICE_IMAGE");
    FILE *f = file ? fopen(file, "rb") : NULL;
    uint32_t index;
    started = 1;
    if (f)
    {
        while (fread(&index, sizeof index, 1, f) == 1 && index < PAGE_COUNT)
        {
            if (!pages[index])
                pages[index] = malloc(PAGE_SIZE);
            if (fread(pages[index], PAGE_SIZE, 1, f) != 1)
                break;
        }
        fclose(f);
    }
    atexit(save);
    mem_write(CHIP_ID_ADDR, CHIP_ID, 4);
    mem_write(FLASH_ID_ADDR, 219u << 16, 4);
    mem_write(FSR_ADDR, FSR_IDLE_ERASED, 4);
}

/* each burst of a table is its destination address and then its data; a zero address ends it */
static void driver_program(uint32_t lut)
{
    for (uint32_t dest; (dest = mem_read(lut, 4)) != 0; lut += 4 + PROG_BURST_BYTES)
        for (uint32_t i = 0; i < PROG_BURST_BYTES; i += 4)
            mem_write(dest + i, mem_read(lut + 4 + i, 4), 4);
}

/* the count of differing bytes starts at 0 with the first verify command of a run */
static void driver_verify(uint32_t lut)
{
    uint32_t differences = verifyCounted ? mem_read(FLAX_VERIFY_ADDR, 4) : 0;
    verifyCounted = 1;
    for (uint32_t dest; (dest = mem_read(lut, 4)) != 0; lut += 4 + VERIFY_BURST_BYTES)
        for (uint32_t i = 0; i < VERIFY_BURST_BYTES; i++)
            if (mem_read(dest + i, 1) != mem_read(lut + 4 + i, 1))
                differences++;
    mem_write(FLAX_VERIFY_ADDR, differences, 4);
}

static uint32_t part_read(uint32_t adr, int bytes)
{
    if (adr == FLAX_RDY_ADDR)
        return FLAX_READY;
    if (adr == FLAX_RES_ADDR)
        return 0;
    return mem_read(adr, bytes);
}

static void part_write(uint32_t adr, uint32_t data, int bytes)
{
    mem_write(adr, data, bytes);
    if (adr == FLAX_HS_ADDR)
    {
        if (data == FLAX_PROG_A || data == FLAX_PROG_B)
            driver_program(data == FLAX_PROG_A ? FLAX_PROG_A_LUT : FLAX_PROG_B_LUT);
        else if (data == FLAX_VERIFY_A || data == FLAX_VERIFY_B)
            driver_verify(data == FLAX_VERIFY_A ? FLAX_PROG_A_LUT : FLAX_PROG_B_LUT);
    }
    else if (adr == CMD_MODE_ADDR)
        pageFill = 0;
    else if ((adr == CMD_LOAD_LOW_ADDR || adr == CMD_LOAD_HIGH_ADDR) && pageFill < PAGE_WORDS)
        pageBuffer[pageFill++] = data;
    else if (adr == CMD_PAGE_ADDR)
        pageAddress = data;
    else if (adr == CMD_EXEC_ADDR && data == CMD_WRITE_BURST)
    {
        for (int i = 0; i < pageFill; i++)
            mem_write(pageAddress + 4 * i, pageBuffer[i], 4);
        pageFill = 0;
    }
}

/* DAS: every call but connectServer and the block transfer answers 0 for no error */
int getLastError(void) { return 0; }
int initAPI(void) { return 0; }
int setDebugLevel(int debug) { return 0; }
int startServer(void *host, void *servertext) { return 0; }
int connectServer(void *host, int type) { return 1; /* attached devices */ }
int connectDevice(int dno) { return 0; }
int initDevice(int dno, int opt) { return 0; }
int setJTAG_TCK(int dno, int tck) { return 0; }
int getFamily(int select) { return 0x3C; /* TriCore */ }

int getECFID(int dno, char *buf)
{
    strcpy(buf, "StandIn JTAG:AurixFlasher stubs:1.0:00000001");
    return 0;
}

uint32_t R8(int dno, uint32_t adr) { return part_read(adr, 1); }
uint32_t R16(int dno, uint32_t adr) { return part_read(adr, 2); }
uint32_t R32(int dno, uint32_t adr) { return part_read(adr, 4); }
uint32_t W8(int dno, uint32_t adr, uint32_t data) { part_write(adr, data, 1); return 0; }
uint32_t W16(int dno, uint32_t adr, uint32_t data) { part_write(adr, data, 2); return 0; }
uint32_t W32(int dno, uint32_t adr, uint32_t data) { part_write(adr, data, 4); return 0; }

int setData(int select, int len, const uint8_t *buffer)
{
    memcpy(transfer, buffer, len);
    return 0;
}

int getData(int select, int len, uint8_t *buffer)
{
    memcpy(buffer, transfer, len);
    return 0;
}

/* copies between the transfer buffer and memory; returns the byte count */
int blockTransfer(int dno, uint32_t size, uint32_t address, int address_map, int readwrite)
{
    for (uint32_t i = 0; i < size; i++)
    {
        if (readwrite)
            mem_write(address + i, transfer[i], 1);
        else
            transfer[i] = (uint8_t)mem_read(address + i, 1);
    }
    return (int)size;
}

/* MCD */
char *MCD_GetVersion(void) { return strdup("MCD stand-in 1.0"); }
uint32_t MCD_startServer(const char *lib_name, const char *host, uint32_t i_core) { return 0; }
uint32_t MCD_Parser(const char *line) { return 0; }
uint32_t MCD_Read32(uint32_t adr, uint32_t data) { return part_read(adr, 4); }
uint16_t MCD_Read16(uint32_t adr, uint16_t data) { return (uint16_t)part_read(adr, 2); }
uint8_t MCD_Read8(uint32_t adr, uint8_t data) { return (uint8_t)part_read(adr, 1); }
uint32_t MCD_Write32(uint32_t adr, uint32_t data) { part_write(adr, data, 4); return 0; }
uint16_t MCD_Write16(uint32_t adr, uint16_t data) { part_write(adr, data, 2); return 0; }
uint8_t MCD_Write8(uint32_t adr, uint8_t data) { part_write(adr, data, 1); return 0; }
