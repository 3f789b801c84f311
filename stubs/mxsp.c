/* Stand-in for mxsp.dll, the serial-interface card's library, built into libmxsp.so for Mono.
 * Each handle from mxsp_open is a card of its own whose ports 1 to 4 start in RS232 (mode 2);
 * modes are those of _SERIALIF_MODE_: 0 RS485 2-wire, 1 RS422, 2 RS232. */
#include <stdint.h>

#define CARDS 16
#define PORTS 4
#define MODE_RS232 2
#define MODE_MAX 2

static int in_use[CARDS];
static int32_t modes[CARDS][PORTS];

/* The slot of an open card's handle (1 to CARDS), or -1. */
static int slot(intptr_t fd)
{
    return (fd >= 1 && fd <= CARDS && in_use[fd - 1]) ? (int)fd - 1 : -1;
}

intptr_t mxsp_open(void)
{
    for (int c = 0; c < CARDS; c++) {
        if (!in_use[c]) {
            in_use[c] = 1;
            for (int p = 0; p < PORTS; p++)
                modes[c][p] = MODE_RS232;
            return c + 1;
        }
    }
    return -1;
}

/* The interfaces the ports can take: bit n for mode n. */
int32_t mxsp_list_interface(void)
{
    return (1 << (MODE_MAX + 1)) - 1;
}

void mxsp_close(intptr_t fd)
{
    int c = slot(fd);
    if (c >= 0)
        in_use[c] = 0;
}

int32_t mxsp_get_interface(intptr_t fd, int32_t port_no)
{
    int c = slot(fd);
    if (c < 0 || port_no < 1 || port_no > PORTS)
        return -1;
    return modes[c][port_no - 1];
}

int32_t mxsp_set_interface(intptr_t fd, int32_t port_no, int32_t port_interface)
{
    int c = slot(fd);
    if (c < 0 || port_no < 1 || port_no > PORTS || port_interface < 0 || port_interface > MODE_MAX)
        return -1;
    modes[c][port_no - 1] = port_interface;
    return 0;
}
