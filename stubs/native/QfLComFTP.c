/* Stand-in for QfLComFTP.dll, the Quantaflow IR counters' FTP library (QuantaflowIRManager). Compt_VC answers the
   counters of the run: the file named by QFLCOMFTP_COMPTAGES holds one line "<ip> <in> <out> <undetermined>" per counter
   (totals since the counter started). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char ips[16][46];

int Init_FTP_VC(const char *ip, int passive)
{
    for (int i = 0; i < 16; i++)
        if (ips[i][0] == 0) {
            snprintf(ips[i], sizeof ips[i], "%s", ip);
            return i + 1;
        }
    return 0;
}

int Close_Com_VC(int comId, int force)
{
    if (comId < 1 || comId > 16) return -1;
    ips[comId - 1][0] = 0;
    return 0;
}

int Compt_VC(int comId, int utId, const char *client, int *in, int *out, int *indet)
{
    const char *nom = getenv("QFLCOMFTP_COMPTAGES");
    FILE *f = nom ? fopen(nom, "r") : NULL;
    char ip[46];
    int res = -1;
    if (f == NULL || comId < 1 || comId > 16) return -1;
    while (res != 0 && fscanf(f, "%45s %d %d %d", ip, in, out, indet) == 4)
        if (strcmp(ip, ips[comId - 1]) == 0) res = 0;
    fclose(f);
    return res;
}
