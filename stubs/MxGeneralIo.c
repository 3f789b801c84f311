/* Stand-in for MxGeneralIo.dll, the panel PC's port I/O library, built into libMxGeneralIo.so for
 * Mono. It holds the I/O-base ports of the CMOS: a write to index port 0x72 selects one of 256
 * CMOS bytes, and data port 0x73 reads or writes the byte selected. CMOS starts zeroed. */
#include <stdint.h>
#include <string.h>

#define IO_TYPE_IOBASE 1
#define CMOS_INDEX_PORT 0x72
#define CMOS_DATA_PORT 0x73

static uint8_t cmos[256];
static uint8_t cmos_index;

/* The managed bool is a 4-byte int. */
int32_t MxGeneralIoOpen(void)
{
    return 1;
}

void MxGeneralIoClose(void)
{
}

/* Writes bSize bytes through pdwPortVal: the port's byte, then zeroes. */
int32_t MxGetGeneralIoVal(int32_t nIoType, uint16_t wIoAddress, void *pdwPortVal, uint8_t bSize)
{
    uint8_t value = 0xFF;
    if (nIoType != IO_TYPE_IOBASE || pdwPortVal == NULL || bSize == 0)
        return 0;
    if (wIoAddress == CMOS_INDEX_PORT)
        value = cmos_index;
    else if (wIoAddress == CMOS_DATA_PORT)
        value = cmos[cmos_index];
    memset(pdwPortVal, 0, bSize);
    *(uint8_t *)pdwPortVal = value;
    return 1;
}

int32_t MxSetGeneralIoVal(int32_t nIoType, uint16_t wIoAddress, uint32_t dwPortValue, uint8_t bSize)
{
    if (nIoType != IO_TYPE_IOBASE || bSize == 0)
        return 0;
    if (wIoAddress == CMOS_INDEX_PORT)
        cmos_index = (uint8_t)dwPortValue;
    else if (wIoAddress == CMOS_DATA_PORT)
        cmos[cmos_index] = (uint8_t)dwPortValue;
    return 1;
}
