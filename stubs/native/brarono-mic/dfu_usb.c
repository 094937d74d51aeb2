/*
 * Stand-in for the mic vendor's dfu_usb.exe, the firmware tool MicBridge runs beside the program
 * (brarono-mic/dfu_usb.exe) when the mic is not reachable over WinUSB, on the simulated mic:
 *   read_version          prints "Version: X.Y.Z"
 *   write_upgrade <file>  attaches, announces the image size ("Sending file size: 0x..."), sends it
 *                         in 32-byte blocks ("Written bytes: 0x..." after each, ended by '\r'),
 *                         detaches and prints "done"
 *   reboot                reboots the mic (which boots a completely received image) and prints "done"
 */
#include "vendor.h"

static int fail_with(const char *what)
{
    fprintf(stderr, "\nError: %s failed\n", what);
    return 1;
}

static int write_upgrade(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
    {
        fprintf(stderr, "Error: cannot open %s\n", path);
        return 2;
    }
    uint8_t *image = NULL;
    size_t size = 0, cap = 0, n;
    do
    {
        if (size == cap && (image = realloc(image, cap = cap * 2 + 4096)) == NULL) return fail_with("reading the image");
        n = fread(image + size, 1, cap - size, f);
        size += n;
    } while (n > 0);
    fclose(f);

    uint8_t one = 0, sizeBytes[4];
    put_u32(sizeBytes, (uint32_t)size);
    if (!mic_request(0x40, 1, 0x10, &one, 1)) return fail_with("attach");
    printf("Sending file size: 0x%zX\n", size);
    if (!mic_request(0x40, 9, 0x10, sizeBytes, 4)) return fail_with("prepare upgrade");
    for (size_t offset = 0; offset < size; offset += 32)
    {
        uint16_t block = size - offset < 32 ? (uint16_t)(size - offset) : 32;
        if (!mic_request(0x40, 8, 0x10, image + offset, block)) return fail_with("write block");
        printf("Written bytes: 0x%zX\r", offset + block);
        fflush(stdout);
    }
    free(image);
    if (!mic_request(0x40, 2, 0x10, &one, 1)) return fail_with("detach");
    printf("\ndone\n");
    return 0;
}

int main(int argc, char **argv)
{
    if (argc == 2 && strcmp(argv[1], "read_version") == 0)
    {
        require_device();
        uint8_t v[3];
        if (!mic_request(0xC0, 0x84, 0x10, v, 3)) return fail_with("read_version");
        printf("Version: %u.%u.%u\n", v[0], v[1], v[2]);
        return 0;
    }
    if (argc == 3 && strcmp(argv[1], "write_upgrade") == 0)
    {
        require_device();
        return write_upgrade(argv[2]);
    }
    if (argc == 2 && strcmp(argv[1], "reboot") == 0)
    {
        require_device();
        uint8_t zero = 0;
        if (!mic_request(0x40, 3, 0x10, &zero, 1)) return fail_with("reboot");
        printf("done\n");
        return 0;
    }
    fprintf(stderr, "usage: dfu_usb read_version | write_upgrade <file.bin> | reboot\n");
    return 2;
}
