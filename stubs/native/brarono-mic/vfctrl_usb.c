/*
 * Stand-in for the mic vendor's vfctrl_usb.exe, the parameter tool MicBridge runs beside the
 * program (brarono-mic/vfctrl_usb.exe) when the mic is not reachable over WinUSB. It writes the
 * parameters MicBridge sets, "AGCONOFF <0|1>" (an integer) and "AGCGAIN <gain>" (a float), to the
 * simulated mic and prints "done".
 */
#include "vendor.h"

int main(int argc, char **argv)
{
    if (argc != 3 || (strcmp(argv[1], "AGCONOFF") != 0 && strcmp(argv[1], "AGCGAIN") != 0))
    {
        fprintf(stderr, "usage: vfctrl_usb AGCONOFF <0|1> | AGCGAIN <gain>\n");
        return 2;
    }
    require_device();
    int isFloat = strcmp(argv[1], "AGCGAIN") == 0;
    char *end;
    double v = strtod(argv[2], &end);
    if (*end != '\0' || end == argv[2])
    {
        fprintf(stderr, "invalid value: %s\n", argv[2]);
        return 2;
    }
    uint8_t payload[12];
    uint32_t raw = (uint32_t)(int32_t)v;
    if (isFloat)
    {
        float f = (float)v;
        memcpy(&raw, &f, 4);
    }
    put_u32(payload, isFloat ? 0x03 : 0x00);
    put_u32(payload + 4, raw);
    put_u32(payload + 8, isFloat ? 0 : 1);
    if (!mic_request(0x40, 0, 0x13, payload, sizeof payload))
    {
        fprintf(stderr, "Error: the mic refused %s\n", argv[1]);
        return 1;
    }
    printf("done\n");
    return 0;
}
