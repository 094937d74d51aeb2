/*
 * Stand-in for Acusis's aconfig.exe, the tool MicBridge runs beside the program (acusis/aconfig.exe)
 * to set the Acusis mic's automatic gain: "AGCONOFF <0|1>" and "AGCGAIN <gain>". The simulated mic
 * keeps its settings in a text file of its own, a "NAME value" line each: BRARONO_ACUSIS_STATE
 * names it (default $TMPDIR/brarono-acusis.state). Prints "done".
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int main(int argc, char **argv)
{
    char *end;
    if (argc != 3 || (strcmp(argv[1], "AGCONOFF") != 0 && strcmp(argv[1], "AGCGAIN") != 0)
        || (strtod(argv[2], &end), *end != '\0' || end == argv[2]))
    {
        fprintf(stderr, "usage: aconfig AGCONOFF <0|1> | AGCGAIN <gain>\n");
        return 2;
    }
    char path[4096], tmp[4200], line[256], lines[64][256];
    const char *p = getenv("BRARONO_ACUSIS_STATE"), *dir = getenv("TMPDIR");
    if (p != NULL && *p != '\0') snprintf(path, sizeof path, "%s", p);
    else snprintf(path, sizeof path, "%s/brarono-acusis.state", dir != NULL && *dir != '\0' ? dir : "/tmp");

    /* Every other setting is kept; this one is replaced. */
    int count = 0;
    size_t nameLength = strlen(argv[1]);
    FILE *f = fopen(path, "r");
    while (f != NULL && count < 63 && fgets(line, sizeof line, f) != NULL)
        if (!(strncmp(line, argv[1], nameLength) == 0 && line[nameLength] == ' ')) snprintf(lines[count++], sizeof lines[0], "%s", line);
    if (f != NULL) fclose(f);
    snprintf(lines[count++], sizeof lines[0], "%s %s\n", argv[1], argv[2]);

    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    f = fopen(tmp, "w");
    for (int i = 0; f != NULL && i < count; i++) fputs(lines[i], f);
    if (f == NULL || fclose(f) != 0 || rename(tmp, path) != 0)
    {
        fprintf(stderr, "Error: cannot write %s\n", path);
        return 1;
    }
    printf("done\n");
    return 0;
}
