/* Stand-in for the SEGGER flash loader code (the SEGGER_FL_* functions that
 * FlashLoaderNativeMethods imports from "__Internal"), which is not on this machine.
 * It simulates, in this process's memory, the 72 sectors that FlashLoader.Start erases:
 * 32 KB each from 0x10000000 (the main flash of the target), erased bytes 0xFF.
 * Each call is reported on stderr, one line with its arguments and result.
 * Built with gcc into lib__Internal.so beside the program that calls FlashLoader. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define FLASH_BASE 0x10000000u
#define SECTOR_SIZE 0x8000u
#define SECTOR_COUNT 72u

static uint8_t flash[SECTOR_COUNT * SECTOR_SIZE]; /* not erased at start: old content 0x00 */
static int prepared;

static int report(int result, const char *reason, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vfprintf(stderr, format, args);
    va_end(args);
    if (reason)
        fprintf(stderr, " = %d (%s)\n", result, reason);
    else
        fprintf(stderr, " = %d\n", result);
    return result;
}

static int in_flash(uint32_t addr, uint32_t count)
{
    return addr >= FLASH_BASE && (uint64_t)addr + count <= (uint64_t)FLASH_BASE + sizeof(flash);
}

static void erase_sectors(uint32_t first, uint32_t count)
{
    memset(flash + (size_t)first * SECTOR_SIZE, 0xFF, (size_t)count * SECTOR_SIZE);
}

int SEGGER_FL_Prepare(uint32_t PreparePara0, uint32_t PreparePara1, uint32_t PreparePara2)
{
    prepared = 1;
    return report(0, NULL, "SEGGER_FL_Prepare(PreparePara0=%u, PreparePara1=%u, PreparePara2=%u)",
                  PreparePara0, PreparePara1, PreparePara2);
}

int SEGGER_FL_Restore(uint32_t RestorePara0, uint32_t RestorePara1, uint32_t RestorePara2)
{
    const char *format = "SEGGER_FL_Restore(RestorePara0=%u, RestorePara1=%u, RestorePara2=%u)";
    if (!prepared)
        return report(-1, "not prepared", format, RestorePara0, RestorePara1, RestorePara2);
    prepared = 0;
    return report(0, NULL, format, RestorePara0, RestorePara1, RestorePara2);
}

int SEGGER_FL_Erase(uint32_t SectorAddr, uint32_t SectorIndex, uint32_t NumSectors)
{
    const char *format = "SEGGER_FL_Erase(SectorAddr=0x%08X, SectorIndex=%u, NumSectors=%u)";
    if (!prepared)
        return report(1, "not prepared", format, SectorAddr, SectorIndex, NumSectors);
    if (NumSectors == 0 || (uint64_t)SectorIndex + NumSectors > SECTOR_COUNT)
        return report(1, "no such sectors", format, SectorAddr, SectorIndex, NumSectors);
    if ((uint64_t)SectorAddr != FLASH_BASE + (uint64_t)SectorIndex * SECTOR_SIZE)
        return report(1, "address is not the start of that sector", format, SectorAddr, SectorIndex, NumSectors);
    erase_sectors(SectorIndex, NumSectors);
    return report(0, NULL, format, SectorAddr, SectorIndex, NumSectors);
}

int SEGGER_FL_EraseChip(void)
{
    if (!prepared)
        return report(1, "not prepared", "SEGGER_FL_EraseChip()");
    erase_sectors(0, SECTOR_COUNT);
    return report(0, NULL, "SEGGER_FL_EraseChip()");
}

int SEGGER_FL_Program(uint32_t DestAddr, uint32_t NumBytes, const uint8_t *pSrcBuff)
{
    const char *format = "SEGGER_FL_Program(DestAddr=0x%08X, NumBytes=%u)";
    if (!prepared)
        return report(1, "not prepared", format, DestAddr, NumBytes);
    if (!in_flash(DestAddr, NumBytes))
        return report(1, "outside the flash", format, DestAddr, NumBytes);
    uint32_t offset = DestAddr - FLASH_BASE;
    for (uint32_t i = 0; i < NumBytes; i++)
        if (flash[offset + i] != 0xFF)
            return report(1, "bytes not erased", format, DestAddr, NumBytes);
    memcpy(flash + offset, pSrcBuff, NumBytes);
    return report(0, NULL, format, DestAddr, NumBytes);
}

int SEGGER_FL_CheckBlank(uint32_t Addr, uint32_t NumBytes, uint8_t BlankValue)
{
    const char *format = "SEGGER_FL_CheckBlank(Addr=0x%08X, NumBytes=%u, BlankValue=0x%02X)";
    if (!prepared)
        return report(-1, "not prepared", format, Addr, NumBytes, BlankValue);
    if (!in_flash(Addr, NumBytes))
        return report(-1, "outside the flash", format, Addr, NumBytes, BlankValue);
    for (uint32_t i = 0; i < NumBytes; i++)
        if (flash[Addr - FLASH_BASE + i] != BlankValue)
            return report(1, "not blank", format, Addr, NumBytes, BlankValue);
    return report(0, NULL, format, Addr, NumBytes, BlankValue);
}
