/*
 * Shared by the stand-ins for the mic vendor's tools (vfctrl_usb.exe, dfu_usb.exe): they reach the
 * simulated mic of ../micwinusb.c through its own driver, not WinUSB, so they work whatever firmware
 * it runs. One request is one vendor control request on the device's state.
 */
#include "../micwinusb.c"

/* Sends one request to the mic; 0 when the device stalls it. */
static int mic_request(uint8_t type, uint16_t value, uint16_t index, uint8_t *data, uint16_t length)
{
    MIC_STATE *s = malloc(sizeof *s);
    if (s == NULL) return 0;
    load_state(s);
    SETUP_PACKET p = { type, 0, value, index, length };
    uint32_t moved = 0;
    int ok = index == 0x10 ? command(s, &p, data, &moved) : parameter(s, &p, data, &moved);
    if (ok && type == 0x40) ok = save_state(s);
    free(s);
    return ok;
}

/* Exits 1 with a message when the mic is unplugged. */
static void require_device(void)
{
    if (!device_absent()) return;
    fprintf(stderr, "Error: no braroNo mic found\n");
    exit(1);
}
